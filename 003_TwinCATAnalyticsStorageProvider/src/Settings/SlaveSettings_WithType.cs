using System;
using System.IO;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;

namespace TwinCAT.Analytics.StorageProvider.Settings
{
    /// <summary>
    /// Base of the settings class of each store (found by SlaveSettingsFactory in the store
    /// plug-ins). The Guid constructors read the saved settings through the store's Read.
    /// </summary>
    [Serializable]
    public abstract class SlaveSettings_WithType : SlaveSettings
    {
        protected SlaveSettings_WithType(eStoreType storeType, string name, string comment, string folderPath, XmlSerializer serializer, long maxWriteLen = 204800, long minWritePeriodMs = 30000)
            : base(storeType, name, comment, folderPath, serializer, maxWriteLen, minWritePeriodMs)
        {
        }

        protected SlaveSettings_WithType(Guid storageGuid, XmlSerializer serializer) : this(storageGuid, "", serializer)
        {
        }

        protected SlaveSettings_WithType(Guid storageGuid, string folderPath, XmlSerializer serializer) : base(storageGuid, folderPath, serializer)
        {
            Read(SettingsFilePath);
        }

        /// <summary>
        /// New settings (with a new Guid) of the store storageSettings.StoreType from the older
        /// settings layout.
        /// </summary>
        protected SlaveSettings_WithType(StorageSetting_V2 storageSettings, XmlSerializer serializer)
            : base(storageSettings.StoreType, $"{storageSettings.StoreType} Storage", "", "", serializer, storageSettings.MaxWriteLen)
        {
            StorageInfos.StorageGUID = Guid.NewGuid();
        }

        /// <summary>Identifies the store behind the settings (folder, connection, ...).</summary>
        public abstract string IdentificationString { get; }

        public abstract TcIoTAlySP_StorageSpecificInfo GetStorageSpecificInfo();

        /// <summary>Reads the settings file path into this settings.</summary>
        public abstract bool Read(string path);

        /// <summary>Called when the storage is removed.</summary>
        public abstract void _Remove();
    }
}
