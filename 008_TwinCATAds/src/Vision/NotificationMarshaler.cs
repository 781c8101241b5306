/*
 * Builds a hex argument string made of 16 digits for maxSize, followed for Bmp by 8 digits each
 * for the width and the height.
 */
using System.Drawing;
using System.Net;

namespace TwinCAT.Ads.Vision;

internal static class NotificationMarshaler
{
    internal static string CreateGetImageArgs(ImageFormat format, Size bitmapSize, uint maxSize)
    {
        // maxSize widens to long before the byte swap. On a little-endian host, 256 gives
        // "0001000000000000".
        string argsString = IPAddress.HostToNetworkOrder(maxSize).ToString("X16");

        if (format == ImageFormat.Bmp)
        {
            string bitmapSizeString = IPAddress.HostToNetworkOrder(bitmapSize.Width).ToString("X8");
            bitmapSizeString += IPAddress.HostToNetworkOrder(bitmapSize.Height).ToString("X8");

            argsString += bitmapSizeString;
        }

        return argsString;
    }
}
