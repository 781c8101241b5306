/*
 * A read-only view of one license: its id, function key, level and target-match result, expiry,
 * validity and dongle disposition.
 */
using System;
namespace TwinCAT.Measurement.Engine.License
{
    public interface ILicenseInfo
    {
        Guid LicenseID { get; }
        string FunctionKey { get; }
        LicenseLevel Level { get; }
        LicenseLevel TargetMatchResult { get; }
        DateTimeOffset ExpireTime { get; }
        bool IsValid { get; }
        DongleDisposition DongleDisposition { get; }
    }
}
