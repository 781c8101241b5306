/*
 * Holds settings in two layers. AnalyticsStorageProviderSettings carries ready-made runtime
 * objects to the server. ASPConfigSettings is the XML-persisted form, with defaults, and it is
 * read from and saved to a folder under the user's application data. Read deserializes into a
 * temporary instance and copies field by field into this one, so references already held to this
 * object, its two sub-setting objects and its AdditionalSettings list stay valid. Free-form extra
 * settings are kept as name/value pairs, and LicenseCheck and RecordStartUpMode are derived from
 * them rather than serialized themselves.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Xml.Serialization;

using TwinCAT.IoT.MQTT;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT;
using TwinCAT.Analytics.StorageProvider.Storage;

namespace TwinCAT.Analytics.StorageProvider
{
    public class AnalyticsStorageProviderSettings
    {
        public AnalyticsStorageProviderSettings() { }

        public AnalyticsStorageProviderSettings(string mainTopic, Guid providerGuid, TcIoTCommunication communication, IDataStorage storage, string service, string comment, bool crypted, string exePath, RecordingStartUpMode recStartUpMode)
            : this()
        {
            this.MainTopic = mainTopic;
            this.ProviderGuid = providerGuid;
            this.Communication = communication;
            this.Storage = storage;
            this.Service = service;
            this.Comment = comment;
            this.Crypted = crypted;
            this.ExecutionPath = exePath;
            this.RecordStartUpMode = recStartUpMode;
        }

        public string MainTopic { get; set; }
        public Guid ProviderGuid { get; set; }
        public TcIoTCommunication Communication { get; set; }
        public IDataStorage Storage { get; set; }
        public string Service { get; set; }
        public string Comment { get; set; }
        public bool Crypted { get; set; }
        public string ExecutionPath { get; set; }
        public RecordingStartUpMode RecordStartUpMode { get; set; }
    }

    #region Config
    /// <summary>
    /// Declared in this namespace, so inside it this type takes the place of
    /// System.Collections.Generic.KeyValuePair despite the using directive. XmlSerializer writes
    /// each one as a Setting element with Name and Value attributes, which requires K and V to be
    /// simple types.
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
            Name = name;
            Value = value;
        }
    }

    [Serializable]
    public class ProviderSetting
    {
        public string ProviderMainTopic { get; set; }

        public string ProviderComment { get; set; }

        public Guid ProviderGuid { get; set; }

        public bool TraceEventLogs { get; set; }

        public bool DebugLog { get; set; }
    }

    [Serializable]
    public class StorageSetting
    {
        public string StorageConnString { get; set; }
        public string StorageType { get; set; }

        public long MaxWriteLen { get; set; }

        public int MaxDuration { get; set; }

        public System.Net.SecurityProtocolType SecurityProtocolType { get; set; }
    }


    public class ASPConfigSettings
    {
        public const string ConfigFileName = "TF3520-0000-Settings.xml";

        /// <summary>
        /// These defaults hold when no file exists or until Read overwrites them. ProviderGuid is a
        /// new random Guid on every construction, so the identity stays stable only after it has
        /// been saved and read back.
        /// </summary>
        public ASPConfigSettings()
        {
            this.ProviderSettings = new ProviderSetting();
            this.ProviderSettings.ProviderComment = string.Empty;
            this.ProviderSettings.ProviderGuid = Guid.NewGuid();
            this.ProviderSettings.ProviderMainTopic = "Privalix/";
            this.ProviderSettings.TraceEventLogs = false;
            this.ProviderSettings.DebugLog = false;

            this.StorageSettings = new StorageSetting();
            this.StorageSettings.StorageConnString = string.Empty;
            this.StorageSettings.StorageType = "AnalyticsFile";
            this.StorageSettings.MaxDuration = 300;
            this.StorageSettings.MaxWriteLen = 4096;

            // The broker defaults come from a fresh ConnectionSettings that is serialized into a
            // string; the settings object itself is not kept.
            ConnectionSettings comSettings = new ConnectionSettings();
            comSettings.Write(out string settingsString);
            this.MQTTBrokerSettings = settingsString;

            this.AdditionalSettings = new List<KeyValuePair<string, string>>();
        }

        public ProviderSetting ProviderSettings { get; set; }

        /// <summary>
        /// No LicenseCheck entry means true. With an entry, the first match is parsed ignoring
        /// case: "False" gives false, and unparsable text such as "no" also gives false, because
        /// bool.TryParse sets its out value to false on failure.
        /// </summary>
        [XmlIgnore]
        public bool LicenseCheck
        {
            get
            {
                if (AdditionalSettings.Exists((s) => { return s.Name == "LicenseCheck"; }))
                {
                    KeyValuePair<string, string> license = this.AdditionalSettings.Find((s) => { return s.Name == "LicenseCheck"; });
                    bool retVal = true;
                    bool.TryParse(license.Value, out retVal);
                    return retVal;
                }
                return true;
            }
        }  

        /// <summary>
        /// Uses the first RecordStartUpMode entry, parsed as an integer. Enum.ToObject does not
        /// check that the value is defined, so "7" yields the value 7 even when no member has it. A
        /// missing or non-numeric entry gives Default.
        /// </summary>
        [XmlIgnore]
        public RecordingStartUpMode RecordStartUpMode
        {
            get
            {
                if (AdditionalSettings.Exists((s) => { return s.Name == "RecordStartUpMode"; }))
                {
                    try
                    {
                        KeyValuePair<string, string> startUpMode = this.AdditionalSettings.Find((s) => { return s.Name == "RecordStartUpMode"; });
                        if (int.TryParse(startUpMode.Value, out int parsedMode))
                        {
                            return (RecordingStartUpMode)Enum.ToObject(typeof(RecordingStartUpMode), parsedMode);
                        }
                    }
                    catch
                    {
                        //ignored
                    }
                }
                return RecordingStartUpMode.Default;
            }
        }

        public StorageSetting StorageSettings { get; set; }

        public string MQTTBrokerSettings { get; set; }

        public List<KeyValuePair<string, string>> AdditionalSettings { get; set; }


        private string SavePath
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Privalix", "TwinCAT Analytics Storage Provider");
                return path;
            }
        }

        public void Save()
        {
            this.Save(this.SavePath);
        }

        /// <summary>
        /// Creates the folder if needed and overwrites any existing file of that name with the
        /// whole object.
        /// </summary>
        public void Save(string path, string fileName = ConfigFileName)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            XmlSerializer ser = new XmlSerializer(typeof(ASPConfigSettings));
            using (TextWriter writer = new StreamWriter(Path.Combine(path, fileName)))
            {
                ser.Serialize(writer, this);
            }
        }


        public void Read()
        {
            this.Read(Path.Combine(this.SavePath, ConfigFileName));
        }

        /// <summary>
        /// A missing file leaves this object unchanged, keeping the constructor defaults; otherwise
        /// the file is deserialized into a separate instance and copied into this one.
        /// </summary>
        public void Read(string path)
        {
            XmlSerializer ser = new XmlSerializer(typeof(ASPConfigSettings));
            if (File.Exists(path))
            {
                using (FileStream stream = new FileStream(path, FileMode.Open))
                {
                    ASPConfigSettings readSettings = (ASPConfigSettings)ser.Deserialize(stream);
                    readSettings.Copy(this);
                }
            }
        }

        /// <summary>
        /// copies this settings to <c>settings</c>
        /// </summary>
        /// <param name="settings"></param>
        private void Copy(ASPConfigSettings settings)
        {
            settings.ProviderSettings.ProviderComment = this.ProviderSettings.ProviderComment;
            settings.ProviderSettings.ProviderGuid = this.ProviderSettings.ProviderGuid;
            settings.ProviderSettings.ProviderMainTopic = this.ProviderSettings.ProviderMainTopic;
            settings.ProviderSettings.TraceEventLogs = this.ProviderSettings.TraceEventLogs;
            settings.ProviderSettings.DebugLog = this.ProviderSettings.DebugLog;

            settings.StorageSettings.StorageConnString = this.StorageSettings.StorageConnString;
            settings.StorageSettings.StorageType = this.StorageSettings.StorageType;
            settings.StorageSettings.MaxDuration = this.StorageSettings.MaxDuration;
            settings.StorageSettings.MaxWriteLen = this.StorageSettings.MaxWriteLen;
            settings.StorageSettings.SecurityProtocolType = this.StorageSettings.SecurityProtocolType;

            settings.MQTTBrokerSettings = this.MQTTBrokerSettings;

            // The existing list is emptied and refilled rather than replaced, so callers holding a
            // reference to it see the entries that were read.
            settings.AdditionalSettings.Clear();
            settings.AdditionalSettings.AddRange(this.AdditionalSettings.ToArray());
        }
    }
    #endregion
}
