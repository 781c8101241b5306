/*
 * Extension methods classify an AdsErrorCode: success means exactly NoError, and failure is
 * anything else. Two fixed lists mark failures worth retrying and failures that mean the target
 * lacks a feature. CanRetry and NotSupported both require a failure, then search their list
 * linearly, so a failing code absent from the list returns false.
 */
using System.ComponentModel;

namespace TwinCAT.Ads;

public static class AdsErrorCodeExtension
{
    /// <summary>
    /// Codes treated as transient; CanRetry returns true only for these.
    /// </summary>
    internal static AdsErrorCode[] s_repeatableErrors = new AdsErrorCode[6]
    {
        AdsErrorCode.PortNotConnected,
        AdsErrorCode.ClientSyncTimeOut,
        AdsErrorCode.TargetPortNotFound,
        AdsErrorCode.DeviceBusy,
        AdsErrorCode.DeviceInvalidState,
        AdsErrorCode.DeviceTimeOut
    };

    /// <summary>
    /// Codes meaning the service, symbol or license is unavailable; NotSupported returns true only
    /// for these.
    /// </summary>
    internal static AdsErrorCode[] s_nonSupportedErrors = new AdsErrorCode[4]
    {
        AdsErrorCode.DeviceServiceNotSupported,
        AdsErrorCode.DeviceSymbolNotFound,
        AdsErrorCode.DeviceMissingLicense,
        AdsErrorCode.DeviceLicenseOemNotFound
    };

    public static bool Succeeded(this AdsErrorCode errorCode)
    {
        return errorCode == AdsErrorCode.NoError;
    }

    public static bool Failed(this AdsErrorCode errorCode)
    {
        return errorCode != AdsErrorCode.NoError;
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static bool CanRetry(this AdsErrorCode errorCode)
    {
        return errorCode.Failed() && Enumerable.Contains(s_repeatableErrors, errorCode);
    }

    public static bool NotSupported(this AdsErrorCode errorCode)
    {
        return errorCode.Failed() && Enumerable.Contains(s_nonSupportedErrors, errorCode);
    }
}
