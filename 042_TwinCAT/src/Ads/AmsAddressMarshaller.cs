/*
 * Converts an AmsAddress to and from its 8-byte wire form: the 6 NetId bytes followed by the port
 * as a little-endian ushort. Each method returns MarshalSize, the count of bytes written or
 * consumed, so a caller can advance its offset past the address.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Marshals an <see cref="AmsAddress"/>: 6 bytes NetId, then the port as little-endian ushort.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class AmsAddressMarshaller
    {
        public static int MarshalSize => AmsNetId.Length + sizeof(ushort);

        public static byte[] Marshal(AmsAddress address)
        {
            var data = new byte[MarshalSize];
            Marshal(address, data);
            return data;
        }

        /// <summary>
        /// The span must hold at least 8 bytes, or Slice throws. Port 851 (0x0353) is written as
        /// 0x53 at offset 6 and 0x03 at offset 7. The cast to ushort loses nothing because
        /// AmsAddress keeps the port in range.
        /// </summary>
        public static int Marshal(AmsAddress address, Span<byte> data)
        {
            address.NetId.AsSpan().CopyTo(data);
            BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(AmsNetId.Length, 2), (ushort)address.Port);
            return MarshalSize;
        }

        public static int Unmarshal(ReadOnlySpan<byte> data, out AmsAddress address)
        {
            var netId = new AmsNetId(data.Slice(0, AmsNetId.Length));
            var port = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(AmsNetId.Length, 2));
            address = new AmsAddress(netId, port);
            return MarshalSize;
        }

        /// <summary>
        /// BinaryReader reads the ushort little-endian, which matches the span form. If the stream
        /// ends early, ReadBytes returns fewer than 6 bytes and the AmsNetId constructor throws.
        /// </summary>
        public static int Unmarshal(BinaryReader reader, out AmsAddress address)
        {
            var netId = new AmsNetId(reader.ReadBytes(AmsNetId.Length));
            var port = reader.ReadUInt16();
            address = new AmsAddress(netId, port);
            return MarshalSize;
        }
    }
}
