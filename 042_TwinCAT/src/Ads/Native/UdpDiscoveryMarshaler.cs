/*
 * Reads and writes the binary form of a UDP discovery message. The header is a 4-byte magic
 * cookie, a 4-byte invoke id and a 4-byte service word, all little-endian, followed by an AMS
 * address. After that come a 4-byte tag count and the tags, each handled by
 * UdpDiscoveryTagMarshaler. Unmarshal returns the bytes consumed and Marshal the bytes written, so
 * a caller can advance through a larger buffer.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;

namespace TwinCAT.Ads.Native
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class UdpDiscoveryMarshaler
    {
        /// <summary>
        /// Reads only the first 4 bytes; Slice throws if data is shorter than that.
        /// </summary>
        public static uint GetMagicCookie(ReadOnlySpan<byte> data) => BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(0, 4));

        public static int Unmarshal(ReadOnlySpan<byte> data, out UdpDiscoveryInfo s)
        {
            var offset = 0;

            var magicCookie = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += 4;

            var invokeId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset));
            offset += 4;

            var serviceIdTmp = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
            offset += 4;
            // Only the low 15 bits are kept as the service id, and bit 31 is the response flag;
            // 0x80000003 decodes to service 3 with response true.
            var serviceId = (UdpDiscoveryServiceID)(serviceIdTmp & 0x7FFF);
            var response = ((serviceIdTmp >> 31) & 0x1U) != 0;

            offset += AmsAddressMarshaller.Unmarshal(data.Slice(offset), out var address);

            var tagCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset));
            offset += 4;

            // The count is checked against the remaining byte count before the array is allocated,
            // which keeps a corrupt count from forcing a huge allocation.
            if (tagCount < 0 || tagCount > data.Length - offset)
            {
                throw new ArgumentOutOfRangeException(nameof(data), "Tag count exceeds the available data!");
            }

            var tags = new UdpDiscoveryTag[tagCount];
            for (int i = 0; i < tagCount; i++)
            {
                offset += UdpDiscoveryTagMarshaler.Unmarshal(data.Slice(offset), out tags[i]);
            }

            s = new UdpDiscoveryInfo(invokeId, serviceId, response, address, tags, magicCookie);
            return offset;
        }

        /// <summary>
        /// Fixed header size: three 4-byte fields, the AMS address and the 4-byte tag count.
        /// </summary>
        public static int MarshalSizeWithoutTags => (4 + 4 + 4 + AmsAddressMarshaller.MarshalSize + 4);

        public static int MarshalSize(UdpDiscoveryInfo s)
        {
            var size = MarshalSizeWithoutTags;
            for (int i = 0; i < s.Tags.Count; i++)
            {
                size += UdpDiscoveryTagMarshaler.MarshalSize(s.Tags[i]);
            }
            return size;
        }

        /// <summary>
        /// data must be at least MarshalSize(s) bytes; for response true and service 3, the service
        /// word is written as 0x80000003.
        /// </summary>
        public static int Marshal(UdpDiscoveryInfo s, Span<byte> data)
        {
            var offset = 0;
            BinaryPrimitives.WriteUInt32LittleEndian(data.Slice(offset), s.MagicCookie);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset), s.InvokeId);
            offset += 4;
            var serviceIdTmp = ((uint)(s.Response ? 1 : 0)) << 31;
            var serviceId = (0x7FFFFFFF & (uint)s.ServiceId) | serviceIdTmp;
            BinaryPrimitives.WriteUInt32LittleEndian(data.Slice(offset), serviceId);
            offset += 4;
            offset += AmsAddressMarshaller.Marshal(s.Address, data.Slice(offset));
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset), s.Tags.Count);
            offset += 4;
            for (int i = 0; i < s.Tags.Count; i++)
            {
                offset += UdpDiscoveryTagMarshaler.Marshal(s.Tags[i], data.Slice(offset));
            }
            return offset;
        }
    }
}
