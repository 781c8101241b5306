using System;
using TwinCAT.Ads;

namespace TwinCAT.Utilities.Ads
{
    /// <summary>
    /// Paces access to remote devices: after failures, further access is held back for a period
    /// that doubles with each error.
    /// </summary>
    public static class CommunicateHandler
    {
        /// <summary>
        /// base wait period during retry polling progress 
        /// </summary>
        static int baseWaitPeriod = 200; // ms

        /// <summary>
        /// Timeout during ethernet communication according to TwinCAT runtime
        /// </summary>
        private const int ethernetTimeout = 21000;

        /// <summary>
        /// Checks manager intention to perfom an ADS communication:
        ///     * if session is not connected, communication cannot be made
        ///     * if session is connected,
        ///         * if connection is still active - communication can be made
        ///         * if connection is not active, check if wait timeout is exceeded
        /// </summary>
        /// <returns>true for makiong communication, false otherwise</returns>
        public static bool ShouldCommunicate(AdsSession session)
        {
            bool makeCommunication = false;

            // Local targets are never throttled; only the connected state counts.
            if (session.NetId.IsLocal == true)
                return session.IsConnected;
            else if (session.IsConnected == true)
            {
                // An inactive remote connection may be used again once the back-off period since
                // ConnectionActiveSince has passed.
                if (session.Connection?.IsActive == true)
                    return true;
                else
                    makeCommunication = GetWaitSpanToNextAccess(session) <= TimeSpan.Zero;
            }

            return makeCommunication;
        }

        /// <summary>
        /// Checks manager intention to perfom an ADS communication	:
        ///     * if session connection is not active, communication cannot be made
        ///     * if session is connection is still active - communication can be made
        /// </summary>
        /// <param name="connection">Session to communicate through</param>
        /// <returns>true for makiong communication, false otherwise</returns>
        public static bool ShouldCommunicate(AdsConnection connection)
        {
            return ShouldCommunicate((AdsSession)connection.Session);
        }

        /// <summary>
        /// Gets the time spawn that must be respected in order to assure a communication on behalf
        /// of the specified session
        /// </summary>
        /// <param name="session">Session to foresseanble connection wait time</param>
        /// <returns>Wait time</returns>
        public static TimeSpan GetWaitSpanToNextAccess(AdsSession session)
        {
            TimeSpan waitTimeSpan = TimeSpan.Zero;

            var connection = session.Connection;
            if ((connection != null) && connection.IsActive)
                return TimeSpan.Zero;
            else
            {
                var activeSince = session.Statistics.ConnectionActiveSince;
                // Without a recorded activation time there is nothing to wait for.
                if (activeSince.HasValue == false)
                    return TimeSpan.Zero;
                else
                {
                    var waitTimeout = GetWaitPeriod(session);

                    // Gets time elapsed 
                    var elapsedTime = DateTimeOffset.Now - activeSince.Value;

                    // The remaining wait is the back-off minus the elapsed time, never negative;
                    // e.g. 800 ms back-off after 300 ms gives 500 ms.
                    if (waitTimeout > elapsedTime)
                        waitTimeSpan = GetWaitPeriod(session) - elapsedTime;
                }
            }

            return waitTimeSpan;
        }

        /// <summary>
        /// Gets the polling period -> the less the number of errorsSinceLastSucceeded is, the 
        /// shorter the timeout is. 
        /// 
        /// The poll period is exponential.
        /// 
        /// Connection time
        ///     is the time period based on the failures since last succeeded access
        /// </summary>
        /// <returns>Polling period</returns>
		private static TimeSpan GetWaitPeriod(AdsSession session)
        {
            var numberOfErrorsSinceLastSucceeded = session.Statistics.CommunicationErrorsSinceLastSucceeded;

            // 200 ms times 2^errors: 0 errors 200 ms, 3 errors 1600 ms, from 7 errors (25600 ms)
            // on capped at 21000 ms.
            var waitPeriodMs = baseWaitPeriod * Math.Pow(2, numberOfErrorsSinceLastSucceeded);
            // Limit the wait period to 21 s
            if (waitPeriodMs > ethernetTimeout)
                waitPeriodMs = ethernetTimeout;

            return TimeSpan.FromMilliseconds(waitPeriodMs);
        }
    }
}
