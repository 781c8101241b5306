using System;
using System.ComponentModel;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// A single sample of a symbol value along with the timestamp
    /// at which it was collected.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public readonly struct SampleInfo : ISampleInfo
    {
        /// <summary>
        /// Timestamp when the sample was collected.
        /// </summary>
        private readonly DateTimeOffset _timestamp;

        /// <summary>
        /// The sampled symbol value.
        /// </summary>
        private readonly object _value;

        /// <summary>
        /// Being a readonly struct, a copy shares the same boxed value reference rather than
        /// duplicating the value.
        /// </summary>
        public DateTimeOffset Timestamp => _timestamp;
        public object Value => _value;

        /// <summary>
        /// The value is stored as given, with no null check.
        /// </summary>
        public SampleInfo(object value, DateTimeOffset timestamp)
        {
            _value = value;
            _timestamp = timestamp;
        }
    }
}
