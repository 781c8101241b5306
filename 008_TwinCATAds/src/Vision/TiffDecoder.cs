using System;
using System.Buffers.Binary;

namespace TwinCAT.Ads.Vision;

internal static class TiffDecoder
{
    private const ushort LittleEndianOrder = 18761;
    private const ushort MagicNumber = 42;
    private const ushort TagImageWidth = 256;
    private const ushort TagImageLength = 257;

    /// <summary>
    /// Returns true only when both the width and height tags are found in the first IFD; otherwise
    /// width and height stay 0.
    /// </summary>
    internal static bool GetResolution(ReadOnlySpan<byte> tiff, out uint width, out uint height)
    {
        width = 0;
        height = 0;
        bool widthFound = false;
        bool heightFound = false;

        // Header is 8 bytes
        // First IFD is 78 bytes
        // EOF is 0 bytes
        // Smallest image is 1x1
        // Smallest image data is 1 bit
        // Smallest achievable image is 86 bytes
        // This should never happen, as a camera that supports TIFF can create more data than this.
        if (tiff.Length >= 86)
        {
            int pos = 0;

            // Reads the byte-order mark little-endian, so only the little-endian mark matches
            // LittleEndianOrder and big-endian files are rejected.
            ushort endianSetting = BinaryPrimitives.ReadUInt16LittleEndian(tiff);
            pos += 2;
            ushort magicNumber = BinaryPrimitives.ReadUInt16LittleEndian(tiff.Slice(pos));
            pos += 2;
            uint firstIfdOffset = BinaryPrimitives.ReadUInt32LittleEndian(tiff.Slice(pos));

            // The first IFD must start after the 8-byte header and leave room for a minimal
            // 78-byte IFD before the end of the buffer.
            if (endianSetting == LittleEndianOrder && magicNumber == MagicNumber &&
                firstIfdOffset >= 8 && firstIfdOffset < tiff.Length - 78)
            {
                pos = (int)firstIfdOffset;
                ushort entryCount = BinaryPrimitives.ReadUInt16LittleEndian(tiff.Slice(pos));
                pos += 2;

                // Image width and height are both necessary
                if (entryCount >= 6 && pos + (entryCount * 12) + 4 < tiff.Length)
                {
                    // It's easier to scan through the IFD entries than it is to look for both immediately
                    for (ushort i = 0; i < entryCount; i++)
                    {
                        ushort tag = BinaryPrimitives.ReadUInt16LittleEndian(tiff.Slice(pos));
                        if (tag == TagImageWidth)
                        {
                            // Reads the value field at entry offset 8 as a 32-bit value, so a
                            // SHORT-typed width is only right if its two high bytes are zero.
                            width = BinaryPrimitives.ReadUInt32LittleEndian(tiff.Slice(pos + 8));
                            widthFound = true;
                        }
                        else if (tag == TagImageLength)
                        {
                            height = BinaryPrimitives.ReadUInt32LittleEndian(tiff.Slice(pos + 8));
                            heightFound = true;
                        }

                        if (widthFound && heightFound)
                        {
                            // Stops early once both tags are seen; the entry pointer is not
                            // advanced for this last match.
                            break;
                        }
                        pos += 12;
                    }
                }
            }
        }

        return widthFound && heightFound;
    }
}
