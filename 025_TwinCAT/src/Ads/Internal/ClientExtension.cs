/*
 * Performs an ADS read-write and retries with a larger read buffer whenever the device reports
 * DeviceInvalidSize, for at most three attempts.
 */
namespace TwinCAT.Ads.Internal
{
    internal static class ClientExtension
    {
        internal static AdsErrorCode RepeatedExtendingBufferReadWrite(this IAdsConnection connection, uint indexGroup, uint indexOffset, byte[] wrStream, int wrOffset, int wrLength, 
            out byte[] rdStream, out int length)
        {
            const AdsErrorCode lenErrorCode = AdsErrorCode.DeviceInvalidSize;

            int tries = 3;
            int[] lenghts = new int[] { 1048576 - 1, 65536 - 1, 4096 };
            AdsErrorCode errorCode = AdsErrorCode.None;

            do
            {
                // Counting tries down from 3 walks the array backwards: 4096 bytes first, then
                // 65535, then 1048575. rdStream and length hold the last attempt's buffer and
                // result.
                int rdlength = lenghts[tries - 1];
                rdStream = null;
                length = 0;

                rdStream = new byte[rdlength];
                errorCode = connection.TryReadWrite(indexGroup, indexOffset, rdStream, 0, rdlength, wrStream, wrOffset, wrLength, out length);
                tries--;
            }
            while (errorCode == lenErrorCode && tries > 0);

            return errorCode;
        }
    }
}
