using System.Collections.Generic;
using System.ComponentModel;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// Contains a chunk of samples along with additional information
    /// about the current state of the sampling manager and the
    /// samples that were drained from the internal buffer.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class SamplingChunkInfo : ISamplingChunkInfo<SampleInfo>, ISamplingChunkInfo
    {
        /// <summary>
        /// Samples starts as an empty list, so a chunk built without any samples set never returns
        /// null.
        /// </summary>
        public SamplingChunkInfo()
        {
            _samples = new List<SampleInfo>();
        }

        /// <summary>
        /// The list of samples retrieved in this chunk.
        /// </summary>
        private IList<SampleInfo> _samples;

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
        public IList<SampleInfo> Samples { get => _samples; set => _samples = value!; }
        /// <summary>
        /// The managers set this to the count after filtering, so it is never larger than the
        /// number drained.
        /// </summary>
        public int SamplesInChunk { get => _samplesInChunk; set => _samplesInChunk = value; }
        public int SamplesRemaining { get => _samplesRemaining; set => _samplesRemaining = value; }
        public bool IsActive { get => _isActive; set => _isActive = value; }
        public bool IsTriggered { get => _isTriggered; set => _isTriggered = value; }
        public bool StoppedByCondition { get => _stoppedByCondition; set => _stoppedByCondition = value; }
        public long TotalSamplesCollected { get => _totalSamplesCollected; set => _totalSamplesCollected = value; }
        public long DroppedSamples { get => _droppedSamples; set => _droppedSamples = value; }
        /// <summary>
        /// This count is per call and not cumulative. Drained samples that are filtered out are
        /// removed from the buffer anyway.
        /// </summary>
        public int FilteredOutCount { get => _filteredOutCount; set => _filteredOutCount = value; }
        public string? LastError { get => _lastError; set => _lastError = value; }
    }
}
