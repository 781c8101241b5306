namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// An input of an image file source.
    /// </summary>
    internal class Input_ImageFile : Input_ExternalSource
    {
        internal Input_ImageFile(Environment env, InputConfiguration_Base inputConfig, InputSource_ImageFile inSource)
            : base(env, inputConfig, inSource)
        {
        }
    }
}
