/*
 * Converts an HRESULT to an AdsErrorCode: zero or positive values give NoError, and negative ones
 * keep only their low 16 bits.
 */
using System;

namespace TwinCAT.Ads.Vision;

internal static class ErrorCodeConverter
{
    internal static AdsErrorCode HresultToAdsError(int hresult)
    {
        AdsErrorCode error = AdsErrorCode.NoError;

        if (hresult < 0)
        {
            // For example, 0x80070005 becomes 5, which is returned as that code if AdsErrorCode
            // defines it, else DeviceError.
            hresult &= 0xffff;

            if (Enum.IsDefined(typeof(AdsErrorCode), hresult))
            {
                error = (AdsErrorCode)hresult;
            }
            else
            {
                error = AdsErrorCode.DeviceError;
            }
        }

        return error;
    }
}
