using System.Collections.Generic;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// Contains a chunk of raw byte samples along with sampling
    /// statistics and state information.
    /// </summary>
    /// <remarks>
    /// Unlike <see cref="SamplingChunkInfo"/> (which carries boxed symbol
    /// values), this class carries raw byte arrays from the
    /// <see cref="RawSamplingManager"/>. Clients are responsible for
    /// converting the bytes to whatever structure they need.
    /// </remarks>
    public sealed class RawSamplingChunkInfo : ISamplingChunkInfo<RawSampleInfo>, ISamplingChunkInfo
    {
        /// <summary>
        /// Samples starts as an empty list, so a chunk built without any samples set never returns
        /// null.
        /// </summary>
        public RawSamplingChunkInfo() { _samples = new List<RawSampleInfo>(); }

        /// <summary>
        /// The list of raw samples retrieved in this chunk.
        /// </summary>
        private IList<RawSampleInfo> _samples;

        /// <summary>
        /// Number of samples actually returned in this chunk.
        /// </summary>
        private int _samplesInChunk;

        /// <summary>
        /// Number of samples remaining in the buffer after draining.
        /// </summary>
        private int _samplesRemaining;

        /// <summary>
        /// Indicates whether sampling is currently active.
        /// </summary>
        private bool _isActive;

        /// <summary>
        /// Indicates whether the start condition has been met
        /// and the manager has transitioned to active sampling.
        /// </summary>
        private bool _isTriggered;

        /// <summary>
        /// Indicates whether sampling was stopped by the configured
        /// stop condition rather than by an explicit stop request.
        /// </summary>
        private bool _stoppedByCondition;

        /// <summary>
        /// Cumulative number of samples that passed filters and
        /// were stored since sampling started.
        /// </summary>
        private long _totalSamplesCollected;

        /// <summary>
        /// Cumulative number of valid samples that were discarded
        /// because the internal buffer was full.
        /// </summary>
        private long _droppedSamples;

        /// <summary>
        /// Number of drained samples that were excluded by the
        /// client-supplied filter in this chunk request.
        /// </summary>
        private int _filteredOutCount;

        /// <summary>
        /// The last error message from the notification callback,
        /// if any. Useful for diagnostics without breaking the
        /// stream.
        /// </summary>
        private string? _lastError;

        /// <summary>
        /// The setter accepts null despite the non-nullable type, so Samples can be null after
        /// assignment.
        /// </summary>
        public IList<RawSampleInfo> Samples { get => _samples; set => _samples = value!; }
        public int SamplesInChunk { get => _samplesInChunk; set => _samplesInChunk = value; }
        /// <summary>
        /// Read after the drain, so this is the backlog still waiting for a later call.
        /// </summary>
        public int SamplesRemaining { get => _samplesRemaining; set => _samplesRemaining = value; }
        public bool IsActive { get => _isActive; set => _isActive = value; }
        public bool IsTriggered { get => _isTriggered; set => _isTriggered = value; }
        public bool StoppedByCondition { get => _stoppedByCondition; set => _stoppedByCondition = value; }
        public long TotalSamplesCollected { get => _totalSamplesCollected; set => _totalSamplesCollected = value; }
        /// <summary>
        /// Cumulative over the life of the buffer, so Clear does not reset it.
        /// </summary>
        public long DroppedSamples { get => _droppedSamples; set => _droppedSamples = value; }
        public int FilteredOutCount { get => _filteredOutCount; set => _filteredOutCount = value; }
        /// <summary>
        /// Null after any successful store, so it only shows a failure that happened after the
        /// latest stored sample.
        /// </summary>
        public string? LastError { get => _lastError; set => _lastError = value; }
    }
}
