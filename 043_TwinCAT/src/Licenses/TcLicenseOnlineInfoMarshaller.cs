/*
 * Decodes a fixed-size little-endian license record from a byte span into a _TcLicenseOnlineInfo,
 * which TcLicenseInfo then turns into readable values. The fields are read in a fixed order, and
 * index moves past each one.
 */
namespace TwinCAT.Licenses
{
    using System;
    using System.Buffers.Binary;

    public static class TcLicenseOnlineInfoMarshaller
    {
        /// <summary>
        /// Unmarshals a <see cref="ReadOnlySpan{Byte}"/>.
        /// </summary>
        /// <param name="span">Span.</param>
        /// <param name="lic">Unmarshalled object.</param>
        /// <returns>Number of bytes read from the span.</returns>
        public static int Unmarshal(ReadOnlySpan<byte> span, out _TcLicenseOnlineInfo lic)
        {
            lic = new _TcLicenseOnlineInfo();
            int index = 0;
            // The Guid(byte[]) constructor reads the Guid's first three fields as little-endian.
            lic.licenseId = new Guid(span.Slice(index, 16).ToArray());
            index += 16;
            lic.expireTime = BinaryPrimitives.ReadInt64LittleEndian(span.Slice(index));
            index += 8;
            lic.count = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(index));
            index += 4;
            lic.used = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(index));
            index += 4;
            lic.result = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(index));
            index += 4;
            lic.volumeNo = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(index));
            index += 4;
            lic.flags = (_TcLicenseOnlineInfoFlags)BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(index));
            index += 2;
            lic.restriction = BinaryPrimitives.ReadUInt16LittleEndian(span.Slice(index));
            index += 2;
            lic.reserved = BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(index));
            index += 4;

            // Returns 48, which is 16 + 8 + 4 × 4 + 2 + 2 + 4 bytes. A span shorter than that
            // throws ArgumentOutOfRangeException from Slice or BinaryPrimitives.
            return index;
        }
    }
}
