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
    public class StorageSetting_V2 : StorageSetting
    {
        public StorageSetting_V2()
        {
            StorageConnString = string.Empty;
            StorageType = nameof(eStoreType.AnalyticsFile);
            StoreType = eStoreType.AnalyticsFile;
        }

        /// <summary>
        /// The older settings' values; the store type is read from their StorageType name
        /// (e.g. "AnalyticsFile"), empty if it names no store.
        /// </summary>
        public StorageSetting_V2(StorageSetting storageSetting)
        {
            StorageConnString = storageSetting.StorageConnString;
            StorageType = storageSetting.StorageType;
            MaxWriteLen = storageSetting.MaxWriteLen;
            MaxDuration = storageSetting.MaxDuration;
            SecurityProtocolType = storageSetting.SecurityProtocolType;
            StoreType = Enum.TryParse(storageSetting.StorageType, true, out eStoreType storeType) ? storeType : eStoreType.empty;
        }

        public eStoreType StoreType { get; set; }
    }
}
