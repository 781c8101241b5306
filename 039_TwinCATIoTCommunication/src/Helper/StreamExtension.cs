/*
 * Extension methods that write and read fixed-size integers and timestamps on a Stream through
 * BitConverter, in the machine's byte order. All reads go through ReadIntoNoThrow, which loops
 * until the requested bytes arrive or the stream ends. ReadInto and the typed readers build on it
 * and throw EndOfStreamException on a short read.
 */
using System;
using System.IO;
using TwinCAT.IoT.Communication.Stream;

namespace TwinCAT.IoT.Communication.Helper;
#nullable enable
/// <summary>
/// Extension methods for simplifying reading the TwinCAT IoT .tac file format.
/// </summary>
internal static class StreamExtension
{
    internal static void WriteFileTimestampe(this System.IO.Stream stream, long fileTime, bool writeAsDcTime)
    {
        // With writeAsDcTime the FileTime is converted through TimeHelper first; for example, a
        // FileTime one 100 ns tick past the DcTime epoch is written as 100.
        if (writeAsDcTime)
        {
            stream.WriteInt64(TimeHelper.FileTimeToDcTime(fileTime));
        }
        else
        {
            stream.WriteInt64(fileTime);
        }
    }
    internal static void WriteDataSize(this System.IO.Stream stream, ITcIoTWriteSample sample)
    {
        stream.WriteUInt32((uint)sample.SampleDataSize);
    }
    internal static void WriteInt64(this System.IO.Stream stream, long value)
    {
        stream.Write(BitConverter.GetBytes(value), 0, 8);
    }
    internal static void WriteUInt32(this System.IO.Stream stream, uint value)
    {
        stream.Write(BitConverter.GetBytes(value), 0, 4);
    }
    internal static SampleTime ReadSampleTime(this System.IO.Stream reader, bool binaryIsDcTime)
    {
        // Reads the raw 8-byte value; the flag is passed unchanged to SampleTime to say how that
        // value is interpreted.
        return new SampleTime(reader.ReadInt64(), binaryIsDcTime);
    }
    internal static int ReadIntoNoThrow(this System.IO.Stream reader, byte[] buffer, int offset, int count)
    {
        Span<byte> scope = new Span<byte>(buffer, offset, count);
        return ReadIntoNoThrow(reader, scope);
    }
    internal static int ReadIntoNoThrow(this System.IO.Stream reader, Span<byte> buffer)
    {
        var offset = 0;
        // Stream.Read may return fewer bytes than asked for, so this loops. A return of 0 means
        // end of stream, and the count read so far is returned, which can be less than
        // buffer.Length.
        while (offset < buffer.Length)
        {
            var numBytesRead = reader.Read(buffer.Slice(offset));
            if (numBytesRead == 0)
            {
                return offset;
            }
            offset += numBytesRead;
        }
        return offset;
    }
    internal static void ReadInto(this System.IO.Stream reader, byte[] buffer, int offset, int count)
    {
        // Turns a short read into EndOfStreamException, so a caller never silently gets a partly
        // filled buffer.
        if (reader.ReadIntoNoThrow(buffer, offset, count) < count)
        {
            throw new EndOfStreamException();
        }
    }
    internal static void ReadInto(this System.IO.Stream reader, Span<byte> buffer)
    {
        if (reader.ReadIntoNoThrow(buffer) < buffer.Length)
        {
            throw new EndOfStreamException();
        }
    }
    internal static Int64 ReadInt64(this System.IO.Stream reader)
    {
        // stackalloc avoids a heap allocation per value; ReadInto guarantees all 8 bytes are
        // filled before the conversion.
        Span<byte> buffer = stackalloc byte[8];
        reader.ReadInto(buffer);
        return BitConverter.ToInt64(buffer);
    }
    internal static byte[] ReadBytes(this System.IO.Stream reader, int count)
    {
        // A count of 0 gives an empty array without reading anything; a negative count throws from
        // the array allocation.
        byte[] dataBytes = new byte[count];
        reader.ReadInto(dataBytes);
        return dataBytes;
    }
    internal static Int16 ReadInt16(this System.IO.Stream reader)
    {
        Span<byte> buffer = stackalloc byte[2];
        reader.ReadInto(buffer);
        return BitConverter.ToInt16(buffer);
    }
    internal static UInt32 ReadUInt32(this System.IO.Stream reader)
    {
        Span<byte> buffer = stackalloc byte[4];
        reader.ReadInto(buffer);
        return BitConverter.ToUInt32(buffer);
    }
}
