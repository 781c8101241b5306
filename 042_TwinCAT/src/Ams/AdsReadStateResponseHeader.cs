/*
 * Encodes a read-state reply: a uint result code followed by two ushort state values, 8 bytes in
 * all. StaticMarshalSize gives that size without an instance, and the instance MarshalSize simply
 * returns it. The BinaryWriter and span overloads write identical little-endian bytes.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Buffers.Binary;
using TwinCAT.Ads;

namespace TwinCAT.Ams;

[EditorBrowsable(EditorBrowsableState.Never)]
public class AdsReadStateResponseHeader : ITcAdsHeader, IAdsHeaderDump
{
    private AdsErrorCode _result;
    private ushort _adsState;
    private ushort _deviceState;
    
    public AdsReadStateResponseHeader(AdsErrorCode result, ushort adsState, ushort deviceState)
    {
        _result = result;
        _adsState = adsState;
        _deviceState = deviceState;
    }

    public void Marshal(BinaryWriter writer)
    {
        writer.Write((uint)_result);
        writer.Write(_adsState);
        writer.Write(_deviceState);
    }

    public int Marshal(Span<byte> destination)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0), (uint)_result);
        // Offsets 4 and 6 follow from the 4-byte result and the two 2-byte states. They must stay
        // in step with StaticMarshalSize, which works out to 4 + 2*2 = 8.
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(4), _adsState);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(6), _deviceState);
        return MarshalSize;
    }

    public int MarshalSize => StaticMarshalSize;
    
    public static int StaticMarshalSize => sizeof(uint) + 2 * sizeof(ushort);

    string IAdsHeaderDump.Dump()
    {
        return $"ReadStateResHeader(Result:{_result},AdsState:{_adsState},DeviceState:{_deviceState})";
    }
}
