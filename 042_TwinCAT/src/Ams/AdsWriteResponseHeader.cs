/*
 * Encodes a write reply holding only the result code as a uint. The BinaryWriter overload writes
 * the same 4 little-endian bytes as the span overload but leaves positioning to the stream. The
 * span form instead returns 4 for the caller to advance by.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Buffers.Binary;
using TwinCAT.Ads;

namespace TwinCAT.Ams;

[EditorBrowsable(EditorBrowsableState.Never)]
public class AdsWriteResponseHeader : ITcAdsHeader, IAdsHeaderDump
{
    private AdsErrorCode _result;
    
    public AdsWriteResponseHeader(AdsErrorCode result)
    {
        _result = result;
    }

    public void Marshal(BinaryWriter writer)
    {
        writer.Write((uint)_result);
    }

    public int Marshal(Span<byte> destination)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0), (uint)_result);
        return MarshalSize;
    }

    public int MarshalSize => sizeof(uint);

    string IAdsHeaderDump.Dump()
    {
        return $"WriteResHeader(Result:{_result})";
    }
}
