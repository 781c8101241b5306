/*
 * Packs the request and parses the response of an image size query. For Bmp, the request holds the
 * wanted width and height as two little-endian uint values, and other formats send nothing. The
 * response holds a 4-byte HRESULT and an 8-byte byte count, followed for Bmp only by the native
 * width and height. Each marshal method returns the bytes it used, which matches the WriteSize or
 * ReadSize for the same format.
 */
using System;
using System.Buffers.Binary;
using System.Drawing;

namespace TwinCAT.Ads.Vision;

internal static class ImageSizeMarshaler
{
    internal static int WriteSize(ImageFormat format)
    {
        int numberOfBytes = 0;

        if (format == ImageFormat.Bmp)
        {
            // Non-Bmp formats send no request data, so this returns 0.
            numberOfBytes = 8; // 2 * uint for width and height
        }

        return numberOfBytes;
    }

    internal static int ReadSize(ImageFormat format)
    {
        int numberOfBytes = 0;

        if (format == ImageFormat.Bmp)
        {
            numberOfBytes = 20; // 4 bytes error, 8 bytes size, 4 bytes width, 4 bytes height
        }
        else
        {
            numberOfBytes = 12; // 4 bytes error, 8 bytes size
        }

        return numberOfBytes;
    }

    /// <summary>
    /// Negative sizes are rejected before the uint casts. The value returned is 8 for Bmp and 0
    /// otherwise, so writeBuffer may be empty for non-Bmp formats.
    /// </summary>
    internal static int MarshalWriteData(ImageFormat format, Size bitmapSize, Span<byte> writeBuffer)
    {
        if (bitmapSize.Width < 0 || bitmapSize.Height < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bitmapSize));
        }

        int idx = 0;

        if (format == ImageFormat.Bmp)
        {
            // native bmp width
            BinaryPrimitives.WriteUInt32LittleEndian(writeBuffer, (uint)bitmapSize.Width);
            idx += 4;

            // native bmp height
            BinaryPrimitives.WriteUInt32LittleEndian(writeBuffer[idx..], (uint)bitmapSize.Height);
            idx += 4;
        }

        return idx;
    }

    /// <summary>
    /// readBuffer must hold at least ReadSize(format) bytes, which is 20 for Bmp and 12 otherwise.
    /// The 8-byte count is cast to long, so values above long.MaxValue turn negative.
    /// </summary>
    internal static int UnmarshalReadData(ImageFormat format, ReadOnlySpan<byte> readBuffer, out ResultBitmapSize result)
    {
        int idx = 0;

        if (format == ImageFormat.Bmp)
        {
            // native error
            int hresult = BinaryPrimitives.ReadInt32LittleEndian(readBuffer);
            idx += 4;

            // byte count of bmp data
            ulong byteCount = BinaryPrimitives.ReadUInt64LittleEndian(readBuffer[idx..]);
            idx += 8;

            // native bmp width
            uint width = BinaryPrimitives.ReadUInt32LittleEndian(readBuffer[idx..]);
            idx += 4;

            // native bmp height
            uint height = BinaryPrimitives.ReadUInt32LittleEndian(readBuffer[idx..]);
            idx += 4;

            result = new ResultBitmapSize(ErrorCodeConverter.HresultToAdsError(hresult), new Size((int)width, (int)height), (long)byteCount);
        }
        else
        {
            // native error
            int hresult = BinaryPrimitives.ReadInt32LittleEndian(readBuffer);
            idx += 4;

            // byte count of image data
            ulong byteCount = BinaryPrimitives.ReadUInt64LittleEndian(readBuffer[idx..]);
            idx += 8;

            // Non-Bmp responses carry no dimensions, so only the error and the byte count are set.
            result = new ResultBitmapSize(ErrorCodeConverter.HresultToAdsError(hresult), (long)byteCount);
        }

        return idx;
    }
}
