/*
 * Identifies a licensed function by product Guid and key; values of this type are passed to
 * SetLicenseLevels.
 */
using System;

namespace TwinCAT.Measurement.Engine.License
{
    public interface IFunctionLicenseInfo
    {
        Guid ProductId { get; }
        string ProductKey { get; }
    }
}
