/*
 * One array dimension; Upper is derived, so Lower 1 with Size 3 gives Upper 3.
 */
namespace TwinCAT.Measurement.Engine.Config
{
    public struct DimensionInfo
    {
        public int Lower { get; set; }
        public int Upper => (int)(this.Lower + this.Size - 1);
        public uint Size { get; set; }
        public int Rank { get; set; }
    }
}
