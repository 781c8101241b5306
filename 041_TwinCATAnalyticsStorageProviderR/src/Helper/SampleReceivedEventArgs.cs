using System;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.Helper
{
    /// <summary>
    /// A sample a live stream client received: when it arrived and the time stamp it carries.
    /// </summary>
    public class SampleReceivedEventArgs : EventArgs
    {
        public SampleReceivedEventArgs(DateTime receiveTime, DateTime sampleTimestamp)
        {
            ReceiveTime = receiveTime;
            SampleTimestamp = sampleTimestamp;
        }

        public DateTime ReceiveTime { get; set; }

        public DateTime SampleTimestamp { get; set; }
    }
}
