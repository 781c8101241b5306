/*
 * Encodes a read reply header: the result code as a uint, then the length of the returned data.
 * Both Marshal overloads yield the same 8 bytes, because BinaryWriter also writes integers
 * little-endian. The BinaryWriter form advances the stream itself and returns nothing, while the
 * span form returns the byte count.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Buffers.Binary;
using TwinCAT.Ads;

namespace TwinCAT.Ams;

[EditorBrowsable(EditorBrowsableState.Never)]
public class AdsReadResponseHeader : ITcAdsHeader, IAdsHeaderDump
{
    private AdsErrorCode _result;
    private uint _cbData;
    
    public AdsReadResponseHeader(AdsErrorCode result, uint length)
    {
        _result = result;
        _cbData = length;
    }
    
    public void Marshal(BinaryWriter writer)
    {
        writer.Write((uint)_result);
        writer.Write(_cbData);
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
        return $"ReadResHeader(Result:{_result},Len:{_cbData:x})";
    }
}
