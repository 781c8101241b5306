namespace TwinCAT.Analytics.StorageProvider.Storage
{
    using global::TwinCAT.Analytics.StorageProvider.Helper.Properties;
    using Newtonsoft.Json;
    using System;


    /// <summary>
    /// Class to handle Azure Blob Storage specific properties of an analytical record.
    /// The actual properties shall be described in the base class
    /// <see cref="TcIoTAlySP_StorageSpecificInfo"/>
    /// </summary>
    public class AzureBlobSpecificInfo : TcIoTAlySP_StorageSpecificInfo
    {
        /// <summary>
        /// Path to the storage
        /// </summary>
        [JsonProperty(PropertyName = "Storage Path", NullValueHandling = NullValueHandling.Ignore)]
        public String StoragePath { get; set; }

    }

}
