/*
 * Encodes the reply to a write-control request, which carries only a result code written as a
 * 4-byte little-endian uint. Marshal returns 4, and Dump prints the code through the enum's string
 * form.
 */
using System;
using System.ComponentModel;
using System.Buffers.Binary;
using TwinCAT.Ads;

namespace TwinCAT.Ams;

[EditorBrowsable(EditorBrowsableState.Never)]
public class AdsWriteControlResponseHeader : ITcAdsHeader, IAdsHeaderDump
{
    private AdsErrorCode _result;
    
    public AdsWriteControlResponseHeader(AdsErrorCode result)
    {
        _result = result;
    }

    public int Marshal(Span<byte> destination)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0), (uint)_result);
        return MarshalSize;
    }

    public int MarshalSize => sizeof(uint);

    string IAdsHeaderDump.Dump()
    {
        return $"WriteControlResHeader(Result:{_result})";
    }
}
