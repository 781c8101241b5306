using TwinCAT.TypeSystem;

namespace TwinCAT.Ads.TypeSystem
{
    /// <summary>
    /// The byte sizes of instance values.
    /// </summary>
    public static class InstanceMarshalExtension
    {
        /// <summary>Count of bytes the value of the instance takes (bit types rounded up to whole bytes).</summary>
        public static int GetValueMarshalSize(this IInstance instance) => instance.ByteSize;
    }
}
