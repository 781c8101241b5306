/*
 * Callback with a list of allowed CallbackId values, which are appended after the base text when
 * the object is printed.
 */
namespace TwinCAT.Measurement.Engine
{
    internal class ModuleCallback : Callback
    {
        public ModuleCallback()
            : base()
        { }

        public CallbackId[] AllowedIds { get; set; }

        public override string ToString()
        {
            return this.ToString(false);
        }

        public override string ToString(bool lineFeed)
        {
            string sep = lineFeed ? "\n\t" : " ";

            return base.ToString(lineFeed) + $"{sep}{this.AllowedIds}";
        }
    }
}
