/*
 * Reports thread count, memory in megabytes and the number of stored streams as JSON.
 */
namespace TwinCAT.Analytics.StorageProvider.Info.Statistics
{
    public class ProviderStatisticInfo
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "threads")]
        public int Threads { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "memory_mb")]
        public double Memory_MB { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "stored_streams")]
        public int StoredStreams { get; set; }
    }
}
