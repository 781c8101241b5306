// Stand-in for the maker's ADS library (not served): called members only, written from the callers.
using System;

namespace TwinCAT.Ads
{
    /// <summary>
    /// Counts the requests of a connection (a session keeps one over its reconnects). A communication error is an
    /// error of the transport, the router or a route, not an answer of the target device.
    /// </summary>
    public class AdsCommunicationStatistics
    {
        private readonly object _lock = new();

        public int TotalCycles { get; private set; }

        public int TotalSucceeded { get; private set; }

        public int TotalErrors { get; private set; }

        public int TotalCommunicationErrors { get; private set; }

        public int CommunicationErrorsSinceLastSucceeded { get; private set; }

        public DateTimeOffset LastAccessAt { get; private set; }

        public DateTimeOffset LastSucceededAt { get; private set; }

        public DateTimeOffset LastErrorAt { get; private set; }

        public DateTimeOffset LastCommunicationErrorAt { get; private set; }

        /// <summary>Since when the connection is connected (again); null before the first connect.</summary>
        public DateTimeOffset? ConnectionActiveSince { get; internal set; }

        /// <summary>Time since the last request that succeeded (zero before any).</summary>
        public TimeSpan TimeToLastSucceed => LastSucceededAt == default ? TimeSpan.Zero : DateTimeOffset.Now - LastSucceededAt;

        internal void Record(bool succeeded, bool communicationError)
        {
            var now = DateTimeOffset.Now;
            lock (_lock)
            {
                TotalCycles++;
                LastAccessAt = now;
                if (succeeded)
                {
                    TotalSucceeded++;
                    LastSucceededAt = now;
                    CommunicationErrorsSinceLastSucceeded = 0;
                    return;
                }
                TotalErrors++;
                LastErrorAt = now;
                if (communicationError)
                {
                    TotalCommunicationErrors++;
                    CommunicationErrorsSinceLastSucceeded++;
                    LastCommunicationErrorAt = now;
                }
            }
        }

        public ConnectionStatisticsInfo GetConnectionStatistics() => new(TotalCycles, TotalSucceeded, TotalCommunicationErrors, TimeToLastSucceed);
    }
}
