/*
 * Holds one sample as a boxed value of any type plus its timestamp, both set once in the
 * constructor and exposed read-only through ISampleInfo.
 */
using System;
using System.ComponentModel;

namespace TwinCAT.Ads.Sampling
{
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class DynamicSampleInfo : ISampleInfo
    {
        private readonly object _value;
        private readonly DateTimeOffset _timestamp;

        public DateTimeOffset Timestamp => _timestamp;
        public object Value => _value;

        public DynamicSampleInfo(object value, DateTimeOffset timestamp)
        {
            _value = value;
            _timestamp = timestamp;
        }
    }
}
