using System;

namespace TwinCAT
{
    /// <summary>
    /// Defines an observer of the <see cref="IConnection" />'s <see cref="IConnection.ConnectionState" />, with extended interface for health check of the connection
    /// </summary>
    public interface IConnectionStateObserver : IConnectionStateProvider
    {
        /// <summary>
        /// Get the issue date when last time connection was sampled.
        /// </summary>
        /// <value>
        /// The last time.
        /// </value>
        DateTimeOffset LastAccessAt { get; }

        /// <summary>
        /// Gets the last succeeded date.
        /// </summary>
        /// <value>
        /// The last succeeded date.
        /// </value>
        DateTimeOffset LastSucceededAt { get; }

        /// <summary>
        /// Gets the last date error was issued.
        /// </summary>
        /// <value>
        /// The last error date.
        /// </value>
        DateTimeOffset LastErrorAt { get; }

        /// <summary>
        /// Gets the last communication error date.
        /// </summary>
        /// <value>
        /// The last communication error date.
        /// </value>
        DateTimeOffset LastCommunicationErrorAt { get; }

        /// <summary>
        /// Gets the total connection state requests (cycle)
        /// </summary>
        /// <value>
        /// The total cycles.
        /// </value>
        int TotalCycles { get; }

        /// <summary>
        /// Gets the total succeded ConnectionQuery requests
        /// </summary>
        /// <value>
        /// The total succeded.
        /// </value>
        int TotalSucceded { get; }

        /// <summary>
        /// Gets the total error counter.
        /// </summary>
        /// <value>
        /// The total errors.
        /// </value>
        int TotalErrors { get; }

        /// <summary>
        /// Gets the total communication errors.
        /// </summary>
        /// <value>
        /// The total communication errors.
        /// </value>
        int TotalCommunicationErrors { get; }

        /// <summary>
        /// Gets the total communication errors since last okay.
        /// </summary>
        /// <value>
        /// The total communication errors since last okay.
        /// </value>
        int CommunicationErrorsSinceLastSucceeded { get; }

        /// <summary>
        /// Gets the timeout since last succeeded.
        /// </summary>
        /// <value>
        /// The timeout since last succeeded.
        /// </value>
        TimeSpan TimeToLastSucceed { get; }

        /// <summary>
        /// Gets the connection statistics.
        /// </summary>
        /// <returns></returns>
        ConnectionStatisticsInfo GetConnectionStatistics();
    }

}
