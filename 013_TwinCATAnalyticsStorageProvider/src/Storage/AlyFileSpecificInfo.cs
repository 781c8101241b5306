using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Storage
{
    /// <summary>
    /// Storage-specific information of an analytics-file recording: the folder that holds its
    /// records.
    /// </summary>
    public class AlyFileSpecificInfo : Helper.Properties.TcIoTAlySP_StorageSpecificInfo
    {
        /// <summary>
        /// Serialized as "Storage Path"; a null path is left out of the JSON.
        /// </summary>
        [JsonProperty(PropertyName = "Storage Path", NullValueHandling = NullValueHandling.Ignore)]
        public string StoragePath { get; set; }
    }
}
