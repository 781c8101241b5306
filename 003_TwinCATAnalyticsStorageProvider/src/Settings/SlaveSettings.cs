using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.Settings
{
    /// <summary>
    /// Settings of one storage, saved as XML in StorageFolderPath under the storage Guid. The
    /// stores derive their settings from SlaveSettings_WithType; read as SlaveSettings, a file
    /// gives the part all stores share (StorageInfos with the store type, write lengths).
    /// </summary>
    [Serializable]
    public class SlaveSettings
    {
        public static string StorageFolderPath => Path.Combine(ASPDefinitions.sConfigFolderPath, "StorageSettings");

        /// <summary>Folder that Save writes to; empty means StorageFolderPath.</summary>
        private string _folderPath = string.Empty;

        #region Constructor
        public SlaveSettings()
        {
            StorageInfos = new StorageInfo();
        }

        /// <summary>
        /// Reads the shared part of the saved settings storageGuid. The serializer must know the
        /// store's settings class; null takes the one that knows all installed stores.
        /// </summary>
        public SlaveSettings(string storageGuid, XmlSerializer serializer = null) : this()
        {
            Serializer = serializer ?? SlaveSettingsFactory.GetConfigSerializer();
            Read_return<SlaveSettings>(Path.Combine(StorageFolderPath, Guid.Parse(storageGuid).ToString())).Copy(this);
        }

        /// <summary>
        /// New settings of a store; the Guid is given by the first Save.
        /// </summary>
        public SlaveSettings(eStoreType storeType, string name, string comment, string folderPath, XmlSerializer serializer, long maxWriteLen = 204800, long minWritePeriodMs = 30000)
        {
            StorageInfos = new StorageInfo(storeType, Guid.Empty, name, comment);
            _folderPath = folderPath ?? string.Empty;
            Serializer = serializer;
            MaxWriteLen = maxWriteLen;
            MinWritePeriodMs = minWritePeriodMs;
        }

        /// <summary>
        /// Settings of the saved storage storageGuid; the settings class reads its values in Read.
        /// </summary>
        protected SlaveSettings(Guid storageGuid, string folderPath, XmlSerializer serializer) : this()
        {
            _folderPath = folderPath ?? string.Empty;
            Serializer = serializer;
            StorageInfos.StorageGUID = storageGuid;
        }
        #endregion Constructor

        #region Properties
        public StorageInfo StorageInfos { get; set; }

        /// <summary>Maximum length of the data a store writes at once.</summary>
        public long MaxWriteLen { get; set; }

        /// <summary>Minimum time between two writes of a store.</summary>
        public long MinWritePeriodMs { get; set; }

        /// <summary>Timeout in seconds of a command a store sends to its server (InfluxDB, IoTDB).</summary>
        public int CmdTimeOut { get; set; } = 60;

        /// <summary>Whether the service starts the storage slave.</summary>
        public bool AutoStart { get; set; } = true;

        /// <summary>Serializer with the root type SlaveSettings that knows the settings class.</summary>
        [XmlIgnore]
        public XmlSerializer Serializer { get; protected set; }

        protected string SettingsFilePath => Path.Combine(string.IsNullOrEmpty(_folderPath) ? StorageFolderPath : _folderPath, StorageInfos.StorageGUID.ToString());
        #endregion Properties

        #region Methods
        /// <summary>
        /// Deserializes the settings file path with Serializer. A storage without a settings file
        /// throws the message the storage check tool (023) takes for "not stored yet".
        /// </summary>
        public T Read_return<T>(string path) where T : SlaveSettings
        {
            if (!File.Exists(path))
                throw new FileNotFoundException($"Cannot read StorageSettings with Guid {Path.GetFileName(path)}", path);
            using (FileStream stream = File.OpenRead(path))
            {
                return (T)Serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// Copies the shared values of this settings into settings.
        /// </summary>
        public bool Copy(SlaveSettings settings)
        {
            if (settings == null) return false;
            settings.StorageInfos.StorageGUID = StorageInfos.StorageGUID;
            settings.StorageInfos.StorageName = StorageInfos.StorageName;
            settings.StorageInfos.DataStorageType = StorageInfos.DataStorageType;
            settings.StorageInfos.Comment = StorageInfos.Comment;
            settings.MaxWriteLen = MaxWriteLen;
            settings.MinWritePeriodMs = MinWritePeriodMs;
            settings.CmdTimeOut = CmdTimeOut;
            settings.AutoStart = AutoStart;
            return true;
        }

        /// <summary>
        /// Saves the settings under their Guid (a new one if they have none yet).
        /// </summary>
        public bool Save()
        {
            try
            {
                if (StorageInfos.StorageGUID == Guid.Empty) StorageInfos.StorageGUID = Guid.NewGuid();
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
                using (StreamWriter writer = File.CreateText(SettingsFilePath))
                {
                    Serializer.Serialize(writer, this);
                }
                return true;
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError($"Cannot save storage settings '{StorageInfos.StorageName}': {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The settings as the XML text that CreateTypespecificSlaveSettings_Xml reads.
        /// </summary>
        public string GetSettingsXML()
        {
            using (StringWriter writer = new StringWriter())
            {
                Serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }

        /// <summary>
        /// The shared values a slave logs when it starts.
        /// </summary>
        public virtual string GetStartupParameterSummary()
        {
            return $"MaxWriteLen={MaxWriteLen}, MinWritePeriodMs={MinWritePeriodMs}, CmdTimeOut={CmdTimeOut}, AutoStart={AutoStart}";
        }
        #endregion Methods

        #region Static
        public static SlaveSettings_WithType CreateTypespecificSlaveSettings_Xml(eStoreType storeType, string settingsXml)
        {
            return SlaveSettingsFactory.CreateFromXml(storeType, settingsXml);
        }

        public static SlaveSettings_WithType CreateTypespecificSlaveSettings_ReadFromFile(Guid storageGuid)
        {
            return SlaveSettingsFactory.CreateFromFile(storageGuid);
        }

        public static SlaveSettings_WithType CreateTypespecificSlaveSettings_ByNonSpecificSettings(StorageSetting_V2 storageSettings)
        {
            return SlaveSettingsFactory.CreateFromLegacySettings(storageSettings);
        }

        /// <summary>
        /// Splits "Key1=Value1; Key2='Value 2';" into its keys and values (quotes around a value
        /// are dropped).
        /// </summary>
        public static Dictionary<string, string> ParseKeyValueConnectionString(string connectionString)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(connectionString)) return result;
            foreach (string part in connectionString.Split(';'))
            {
                int index = part.IndexOf('=');
                if (index <= 0) continue;
                string value = part.Substring(index + 1).Trim();
                if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[value.Length - 1] == value[0])
                {
                    value = value.Substring(1, value.Length - 2);
                }
                result[part.Substring(0, index).Trim()] = value;
            }
            return result;
        }
        #endregion Static
    }
}
