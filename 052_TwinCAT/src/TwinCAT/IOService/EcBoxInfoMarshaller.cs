/*
 * Parses one I/O box record from unmanaged memory into an IOBoxInfo. A 20-byte header holds the
 * entry length, box number, box type, fieldbus address, six AMS NetId bytes at offset 8, the port
 * at 14, and the name and comment lengths at 16 and 18. The name follows at offset 20, and the
 * comment follows after the name's terminator byte.
 */
using System;
using System.Runtime.InteropServices;
using TwinCAT.Ads;

#nullable disable

namespace TwinCAT.IOService;

internal class EcBoxInfoMarshaller : ICustomMarshaler
{
    public object MarshalNativeToManaged(IntPtr pNativeData)
    {
        var src = new IOBoxInfo();

        var entryLength = Marshal.ReadInt16(pNativeData, 0);
        src.boxNumber = Marshal.ReadInt16(pNativeData, 2);
        src.boxType = (BoxType)Marshal.ReadInt16(pNativeData, 4);
        src.fieldBusAddress = Marshal.ReadInt16(pNativeData, 6);

        var netIdIn = new byte[6];
        for (int i = 0; i < 6; i++)
        {
            netIdIn[i] = Marshal.ReadByte(pNativeData, 8 + i);
        }

        var port = Marshal.ReadInt16(pNativeData, 14);
        src.address = new AmsAddress(new AmsNetId(netIdIn), port);

        var nameLen = Marshal.ReadInt16(pNativeData, 16);
        var commentLen = Marshal.ReadInt16(pNativeData, 18);
        src.name = Marshal.PtrToStringAnsi(new IntPtr(pNativeData.ToInt64() + 20), nameLen);
        src.comment = Marshal.PtrToStringAnsi(new IntPtr(pNativeData.ToInt64() + 20 + nameLen + 1), commentLen);
        return src;
    }

    public void CleanUpManagedData(object ManagedObj)
    {
        throw new Exception("The method or operation is not implemented.");
    }

    public void CleanUpNativeData(IntPtr pNativeData)
    {
        throw new Exception("The method or operation is not implemented.");
    }

    public static int GetNativeDataSize(IOBoxInfo entry)
    {
        // Mirrors the layout read above: a 4-character name and a 3-character comment give 20 + 4
        // + 1 + 3 + 1 = 29 bytes.
        return 20 + entry.name.Length + 1 + entry.comment.Length + 1;
    }

    public int GetNativeDataSize()
    {
        throw new Exception("The method or operation is not implemented.");
    }

    public IntPtr MarshalManagedToNative(object ManagedObj)
    {
        throw new Exception("The method or operation is not implemented.");
    }
}
