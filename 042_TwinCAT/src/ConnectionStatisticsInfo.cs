namespace TwinCAT;

using System;

/// <summary>
/// Readonly struct holding the connection statistics.
/// </summary>
public readonly struct ConnectionStatisticsInfo
{
    /// <summary>
    /// Total read/write cycles done
    /// </summary>
    public readonly int TotalCycles;
    /// <summary>
    /// Total number of read/write cycles succeded
    /// </summary>
    public readonly int TotalSucceeded;
    /// <summary>
    /// Total number of read/write cycles that resulted into an ADS error
    /// otherthan TargetPortUnreachable
    /// </summary>
    public readonly int TotalCommunicationErrors;
    /// <summary>
    /// Measures the time from the last successfull read/write cycle.
    /// </summary>
    public readonly TimeSpan TimeToLastSucceed;

    /// <summary>
    /// Readonly struct holding the connection statistics.
    /// </summary>
    public ConnectionStatisticsInfo(int totalCycles, int totalSucceeded, int totalErrors, TimeSpan timeToLastSucceed)
    {
        // Values are stored as given. Nothing checks that succeeded plus errors stays within the
        // total cycles.
        this.TotalCycles = totalCycles;
        this.TotalSucceeded = totalSucceeded;
        this.TotalCommunicationErrors = totalErrors;
        this.TimeToLastSucceed = timeToLastSucceed;
    }
}
