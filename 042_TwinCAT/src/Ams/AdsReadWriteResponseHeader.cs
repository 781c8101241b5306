/*
 * Encodes a read-write reply header: the result code cast to uint at offset 0 and the length of
 * the returned data at offset 4, both little-endian. Marshal returns 8 so a caller can step past
 * the header, and Dump prints the length in hex.
 */
using System;
using System.ComponentModel;
using System.Buffers.Binary;
using TwinCAT.Ads;

namespace TwinCAT.Ams;

[EditorBrowsable(EditorBrowsableState.Never)]
public class AdsReadWriteResponseHeader : ITcAdsHeader, IAdsHeaderDump
{
    private AdsErrorCode _result;
    private uint _cbData;
    
    public AdsReadWriteResponseHeader(AdsErrorCode result, uint dataLength)
    {
        _result = result;
        _cbData = dataLength;
    }
    
    public int Marshal(Span<byte> destination)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0), (uint)_result);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4), _cbData);

        return MarshalSize;
    }

    public int MarshalSize => 2 * sizeof(uint);

    string IAdsHeaderDump.Dump()
    {
        return $"ReadWriteResHeader(Result:{_result},Len:{_cbData:x})";
    }
}
