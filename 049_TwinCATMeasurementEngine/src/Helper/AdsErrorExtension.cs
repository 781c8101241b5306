/*
 * Decides whether an ADS error code stands for a licensing problem. A code counts when it lies
 * between DeviceLicenseNotFound and DeviceLicensePlatform inclusive, apart from the listed device
 * codes.
 */
using TwinCAT.Ads;

namespace TwinCAT.Measurement.Engine.Helper;

internal static class AdsErrorExtension
{
    internal static bool IsLicenseError(this AdsErrorException e)
    {
        return e.ErrorCode.IsLicenseError();
    }

    internal static bool IsLicenseError(this AdsErrorCode e)
    {
        switch (e)
        {
            // These codes are ruled out before the range test, so they never count as license
            // errors.
            case AdsErrorCode.DeviceException:
            case AdsErrorCode.DeviceSignatureInvalid:
            case AdsErrorCode.DeviceCertificateInvalid:
            case AdsErrorCode.DeviceInvalidFunctionId:
            case AdsErrorCode.DeviceOutOfRange:
            case AdsErrorCode.DeviceInvalidAlignment:
                return false;
            default:
                return e >= AdsErrorCode.DeviceLicenseNotFound && e <= AdsErrorCode.DeviceLicensePlatform;
        }
    }
}
