/*
 * Identifies a callback member by an index group and an index offset, and prints both as
 * eight-digit uppercase hexadecimal, so 16 appears as 0x00000010.
 */
namespace TwinCAT.Measurement.Engine
{
    public class CallbackId
    {
        public CallbackId() { }

        public uint IdxGrp { get; set; }
        public uint IdxOffs { get; set; }

        public override string ToString()
        {
            return this.ToString(false);
        }

        public string ToString(bool lineFeed)
        {
            string sep = lineFeed ? "\n\t\t" : " ";

            string res = "CallbackId";
            res += $"{sep}IdxGrp: 0x{this.IdxGrp:X8}";
            res += $"{sep}IdxOffs: 0x{this.IdxOffs:X8}";
            return res;
        }
    }
}
