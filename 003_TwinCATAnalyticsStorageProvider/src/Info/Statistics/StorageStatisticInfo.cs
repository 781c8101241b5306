/*
 * Holds a storage type name and free-form string key-value details, both nullable.
 */
namespace TwinCAT.Analytics.StorageProvider.Info.Statistics
{
    public class StorageStatisticInfo
    {
        [Newtonsoft.Json.JsonProperty(PropertyName = "type")]
        public string? Type { get; set; }

        [Newtonsoft.Json.JsonProperty(PropertyName = "info")]
        public Dictionary<string, string>? Info { get; set; }
    }
}
