/*
 * Encodes the reply to an add-notification request as 8 little-endian bytes: the result code cast
 * to uint at offset 0, then the notification handle at offset 4. Marshal fills a caller's span and
 * returns the byte count, and Dump renders the same values for logging.
 */
using System;
using System.ComponentModel;
using System.Buffers.Binary;
using TwinCAT.Ads;

namespace TwinCAT.Ams;

[EditorBrowsable(EditorBrowsableState.Never)]
public class AdsAddDeviceNotificationResponseHeader : ITcAdsHeader, IAdsHeaderDump
{
    private AdsErrorCode _result;
    private uint _notificationHandle;
    
    public AdsAddDeviceNotificationResponseHeader(AdsErrorCode result, uint notificationHandle)
    {
        _result = result;
        _notificationHandle = notificationHandle;
    }

    public int Marshal(Span<byte> destination)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(0), (uint)_result);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(4), _notificationHandle);
        return MarshalSize;
    }

    public int MarshalSize => 2* sizeof(uint);

    string IAdsHeaderDump.Dump()
    {
        // The handle is printed in hex, so a handle of 255 appears as ff.
        return $"AddDeviceNotResHeader(Result:{_result},Handle:{_notificationHandle:x})";
    }
}
