/*
 * Parses one device-information record from unmanaged memory into a DevInfoEntry.
 * MarshalNativeToManaged reads a 24-byte header at fixed offsets: entry length, version, device
 * type, id, box count, six AMS NetId bytes, the port, and the name and comment lengths. It then
 * reads the name at offset 24 and the comment after it, and each string is followed by one
 * terminator byte. GetNativeDataSize(entry) computes the size of that same layout from a parsed
 * entry, and Boxes is not filled here.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using TwinCAT.Ads;

namespace TwinCAT.IOService;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal class DevInfoEntry
{
    [MarshalAs(UnmanagedType.U4)]
    public int EntryLength;

    [MarshalAs(UnmanagedType.U2)]
    public short Version;

    [MarshalAs(UnmanagedType.U2)]
    public DeviceType DevType;

    [MarshalAs(UnmanagedType.U2)]
    public short ID;

    [MarshalAs(UnmanagedType.U2)]
    public short BoxCount;

    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
    public AmsAddress Address;

    public string Name = string.Empty;
    public string Comment = string.Empty;

    public List<IOBoxInfo> Boxes;
}

internal class DevInfoEntryMarshaller : ICustomMarshaler
{
    public void CleanUpManagedData(object ManagedObj)
    {
        throw new Exception("The method or operation is not implemented.");
    }

    public void CleanUpNativeData(IntPtr pNativeData)
    {
        Marshal.FreeHGlobal(pNativeData);
    }

    public int GetNativeDataSize()
    {
        throw new Exception("The method or operation is not implemented.");
    }

    public static int GetNativeDataSize(DevInfoEntry entry)
    {
        // Header plus each string and its terminator byte: a 6-character name and an empty comment
        // give 24 + 6 + 1 + 0 + 1 = 32 bytes.
        return 24 + entry.Name.Length + 1 + entry.Comment.Length + 1;
    }

    public IntPtr MarshalManagedToNative(object ManagedObj)
    {
        throw new Exception("The method or operation is not implemented.");
    }

    public object MarshalNativeToManaged(IntPtr pNativeData)
    {
        var src = new DevInfoEntry();

        src.EntryLength = Marshal.ReadInt32(pNativeData, 0);
        src.Version = Marshal.ReadInt16(pNativeData, 4);
        src.DevType = (DeviceType)Marshal.ReadInt16(pNativeData, 6);
        src.ID = Marshal.ReadInt16(pNativeData, 8);
        src.BoxCount = Marshal.ReadInt16(pNativeData, 10);

        var netIn = new byte[6];
        for (int x = 0; x < 6; x++)
        {
            netIn[x] = Marshal.ReadByte(pNativeData, 12 + x);
        }

        int port = Marshal.ReadInt16(pNativeData, 18);

        src.Address = new AmsAddress(new AmsNetId(netIn), port);

        short len1 = Marshal.ReadInt16(pNativeData, 20);
        short len2 = Marshal.ReadInt16(pNativeData, 22);
        src.Name = Marshal.PtrToStringAnsi(new IntPtr(pNativeData.ToInt64() + 24), len1);
        // The comment starts after the header, the name and the name's terminator byte: with len1
        // = 5 it begins at offset 30.
        src.Comment = Marshal.PtrToStringAnsi(new IntPtr(pNativeData.ToInt64() + len1 + 1 + 24), len2);
        return src;
    }
}
