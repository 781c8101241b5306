using System;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Ads;

namespace TwinCAT.Router
{
    /// <summary>
    /// Reads with a fallback read, in the form the router queries call it: a length instead of a
    /// buffer, and the fallback's result (with its data) as the result when the first read fails
    /// and <c>shouldProcessFallback</c> agrees.
    /// </summary>
    internal static class RouterReadExtension
    {
        public static async Task<ResultReadBytes> ReadWithFallbackAsync(this IAdsConnection connection, uint indexGroup, uint indexOffset, int readLength,
            Func<ResultRead, bool> shouldProcessFallback, Func<Task<ResultReadBytes>> fallback, CancellationToken cancel)
        {
            var result = await connection.ReadAsync(indexGroup, indexOffset, readLength, cancel).ConfigureAwait(false);
            if (result.Failed && shouldProcessFallback(result))
            {
                result = await fallback().ConfigureAwait(false);
            }
            return result;
        }

        public static ResultReadBytes ReadWithFallback(this IAdsConnection connection, uint indexGroup, uint indexOffset, int readLength,
            Func<ResultReadBytes, bool> shouldProcessFallback, Func<ResultReadBytes> fallback, out bool falledBack)
        {
            var result = connection.ReadAsResult(indexGroup, indexOffset, readLength);
            falledBack = result.Failed && shouldProcessFallback(result);
            return falledBack ? fallback() : result;
        }
    }
}
