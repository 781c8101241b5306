// Stand-in for the ADS device's I/O server (the maker's I/O runtime, not available here): a plain ADS server on the I/O
// port (AmsPort.R0_IO, 300) that answers the reads of 052 IOServiceClass and GetIoDeviceInfoCommand from a table of
// devices given to the host (settings IODevices:<n>:Name, Type, NetId, Comment, Boxes:<m>:Name, Type, Address, Comment).
// The devices get the ids 1, 2, ... in the order of the table.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TwinCAT.Ads;
using TwinCAT.Ads.Server;
using TwinCAT.TypeSystem;

namespace AdsRouterHost
{
    /// <summary>A box of an I/O device of the table: its name, type, fieldbus address and comment.</summary>
    public class IOServerBox
    {
        public string Name { get; set; } = string.Empty;

        public ushort Type { get; set; }

        public ushort Address { get; set; }

        public string Comment { get; set; } = string.Empty;
    }

    /// <summary>An I/O device of the table: its name, type, NetId, comment and boxes.</summary>
    public class IOServerDevice
    {
        public string Name { get; set; } = string.Empty;

        public ushort Type { get; set; }

        public string NetId { get; set; } = AmsNetId.Empty.ToString();

        public string Comment { get; set; } = string.Empty;

        public List<IOServerBox> Boxes { get; set; } = new();
    }

    /// <summary>
    /// Answers the device state group (0x5000: offset 1 the device id list, offset 0x27 the free run flag) and per device
    /// its group 0x5000 + id: offset 1 the name, 5 the NetId, 7 the type, 8 the extended device info (the device entry
    /// with its boxes); the sum read (0xF080) answers each of its sub-reads so.
    /// </summary>
    public class IOServer : AdsServer
    {
        private const uint DeviceStateGroup = 0x5000;
        private const uint SumReadGroup = 0xF080;
        private const uint FreeRunOffset = 0x27;

        private readonly IReadOnlyList<IOServerDevice> _devices;
        private bool _freeRun;

        public IOServer(IReadOnlyList<IOServerDevice> devices, ILogger? logger)
            : base((ushort)AmsPort.R0_IO, "IO", logger)
        {
            _devices = devices;
        }

        protected override Task<ResultReadBytes> OnReadAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, CancellationToken cancel)
        {
            var errorCode = Read(indexGroup, indexOffset, readLength, out var data);
            return Task.FromResult(errorCode == AdsErrorCode.NoError
                ? ResultReadBytes.CreateSuccess(data, invokeId)
                : ResultReadBytes.CreateError(errorCode, invokeId));
        }

        protected override Task<ResultWrite> OnWriteAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            if (indexGroup != DeviceStateGroup || indexOffset != FreeRunOffset || writeData.Length < sizeof(int))
            {
                return Task.FromResult(ResultWrite.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId));
            }
            _freeRun = BinaryPrimitives.ReadInt32LittleEndian(writeData.Span) != 0;
            return Task.FromResult(ResultWrite.CreateSuccess(invokeId));
        }

        /// <summary>
        /// The sum read: index offset sub-reads of index group, index offset and length (three UInt32 each) are answered by
        /// their error codes (UInt32 each), followed by the data of each sub-read in its length.
        /// </summary>
        protected override Task<ResultReadWriteBytes> OnReadWriteAsync(AmsAddress sender, uint invokeId, uint indexGroup, uint indexOffset, int readLength, ReadOnlyMemory<byte> writeData, CancellationToken cancel)
        {
            if (indexGroup != SumReadGroup || writeData.Length < indexOffset * 12)
            {
                return Task.FromResult(ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceServiceNotSupported, invokeId));
            }
            var count = (int)indexOffset;
            var errors = new byte[count * sizeof(uint)];
            var blocks = new List<byte>();
            for (int i = 0; i < count; i++)
            {
                var request = writeData.Span.Slice(i * 12);
                var length = (int)BinaryPrimitives.ReadUInt32LittleEndian(request.Slice(8));
                var errorCode = Read(BinaryPrimitives.ReadUInt32LittleEndian(request), BinaryPrimitives.ReadUInt32LittleEndian(request.Slice(4)), length, out var data);
                BinaryPrimitives.WriteUInt32LittleEndian(errors.AsSpan(i * sizeof(uint)), (uint)errorCode);
                var block = new byte[length];
                if (errorCode == AdsErrorCode.NoError)
                {
                    data.CopyTo(block, 0);
                }
                blocks.AddRange(block);
            }
            var answer = errors.Concat(blocks).ToArray();
            return Task.FromResult(answer.Length > readLength
                ? ResultReadWriteBytes.CreateError(AdsErrorCode.DeviceInvalidSize, invokeId)
                : ResultReadWriteBytes.CreateSuccess(answer, invokeId));
        }

        /// <summary>The data of the index group and offset; an answer longer than the read length fails with DeviceInvalidSize.</summary>
        private AdsErrorCode Read(uint indexGroup, uint indexOffset, int readLength, out byte[] data)
        {
            var errorCode = Answer(indexGroup, indexOffset, out data);
            return errorCode == AdsErrorCode.NoError && data.Length > readLength ? AdsErrorCode.DeviceInvalidSize : errorCode;
        }

        private AdsErrorCode Answer(uint indexGroup, uint indexOffset, out byte[] data)
        {
            data = Array.Empty<byte>();
            if (indexGroup == DeviceStateGroup)
            {
                if (indexOffset == 1)
                {
                    data = new byte[sizeof(ushort) * (_devices.Count + 1)];
                    BinaryPrimitives.WriteUInt16LittleEndian(data, (ushort)_devices.Count);
                    for (int i = 0; i < _devices.Count; i++)
                    {
                        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(sizeof(ushort) * (i + 1)), (ushort)(i + 1));
                    }
                    return AdsErrorCode.NoError;
                }
                if (indexOffset == FreeRunOffset)
                {
                    data = BitConverter.GetBytes(_freeRun ? 1 : 0);
                    return AdsErrorCode.NoError;
                }
                return AdsErrorCode.DeviceInvalidOffset;
            }
            var id = (int)(indexGroup - DeviceStateGroup);
            if (indexGroup < DeviceStateGroup || id > _devices.Count)
            {
                return AdsErrorCode.DeviceInvalidGroup;
            }
            var device = _devices[id - 1];
            var netId = AmsNetId.Parse(device.NetId);
            switch (indexOffset)
            {
                case 1:
                    data = Terminated(device.Name);
                    return AdsErrorCode.NoError;
                case 5:
                    data = netId.ToBytes();
                    return AdsErrorCode.NoError;
                case 7:
                    data = BitConverter.GetBytes(device.Type);
                    return AdsErrorCode.NoError;
                case 8:
                    data = DeviceInfo(id, device, netId);
                    return AdsErrorCode.NoError;
                default:
                    return AdsErrorCode.DeviceInvalidOffset;
            }
        }

        /// <summary>
        /// The extended device info: the device entry (entry length of the whole answer, version, type, id, box count, NetId,
        /// port, name length, comment length, then name and comment, each with a terminator), then per box its entry (entry
        /// length, box number, type, fieldbus address, NetId, port, name length, comment length, then name and comment so).
        /// The device answers on this port, its boxes on their fieldbus address.
        /// </summary>
        private byte[] DeviceInfo(int id, IOServerDevice device, AmsNetId netId)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            writer.Write(0);
            writer.Write((ushort)1);
            writer.Write(device.Type);
            writer.Write((ushort)id);
            writer.Write((ushort)device.Boxes.Count);
            WriteAddressAndText(writer, netId, ServerPort, device.Name, device.Comment);
            for (int i = 0; i < device.Boxes.Count; i++)
            {
                var box = device.Boxes[i];
                writer.Write((ushort)(20 + Terminated(box.Name).Length + Terminated(box.Comment).Length));
                writer.Write((ushort)(i + 1));
                writer.Write(box.Type);
                writer.Write(box.Address);
                WriteAddressAndText(writer, netId, box.Address, box.Name, box.Comment);
            }
            writer.Flush();
            var data = stream.ToArray();
            BinaryPrimitives.WriteInt32LittleEndian(data, data.Length);
            return data;
        }

        private static void WriteAddressAndText(BinaryWriter writer, AmsNetId netId, ushort port, string name, string comment)
        {
            var nameBytes = Terminated(name);
            var commentBytes = Terminated(comment);
            writer.Write(netId.ToBytes());
            writer.Write(port);
            writer.Write((ushort)(nameBytes.Length - 1));
            writer.Write((ushort)(commentBytes.Length - 1));
            writer.Write(nameBytes);
            writer.Write(commentBytes);
        }

        private static byte[] Terminated(string text) => StringMarshaler.DefaultEncoding.GetBytes(text + "\0");
    }
}
