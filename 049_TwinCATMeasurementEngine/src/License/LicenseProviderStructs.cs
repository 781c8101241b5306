/*
 * Byte-packed interop layouts for license check records; Pack = 1 removes padding so field offsets
 * follow declaration order exactly.
 */
using System;
using System.Runtime.InteropServices;

namespace TwinCAT.Measurement.Engine.License
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct ST_TcCheckLicence
    {
        public Guid licenseId;
        public Int64 tExpireTime;
        public UInt32 result;
        public UInt32 reserved;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct ST_TcExtCheckLicence
    {
        public Guid oemId;
        public Guid licenseId;
        public Int64 tIssueTime;
        public Int64 tExpireTime;
        public UInt32 licensValResult;
        public Int32 nCount;
        public UInt32 targetMatchResult;
        /// <summary>
        /// DongleDisposition is uint-backed, so this field takes four bytes like the UInt32 fields.
        /// </summary>
        public DongleDisposition dongleDisp;
    }
}
