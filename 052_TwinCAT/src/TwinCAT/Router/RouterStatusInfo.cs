using System;
using System.Buffers.Binary;

namespace TwinCAT.Router
{
    /// <summary>
    /// Router status (index group 1, offset 1) of a 32-bit router: maximum and available memory,
    /// registered ports, drivers and transports, debug window flag, mailbox size and used mailbox
    /// entries, each 4 bytes little-endian.
    /// </summary>
    internal class RouterStatusInfo
    {
        internal const int MarshalSize = 32;

        internal RouterStatusInfo(ReadOnlySpan<byte> data)
        {
            RouterMemory = BinaryPrimitives.ReadUInt32LittleEndian(data);
            AvailableMemory = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(4));
            RegisteredPorts = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8));
            RegisteredDrivers = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(12));
            RegisteredTransports = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(16));
            DebugWindow = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(20)) != 0;
            MailboxSize = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(24));
            MailboxUsedEntries = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(28));
        }

        public uint RouterMemory { get; }
        public uint AvailableMemory { get; }
        public int RegisteredPorts { get; }
        public int RegisteredDrivers { get; }
        public int RegisteredTransports { get; }
        public bool DebugWindow { get; }
        public int MailboxSize { get; }
        public int MailboxUsedEntries { get; }
    }

    /// <summary>
    /// Router status of a 64-bit router: as <see cref="RouterStatusInfo"/>, but the two memory sizes
    /// take 8 bytes each.
    /// </summary>
    internal class RouterStatusInfo64
    {
        internal const int MarshalSize = 40;

        internal RouterStatusInfo64(ReadOnlySpan<byte> data)
        {
            RouterMemory = BinaryPrimitives.ReadUInt64LittleEndian(data);
            AvailableMemory = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(8));
            RegisteredPorts = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(16));
            RegisteredDrivers = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(20));
            RegisteredTransports = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(24));
            DebugWindow = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(28)) != 0;
            MailboxSize = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(32));
            MailboxUsedEntries = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(36));
        }

        internal RouterStatusInfo64(RouterStatusInfo info)
        {
            RouterMemory = info.RouterMemory;
            AvailableMemory = info.AvailableMemory;
            RegisteredPorts = info.RegisteredPorts;
            RegisteredDrivers = info.RegisteredDrivers;
            RegisteredTransports = info.RegisteredTransports;
            DebugWindow = info.DebugWindow;
            MailboxSize = info.MailboxSize;
            MailboxUsedEntries = info.MailboxUsedEntries;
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
