/*
 * Encodes a delete-notification request as one little-endian uint holding the handle to remove.
 * Marshal writes it at the start of the given span and returns 4, so a caller can advance its
 * write position by that amount.
 */
using System;
using System.ComponentModel;
using System.Buffers.Binary;

namespace TwinCAT.Ams;

[EditorBrowsable(EditorBrowsableState.Never)]
public class AdsDeleteDeviceNotificationRequestHeader : ITcAdsHeader, IAdsHeaderDump
{
    private uint _notificationHandle;
    
    public AdsDeleteDeviceNotificationRequestHeader(uint notificationHandle)
    {
        _notificationHandle = notificationHandle;
    }
    
    public int Marshal(Span<byte> destination)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(destination, _notificationHandle);
        return MarshalSize;
    }

    public int MarshalSize => sizeof(uint);

    string IAdsHeaderDump.Dump()
    {
        return $"DelDeviceNotReqHeader(Handle:{_notificationHandle:x})";
    }
}
