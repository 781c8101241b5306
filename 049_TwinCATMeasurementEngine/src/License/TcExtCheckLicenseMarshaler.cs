/*
 * Reads a license-check record from a byte span laid out as two GUIDs followed by little-endian
 * integer fields. It fills the struct and returns how many bytes it consumed.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace TwinCAT.Measurement.Engine.License;

internal static class TcExtCheckLicenseMarshaler
{
    /// <summary>
    /// 64 bytes = 16 + 16 + 8 + 8 + 4 + 4 + 4 + 4, which equals what Unmarshal reads and returns.
    /// </summary>
    internal static int MarshalSize => 64;

    internal static int Unmarshal(ReadOnlySpan<byte> data, out ST_TcExtCheckLicence license)
    {
        int i = 0;
        license = default(ST_TcExtCheckLicence);
        // A span shorter than 64 bytes makes Slice or BinaryPrimitives throw
        // ArgumentOutOfRangeException.
        license.oemId = new Guid(data.Slice(0, Marshal.SizeOf<Guid>()));
        i += Marshal.SizeOf<Guid>();
        license.licenseId = new Guid(data.Slice(i, Marshal.SizeOf<Guid>()));
        i += Marshal.SizeOf<Guid>();
        license.tIssueTime = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(i));
        i += 8;
        license.tExpireTime = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(i));
        i += 8;
        license.licensValResult = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(i));
        i += 4;
        license.nCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(i));
        i += 4;
        license.targetMatchResult = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(i));
        i += 4;
        // The raw value is cast straight to the enum, so values with no named member pass through
        // as they are.
        license.dongleDisp = (DongleDisposition)BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(i));
        i += 4;
        return i;
    }
}
