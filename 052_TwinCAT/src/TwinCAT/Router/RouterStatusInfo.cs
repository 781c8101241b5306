using System;
using System.Buffers.Binary;

namespace TwinCAT.Router
{
    /// <summary>
    /// Router status (index group 1, offset 1) of a 32-bit router, read as <see cref="RouterStatusInfo64"/>:
    /// maximum and available memory, registered ports, drivers and transports, debug window flag, mailbox size
    /// and used mailbox entries, each 4 bytes little-endian.
    /// </summary>
    internal class RouterStatusInfo
    {
        internal const int MarshalSize = 32;

        internal RouterStatusInfo(ReadOnlySpan<byte> data)
        {
            Data = data.Slice(0, MarshalSize).ToArray();
        }

        internal byte[] Data { get; }
    }

    /// <summary>
    /// Router status of a 64-bit router: as <see cref="RouterStatusInfo"/>, but the two memory sizes
    /// take 8 bytes each.
    /// </summary>
    internal class RouterStatusInfo64
    {
        internal const int MarshalSize = 40;

        internal RouterStatusInfo64(ReadOnlySpan<byte> data) : this(data, 8)
        {
        }

        internal RouterStatusInfo64(RouterStatusInfo info) : this(info.Data, 4)
        {
        }

        private RouterStatusInfo64(ReadOnlySpan<byte> data, int memorySize)
        {
            RouterMemory = memorySize == 8 ? BinaryPrimitives.ReadUInt64LittleEndian(data) : BinaryPrimitives.ReadUInt32LittleEndian(data);
            AvailableMemory = memorySize == 8 ? BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(8)) : BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(4));
            var counts = data.Slice(2 * memorySize);
            RegisteredPorts = BinaryPrimitives.ReadInt32LittleEndian(counts);
            RegisteredDrivers = BinaryPrimitives.ReadInt32LittleEndian(counts.Slice(4));
            RegisteredTransports = BinaryPrimitives.ReadInt32LittleEndian(counts.Slice(8));
            DebugWindow = BinaryPrimitives.ReadInt32LittleEndian(counts.Slice(12)) != 0;
            MailboxSize = BinaryPrimitives.ReadInt32LittleEndian(counts.Slice(16));
            MailboxUsedEntries = BinaryPrimitives.ReadInt32LittleEndian(counts.Slice(20));
        }

        public ulong RouterMemory { get; }
        public ulong AvailableMemory { get; }
        public int RegisteredPorts { get; }
        public int RegisteredDrivers { get; }
        public int RegisteredTransports { get; }
        public bool DebugWindow { get; }
        public int MailboxSize { get; }
        public int MailboxUsedEntries { get; }
    }
}
