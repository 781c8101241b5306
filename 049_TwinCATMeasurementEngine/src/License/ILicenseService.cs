/*
 * Accepts the function licenses to check, as a params array or a sequence, reloads licenses and
 * exposes the license infos.
 */
using System.Collections.Generic;
namespace TwinCAT.Measurement.Engine.License
{
    public interface ILicenseService
    {
        void SetLicenseLevels(params IFunctionLicenseInfo[] functionLevels);
        void SetLicenseLevels(IEnumerable<IFunctionLicenseInfo> functionLevels);
        void ReloadLicenses();
        IEnumerable<ILicenseInfo> LicenseInfos { get; }
    }
}
