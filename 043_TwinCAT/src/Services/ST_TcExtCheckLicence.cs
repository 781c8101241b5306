using System;
using System.Runtime.InteropServices;

namespace TwinCAT.Services;

/// <summary>
/// The values are fixed as uint because the field is read directly from binary data.
/// </summary>
public enum DongleDisposition : uint
{
    Unknown = 0,
    Invalid = 1,
    NotNeeded = 2,
    Pending = 3,
    Valid = 4
}

/// <summary>
/// Defines the structure for the license information returned by the target system.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
struct ST_TcExtCheckLicence
{
    /// <summary>
    /// The layout is packed with no padding, so field order and sizes must match the target's
    /// binary reply exactly.
    /// </summary>
    public Guid oemId;
    /// <summary>
    /// License Id, must be equal to <see cref="ExtensionInfo.MainLicenseId"/>
    /// </summary>
    public Guid licenseId;
    public long tIssueTime;
    public long tExpireTime;
    public UInt32 licensValResult;
    public int nCount;
    public UInt32 targetMatchResult;
    /// <summary>
    /// This is stored as 4 bytes through the enum's uint base type.
    /// </summary>
    public DongleDisposition dongleDisp;
};
