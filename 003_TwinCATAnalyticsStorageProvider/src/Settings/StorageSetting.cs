using System;

namespace TwinCAT.Analytics.StorageProvider.Settings
{
    /// <summary>
    /// The storage part of the older settings file (ASPConfigSettings.StorageSettings).
    /// </summary>
    [Serializable]
    public class StorageSetting
    {
        public string StorageConnString { get; set; }

        public string StorageType { get; set; }

        public long MaxWriteLen { get; set; }

        public int MaxDuration { get; set; }

        public System.Net.SecurityProtocolType SecurityProtocolType { get; set; }
    }
}
