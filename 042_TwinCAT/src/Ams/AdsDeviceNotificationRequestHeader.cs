/*
 * Encodes an 8-byte header holding a data length and a stamp count, each a little-endian uint, at
 * offsets 0 and 4. Marshal returns MarshalSize, so a caller can place any following bytes at that
 * offset.
 */
using System;
using System.ComponentModel;
using System.Buffers.Binary;

namespace TwinCAT.Ams;

[EditorBrowsable(EditorBrowsableState.Never)]
public class AdsDeviceNotificationRequestHeader : ITcAdsHeader, IAdsHeaderDump
{
    private uint _cbData;
    private uint _numStamps;

    public AdsDeviceNotificationRequestHeader(uint dataLength, uint numStamps)
    {
        _cbData = dataLength;
        _numStamps = numStamps;
    }
    
    public int Marshal(Span<byte> destination)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0), _cbData);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4), _numStamps);

        return MarshalSize;
    }

    public int MarshalSize => 2 * sizeof(uint);

    string IAdsHeaderDump.Dump()
    {
        // Both counts are shown in hex, so a length of 32 prints as 20.
        return $"DeviceNotReqHeader(Len:{_cbData:x},Stamps:{_numStamps:x}";
    }
}
