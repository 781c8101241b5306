/*
 * Extends the inherited storage-specific settings with a path that Newtonsoft.Json serializes.
 */
using Newtonsoft.Json;


namespace TwinCAT.Analytics.StorageProvider.Storage
{
    public class CSVSpecificInfo : Helper.Properties.TcIoTAlySP_StorageSpecificInfo
    {
        /// <summary>
        /// Written under the JSON key "Storage Path" and left out entirely when null.
        /// </summary>
        [JsonProperty(PropertyName = "Storage Path", NullValueHandling = NullValueHandling.Ignore)]
        public string StoragePath { get; set; }
        
    }
}
