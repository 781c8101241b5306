/*
 * Encodes the reply to a delete-notification request, which holds only the result code, cast to
 * uint and written as 4 little-endian bytes. Dump prints the enum member name when the value
 * matches one, and the plain number otherwise.
 */
using System;
using System.ComponentModel;
using System.Buffers.Binary;
using TwinCAT.Ads;

namespace TwinCAT.Ams;

[EditorBrowsable(EditorBrowsableState.Never)]
public class AdsDeleteDeviceNotificationResponseHeader : ITcAdsHeader, IAdsHeaderDump
{
    private AdsErrorCode _result;
    
    public AdsDeleteDeviceNotificationResponseHeader(AdsErrorCode result)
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
        return $"DelDeviceNotResHeader(Result:{_result})";
    }
}
