/*
 * Immutable snapshot of connection cycle counts: total cycles, how many succeeded, how many hit
 * communication errors, and a TimeSpan to the last success. The fields are set only by the
 * constructor.
 */
using System;
using TwinCAT.ValueAccess;

namespace TwinCAT
{
    public struct ConnectionStatisticsInfo
    {
        public readonly int TotalCycles;
        public readonly int TotalSucceeded;
        public readonly int TotalCommunicationErrors;
        public readonly TimeSpan TimeToLastSucceed;

        public ConnectionStatisticsInfo(int totalCycles, int totalSucceeded, int totalErrors, TimeSpan timeToLastSucceed)
        {
            this.TotalCycles = totalCycles;
            this.TotalSucceeded = totalSucceeded;
            this.TotalCommunicationErrors = totalErrors;
            this.TimeToLastSucceed = timeToLastSucceed;
        }
    }
}
