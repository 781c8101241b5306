/*
 * Holds rule counts by state, runtime memory figures in megabytes and a high-priority thread count
 * for JSON serialization. Every JSON name is snake_case except highPriorityThreads.
 */
namespace TwinCAT.Analytics.StorageProvider.Info.Statistics
{
    public class RuleEngineStatisticInfo
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "total_rules")]
        public int TotalRules { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "running_rules")]
        public int RunningRules { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "pending_rules")]
        public int PendingRules { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "error_rules")]
        public int ErrorRules { get; set; }

        /// <summary>
        /// The JSON name ends in _mb while the property name does not.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "available_memory_mb")]
        public long AvailableMemoryRT { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "configured_memory_mb")]
        public long ConfiguredMemoryRT { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "highPriorityThreads")]
        public ushort HighPriorityThreads { get; set; }
    }
}
