/*
 * Holds the provider, storage and MQTT broker settings and persists them as XML through
 * XmlSerializer. The constructor sets defaults. Read deserializes a fresh instance from the file,
 * and Copy pushes its values into the current object, so references held elsewhere stay valid.
 * Save serializes the current object. Free-form options live in AdditionalSettings as name/value
 * pairs, from which LicenseCheck derives its value, and the default file lives in the parent of
 * ASPDefinitions.sConfigFolderPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Logger;

namespace TwinCAT.Analytics.StorageProvider.Settings
{
    /// <summary>
    /// Because it is declared in this namespace, this struct takes precedence over
    /// System.Collections.Generic.KeyValuePair here. Unlike that type it has settable properties,
    /// which XmlSerializer needs, and each entry is written as a Setting element with Name and
    /// Value attributes.
    /// </summary>
    [Serializable]
    [XmlType(TypeName = "Setting")]
    public struct KeyValuePair<K,V>
    {
        [XmlAttribute]
        public K Name { get; set; }
        [XmlAttribute]
        public V Value { get; set; }

        public KeyValuePair(K name, V value)
        {
            this.Name = name;
            this.Value = value;
        }
    }

    [Serializable]
    public class ASPConfigSettings
    {
        #region Constructor / Destructor
        /// <summary>
        /// These defaults apply when no file is read. A new ProviderGuid is generated for every
        /// instance, so an unsaved object gets a different identity each time it is constructed,
        /// until Read replaces it.
        /// </summary>
        public ASPConfigSettings()
        {
            ProviderSettings = new ProviderSetting();
            ProviderSettings.ProviderComment = string.Empty;
            ProviderSettings.ProviderGuid = Guid.NewGuid();
            ProviderSettings.ProviderMainTopic = "Privalix/";
            ProviderSettings.TraceEventLogs = false;
            ProviderSettings.DebugLog = false;

            StorageSettings = new StorageSetting();
            StorageSettings.StorageConnString = string.Empty;
            StorageSettings.StorageType = "AnalyticsFile";
            StorageSettings.MaxDuration = 300;
            StorageSettings.MaxWriteLen = 4096L;

            MQTTBrokerSettings = string.Empty;
            AdditionalSettings = new List<KeyValuePair<string, string>>();
        }

        #endregion Constructor / Destructor

        #region Properties
        public ProviderSetting ProviderSettings { get; set; }

        /// <summary>
        /// The value is derived, not stored: with no entry named LicenseCheck it returns true,
        /// otherwise the first matching entry is parsed.
        /// </summary>
        [XmlIgnore]
        public bool LicenseCheck
        {
            get
            {
                if (AdditionalSettings.Exists(s => s.Name == "LicenseCheck"))
                {
                    KeyValuePair<string, string> _setting = AdditionalSettings.Find(s => s.Name == "LicenseCheck");
                    bool _licenseCheck = true;
                    // TryParse sets the result to false when parsing fails, so a value such as
                    // "yes" disables the check while "True" or "true" enables it.
                    bool.TryParse(_setting.Value, out _licenseCheck);
                    return _licenseCheck;
                }
                return true; //License check is default activated!
            }
        }

        public StorageSetting StorageSettings { get; set; }

        public string MQTTBrokerSettings { get; set; }

        public List<KeyValuePair<string, string>> AdditionalSettings { get; set; }
        #endregion Properties

        #region IASPConfigSettings
        public const string ConfigFileName = "TF3520-0000-Settings.xml";

        /// <summary>
        /// Saves the settings to the default file
        /// </summary>
        /// <returns></returns>
        public bool Save()
        {
            return Save(SavePath, ConfigFileName);
        }
        /// <summary>
        /// interface: Save ASP settings
        /// </summary>
        /// <param name="path"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool Save(string path, string fileName = ConfigFileName)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }

                var serializer = new XmlSerializer(typeof(ASPConfigSettings));
                // StreamWriter truncates an existing file, so the whole file is rewritten; any
                // exception in this block is logged and reported as false.
                using (TextWriter writer = new StreamWriter(System.IO.Path.Combine(path, fileName)))
                {
                    serializer.Serialize(writer, this);
                }
                return true;
            }
            catch (System.Exception _err)
            {
                ASP_Logging.LogServerError("Cannot read ASP Config Settings, beacuase " + _err.Message);
                return false;
            }
        }

        public bool Read()
        {
            return Read(SavePath, ConfigFileName);
        }

        public bool Read(string path, string fileName = ConfigFileName)
        {
            var serializer = new XmlSerializer(typeof(ASPConfigSettings));
            // A missing file leaves this object unchanged and returns false; errors while opening
            // or deserializing are not caught here and reach the caller.
            if (File.Exists(System.IO.Path.Combine(path, fileName)))
            {
                using (FileStream fileStr = new FileStream(System.IO.Path.Combine(path, fileName), FileMode.Open))
                {
                    ASPConfigSettings _newConf = (ASPConfigSettings)serializer.Deserialize(fileStr);
                    // Values are copied from the deserialized instance into this one, not the
                    // other way round.
                    return _newConf.Copy(this);
                }
            }
            return false;
        }

        private bool Copy(ASPConfigSettings settings)
        {
            settings.ProviderSettings.ProviderComment = ProviderSettings.ProviderComment;
            settings.ProviderSettings.ProviderGuid = ProviderSettings.ProviderGuid;
            settings.ProviderSettings.ProviderMainTopic = ProviderSettings.ProviderMainTopic;
            settings.ProviderSettings.TraceEventLogs = ProviderSettings.TraceEventLogs;
            settings.ProviderSettings.DebugLog = ProviderSettings.DebugLog;
            settings.StorageSettings.StorageConnString = StorageSettings.StorageConnString;
            settings.StorageSettings.StorageType = StorageSettings.StorageType;
            settings.StorageSettings.MaxDuration = StorageSettings.MaxDuration;
            settings.StorageSettings.MaxWriteLen = StorageSettings.MaxWriteLen;
            
            settings.StorageSettings.SecurityProtocolType = StorageSettings.SecurityProtocolType;
            settings.MQTTBrokerSettings = MQTTBrokerSettings;
            // Clearing first keeps the target from accumulating duplicate entries when Read runs
            // more than once.
            settings.AdditionalSettings.Clear();
            settings.AdditionalSettings.AddRange(AdditionalSettings.ToArray());
            return true;
        }

        /// <summary>
        /// File.Delete does nothing if the file is absent, but exceptions such as a missing folder
        /// are not caught here.
        /// </summary>
        public void Delete()
        {
            File.Delete(System.IO.Path.Combine(SavePath, ConfigFileName));
        }

        /// <summary>
        /// Combine only appends "..", so the result is a non-normalized path naming the parent of
        /// the configuration folder.
        /// </summary>
        private string SavePath
        {
            get
            {
                var executingDir = ASPDefinitions.sConfigFolderPath;
                executingDir = System.IO.Path.Combine(executingDir, "..");
                return executingDir;
            }
        }
        #endregion IASPConfigSettings
    }
}
