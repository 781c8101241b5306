using System;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;

namespace TwinCAT.Analytics.StorageProvider.Settings
{
    /// <summary>
    /// The storage part of the older settings layout (StorageSetting) with its store type, from
    /// which SlaveSettings.CreateTypespecificSlaveSettings_ByNonSpecificSettings builds the
    /// settings of the matching store.
    /// </summary>
    [Serializable]
    public class StorageSetting_V2
    {
        public StorageSetting_V2()
        {
            StorageConnString = string.Empty;
            StorageType = nameof(eStoreType.AnalyticsFile);
            StoreType = eStoreType.AnalyticsFile;
        }

        public string StorageConnString { get; set; }

        public string StorageType { get; set; }

        public eStoreType StoreType { get; set; }

        public long MaxWriteLen { get; set; }

        public int MaxDuration { get; set; }

        public System.Net.SecurityProtocolType SecurityProtocolType { get; set; }
    }
}
