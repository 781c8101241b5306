/*
 * Two holders of cleanup figures. One is a JSON payload with a thread count and memory in
 * megabytes. The other is a plain container of process statistics with active and publishing
 * instance counts.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Info.Statistics
{
    public class CleanupProcessStatisticInfo : JsonPayload
    {
        public CleanupProcessStatisticInfo(bool encrypted = false) : base(encrypted)
        {
            Threads = 0;
            Memory_MB = 0;
        }

        /// <summary>
        /// Defaults are set first, so any field missing from the payload stays 0 after Init.
        /// </summary>
        public CleanupProcessStatisticInfo(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }

        [JsonProperty(PropertyName = "threads")]
        public int Threads { get; set; }

        [JsonProperty(PropertyName = "memory_mb")]
        public double Memory_MB { get; set; }
    }

    public class CleanupStatisticInfo
    {
        public CleanupStatisticInfo()
        {
            ProcessInfo = new ProcessStatisticInfo(false);
        }

        public ProcessStatisticInfo ProcessInfo { get; set; }
        public int ActiveInstanceCount { get; set; }
        public int PublishingInstanceCount { get; set; }
    }
}
