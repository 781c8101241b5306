using System;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// Plain settable summary of a finished sampling run. Nothing here checks that the duration
    /// matches StoppedAt minus StartedAt.
    /// </summary>
    public sealed class SamplingStopInfo
    {
        /// <summary>
        /// Timestamp when sampling was started.
        /// </summary>
        private DateTimeOffset _startedAt;

        /// <summary>
        /// Timestamp when sampling was stopped.
        /// </summary>
        private DateTimeOffset _stoppedAt;

        /// <summary>
        /// Total sampling duration in milliseconds.
        /// </summary>
        private double _durationMs;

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
        /// Number of samples remaining in the buffer at stop time.
        /// </summary>
        private int _bufferedSamplesAtStop;

        /// <summary>
        /// Indicates whether sampling was stopped by a stop condition.
        /// </summary>
        private bool _stoppedByCondition;

        /// <summary>
        /// The sampling mode that was used.
        /// </summary>
        private SamplingMode _mode;

        public DateTimeOffset StartedAt { get => _startedAt; set => _startedAt = value; }
        public DateTimeOffset StoppedAt { get => _stoppedAt; set => _stoppedAt = value; }
        /// <summary>
        /// The duration is stored separately from the two timestamps. For example, a start at
        /// 10:00:00 and a stop at 10:00:02.5 should give 2500.
        /// </summary>
        public double DurationMs { get => _durationMs; set => _durationMs = value; }
        public long TotalSamplesCollected { get => _totalSamplesCollected; set => _totalSamplesCollected = value; }
        public long DroppedSamples { get => _droppedSamples; set => _droppedSamples = value; }
        public int BufferedSamplesAtStop { get => _bufferedSamplesAtStop; set => _bufferedSamplesAtStop = value; }
        public bool StoppedByCondition { get => _stoppedByCondition; set => _stoppedByCondition = value; }
        public SamplingMode Mode { get => _mode; set => _mode = value; }
    }
}
