/*
 * Reports a thread count and memory in megabytes as a JSON payload, optionally encrypted.
 */
namespace TwinCAT.Analytics.StorageProvider.Info.Statistics
{
    public class ProcessStatisticInfo : JsonPayload
    {
        public ProcessStatisticInfo(bool encrypted = false) : base(encrypted)
        {
            Threads = 0;
            Memory_MB = 0;
        }

        public ProcessStatisticInfo(byte[] data, bool encrypted = false) : this(encrypted)
        {
            // The zeros are set first by the chained constructor, so any values Init assigns
            // replace them.
            Init(data);
        }

        [Newtonsoft.Json.JsonProperty(PropertyName = "threads")]
        public int Threads { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "memory_mb")]
        public double Memory_MB { get; set; }
    }
}
