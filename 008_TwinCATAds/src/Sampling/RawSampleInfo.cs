using System;
using System.ComponentModel;
using System.Diagnostics;

namespace TwinCAT.Ads.Sampling
{
    /// <summary>
    /// A single sample of raw bytes from a variable, along with the timestamp
    /// at which it was collected.
    /// </summary>
    [DebuggerDisplay("RawSampleInfo: Timestamp={Timestamp}, Data.Length={Data.Length}")]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public sealed class RawSampleInfo : ISampleInfo
    {
        /// <summary>
        /// The array is kept by reference without copying, so a caller that changes Data changes
        /// this sample.
        /// </summary>
        private readonly byte[] _data;
        private readonly DateTimeOffset _timestamp;

        public DateTimeOffset Timestamp => _timestamp;
        public byte[] Data => _data;

        /// <summary>
        /// No null or length check is made on data.
        /// </summary>
        public RawSampleInfo(byte[] data, DateTimeOffset timestamp)
        {
            _data = data;
            _timestamp = timestamp;
        }
    }
}
