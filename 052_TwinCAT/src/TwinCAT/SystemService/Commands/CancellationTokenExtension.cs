using System.Threading;

namespace TwinCAT.SystemService.Commands
{
    internal static class CancellationTokenExtension
    {
        /// <summary>
        /// Creates a source that cancels with <paramref name="cancel"/> or after <paramref name="timeout"/>; the caller disposes it.
        /// </summary>
        public static CancellationTokenSource LinkTimeout(this CancellationToken cancel, TimeSpan timeout)
        {
            var source = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            if (timeout != Timeout.InfiniteTimeSpan && timeout < TimeSpan.FromMilliseconds(int.MaxValue))
            {
                source.CancelAfter(timeout);
            }
            return source;
        }
    }
}
