/*
 * Plain structs for a header holding a total size and an entry count, and for entries addressed by
 * index group and offset that carry a byte payload.
 */
namespace TwinCAT.Measurement.Engine
{
    public struct InitDataHeader
    {
        public uint DataSize;
        public ushort EntryCount;
        public ushort Reserved1;
        public uint Reserved2;
    }

    public struct InitDataEntry
    {
        public uint IndexGroup;
        public uint IndexOffset;
        public uint DataSize;
        public byte[] Data;
    }
}
