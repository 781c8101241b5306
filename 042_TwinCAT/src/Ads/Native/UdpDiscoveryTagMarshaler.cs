/*
 * Encodes a tag as a 4-byte header (little-endian tag id and data length) followed by the data,
 * and decodes the same layout. Both directions return header plus data length, so a caller can
 * walk a sequence of tags, and null data is written with length 0.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;

namespace TwinCAT.Ads.Native
{
    /// <summary>
    /// Marshals a <see cref="UdpDiscoveryTag"/>: tag id (ushort), data length (ushort), data.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class UdpDiscoveryTagMarshaler
    {
        /// <summary>
        /// For example, a tag with 10 data bytes needs 14.
        /// </summary>
        public static int MarshalSize(UdpDiscoveryTag tag) => 4 + (tag.tag?.Length ?? 0);

        public static int Marshal(UdpDiscoveryTag tag, Span<byte> data)
        {
            var length = tag.tag?.Length ?? 0;
            BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(0, 2), (ushort)tag.tagId);
            // The length field holds only 16 bits, so the data must be at most 65535 bytes.
            BinaryPrimitives.WriteUInt16LittleEndian(data.Slice(2, 2), (ushort)length);
            tag.tag?.CopyTo(data.Slice(4));
            return 4 + length;
        }

        public static int Unmarshal(ReadOnlySpan<byte> data, out UdpDiscoveryTag tag)
        {
            var id = (UdpDiscoveryTagID)BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(0, 2));
            var length = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(2, 2));
            // Slice throws if fewer bytes follow than the length field announces; the data is
            // copied out so the tag does not refer to the buffer.
            tag = new UdpDiscoveryTag(id, data.Slice(4, length).ToArray());
            return 4 + length;
        }
    }
}
