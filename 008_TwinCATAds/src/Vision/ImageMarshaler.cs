/*
 * Sizes buffers and packs or unpacks the little-endian layouts for reading an image. The request
 * holds an 8-byte byte count, followed for Bmp by a 4-byte width and a 4-byte height. The response
 * holds a 4-byte HRESULT, an 8-byte count and the image bytes, followed for Bmp by the native
 * width and height. For other formats, the size is taken from TiffDecoder parsing the image bytes.
 * ReadSize and WriteSize must match the layouts that the marshal methods walk, and each of those
 * methods returns the number of bytes it has used.
 */
using System;
using System.Buffers.Binary;
using System.Drawing;

namespace TwinCAT.Ads.Vision;

internal static class ImageMarshaler
{
    internal static int ReadSize(ImageFormat format, long bitmapSize)
    {
        int numberOfBytes = 0;

        if (format == ImageFormat.Bmp)
        {
            // For example, 1000 image bytes need 4 + 8 + 1000 + 4 + 4 = 1020 bytes.
            numberOfBytes = 4 + 8 + (int)bitmapSize + 4 + 4; // 4 bytes error, 8 bytes size, byte data, 4 bytes width, 4 bytes height
        }
        else
        {
            // For example, 1000 image bytes need 1012 bytes.
            numberOfBytes = 4 + 8 + (int)bitmapSize; // 4 bytes error, 8 bytes size, byte data
        }

        return numberOfBytes;
    }
    internal static int WriteSize(ImageFormat format)
    {
        int numberOfBytes = 0;

        if (format == ImageFormat.Bmp)
        {
            numberOfBytes = 16; // 8 bytes size, 4 bytes width, 4 bytes height
        }
        else
        {
            numberOfBytes = 8; // 8 bytes size
        }

        return numberOfBytes;
    }

    /// <summary>
    /// writeBuffer must hold at least WriteSize(format) bytes. Negative sizes are rejected here,
    /// before the casts to uint. The value returned is 16 for Bmp and 8 otherwise.
    /// </summary>
    internal static int MarshalWriteData(ImageFormat format, Size bitmapSize, long bytes, Span<byte> writeBuffer)
    {
        if (bitmapSize.Width < 0 || bitmapSize.Height < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(bitmapSize));
        }

        int idx = 0;

        if (format == ImageFormat.Bmp)
        {
            // bytes to write
            BinaryPrimitives.WriteUInt64LittleEndian(writeBuffer, (ulong)bytes);
            idx += 8;

            // native bmp width
            BinaryPrimitives.WriteUInt32LittleEndian(writeBuffer[idx..], (uint)bitmapSize.Width);
            idx += 4;

            // native bmp height
            BinaryPrimitives.WriteUInt32LittleEndian(writeBuffer[idx..], (uint)bitmapSize.Height);
            idx += 4;
        }
        else
        {
            // bytes to write
            BinaryPrimitives.WriteUInt64LittleEndian(writeBuffer, (ulong)bytes);
            idx += 8;
        }

        return idx;
    }

    /// <summary>
    /// The image data in the result is a slice of readBuffer's memory, not a copy, so the buffer
    /// must stay unchanged while the result is in use. The value returned equals ReadSize for the
    /// same byte count.
    /// </summary>
    internal static int UnmarshalReadData(ImageFormat format, ReadOnlyMemory<byte> readBuffer, out ResultBitmap result)
    {
        int idx = 0;

        if (format == ImageFormat.Bmp)
        {
            // native error
            int hresult = BinaryPrimitives.ReadInt32LittleEndian(readBuffer.Span);
            idx += 4;

            // byte count of bmp data
            ulong byteCount = BinaryPrimitives.ReadUInt64LittleEndian(readBuffer.Span[idx..]);
            idx += 8;

            // byte data
            var bmpData = readBuffer.Slice(idx, (int)byteCount);
            idx += (int)byteCount;

            // native bmp width
            uint width = BinaryPrimitives.ReadUInt32LittleEndian(readBuffer.Span[idx..]);
            idx += 4;

            // native bmp height
            uint height = BinaryPrimitives.ReadUInt32LittleEndian(readBuffer.Span[idx..]);
            idx += 4;

            result = new ResultBitmap(ErrorCodeConverter.HresultToAdsError(hresult), bmpData, new Size((int)width, (int)height));
        }
        else
        {
            // native error
            int hresult = BinaryPrimitives.ReadInt32LittleEndian(readBuffer.Span);
            idx += 4;

            // byte count of tiff data
            ulong byteCount = BinaryPrimitives.ReadUInt64LittleEndian(readBuffer.Span[idx..]);
            idx += 8;

            // byte data
            var tiffData = readBuffer.Slice(idx, (int)byteCount);
            idx += (int)byteCount;

            // resolution
            TiffDecoder.GetResolution(tiffData.Span, out uint width, out uint height);

            result = new ResultBitmap(ErrorCodeConverter.HresultToAdsError(hresult), tiffData, new Size((int)width, (int)height));
        }

        return idx;
    }
}
