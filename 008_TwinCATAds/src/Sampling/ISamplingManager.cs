using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// Common interface for all sampling managers.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface ISamplingManager : IDisposable
    {
        /// <summary>
        /// Gets a value indicating whether the sampling session is currently active.
        /// </summary>
        bool IsActive { get; }

        /// <summary>
        /// Gets a value indicating whether the start condition has been met.
        /// </summary>
        bool IsTriggered { get; }

        /// <summary>
        /// Gets a value indicating whether sampling was stopped due to the stop condition.
        /// </summary>
        bool StoppedByCondition { get; }

        /// <summary>
        /// Gets the sampling mode.
        /// </summary>
        SamplingMode Mode { get; }

        /// <summary>
        /// Stops the sampling session and returns a summary of the session.
        /// </summary>
        /// <returns>A <see cref="SamplingStopInfo"/> with session metrics.</returns>
        /// <exception cref="InvalidOperationException">Thrown if sampling has not been started.</exception>
        SamplingStopInfo StopSampling();
    }

    /// <summary>
    /// Chunk information returned by a sampling manager.
    /// For typed sample access, use <see cref="ISamplingChunkInfo{TSample}"/>.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface ISamplingChunkInfo
    {
        /// <summary>
        /// Gets the number of samples in this chunk.
        /// </summary>
        int SamplesInChunk { get; }

        /// <summary>
        /// Gets the number of samples remaining in the buffer.
        /// </summary>
        int SamplesRemaining { get; }

        /// <summary>
        /// Gets a value indicating whether sampling is still active.
        /// </summary>
        bool IsActive { get; }

        /// <summary>
        /// Gets a value indicating whether the start condition has been met.
        /// </summary>
        bool IsTriggered { get; }

        /// <summary>
        /// Gets a value indicating whether sampling was stopped by the stop condition.
        /// </summary>
        bool StoppedByCondition { get; }

        /// <summary>
        /// Gets the total number of samples collected.
        /// </summary>
        long TotalSamplesCollected { get; }

        /// <summary>
        /// Gets the number of samples dropped due to ring buffer overflow.
        /// </summary>
        long DroppedSamples { get; }

        /// <summary>
        /// Gets the number of samples filtered out by the filter predicate.
        /// </summary>
        int FilteredOutCount { get; }

        /// <summary>
        /// Gets the last sampling error message, if any.
        /// </summary>
        string? LastError { get; }
    }

    /// <summary>
    /// Strongly-typed chunk info for samples of type <typeparamref name="TSample"/>.
    /// </summary>
    /// <typeparam name="TSample">The sample type.</typeparam>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface ISamplingChunkInfo<TSample> : ISamplingChunkInfo
    {
        /// <summary>
        /// Gets the collection of drained samples.
        /// </summary>
        IList<TSample> Samples { get; }
    }
}
