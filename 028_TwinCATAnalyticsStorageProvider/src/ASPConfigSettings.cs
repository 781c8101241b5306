/*
 * Holds the storage provider's settings and persists them as XML. The settings cover provider
 * identity and logging flags, the storage target and write limits, an MQTT broker string, and a
 * free-form name/value list from which typed options are parsed on demand. The constructor fills
 * in defaults. Save serializes the whole object to a file under the user's application data folder
 * or at a given path. Read deserializes a file into a temporary instance and copies its values
 * into this one, so references held to this object, its two setting objects and its list stay
 * valid.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml.Serialization;
using System.IO;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider
{
    /// <summary>
    /// Its settable Name and Value properties let XmlSerializer round-trip each entry as a Setting
    /// element with two attributes. Inside this namespace the name resolves to this struct, not the
    /// System.Collections.Generic one.
    /// </summary>
    [Serializable]
    [XmlType("Setting")]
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
        public SecurityProtocolType SecurityProtocolType { get; set; }
    }

    public class ASPConfigSettings
    {
        public const string ConfigFileName = "TF3520-0000-Settings.xml";

        public ASPConfigSettings()
        {
            ProviderSettings = new ProviderSetting();
            ProviderSettings.ProviderComment = string.Empty;
            // Each new instance gets a fresh identifier, and Read overwrites it with the stored
            // one when the file contains it.
            ProviderSettings.ProviderGuid = Guid.NewGuid();
            ProviderSettings.ProviderMainTopic = "Privalix/";
            ProviderSettings.TraceEventLogs = false;
            ProviderSettings.DebugLog = false;

            StorageSettings = new StorageSetting();
            StorageSettings.StorageConnString = string.Empty;
            StorageSettings.StorageType = "AnalyticsFile";

            StorageSettings.MaxDuration = 300;
            StorageSettings.MaxWriteLen = 4096;

            // The broker default is the string that a newly constructed ConnectionSettings writes
            // out, kept as text so it serializes as a plain element.
            string mqttSettings = string.Empty;
            ConnectionSettings settings = new ConnectionSettings();
            settings.Write(out mqttSettings);
            MQTTBrokerSettings = mqttSettings;
            AdditionalSettings = new List<KeyValuePair<string, string>>();
        }

        public ProviderSetting ProviderSettings { get; set; }

        [XmlIgnore]
        public bool LicenseCheck
        {
            get
            {
                // Exists is checked first because Find on a list of structs returns a default
                // entry, not null, when nothing matches. With duplicate names the first entry
                // wins. An absent entry means true, but an entry that is present and not parseable
                // gives false, because TryParse sets its output to false on failure; for example,
                // Value "yes" yields false.
                if (AdditionalSettings.Exists(s => s.Name == "LicenseCheck"))
                {
                    var setting = AdditionalSettings.Find(s => s.Name == "LicenseCheck");
                    bool value = true;
                    bool.TryParse(setting.Value, out value);
                    return value;
                }

                return true;
            }
        }

        [XmlIgnore]
        public RecordingStartUpMode RecordStartUpMode
        {
            get
            {
                if(AdditionalSettings.Exists(s => s.Name == "RecordStartUpMode"))
                {
                    try
                    {
                        var setting = AdditionalSettings.Find(s => s.Name == "RecordStartUpMode");
                        int i;
                        // A non-numeric value falls through to Default. A number is converted
                        // without checking that it names a defined member, so a number with no
                        // matching member is returned as that raw value.
                        if (int.TryParse(setting.Value, out i))
                        {
                            return (RecordingStartUpMode)Enum.ToObject(typeof(RecordingStartUpMode), i);
                        }
                    }
                    catch
                    { }
                }

                return RecordingStartUpMode.Default;
            }
        }


        public StorageSetting StorageSettings { get; set; }

        public string MQTTBrokerSettings { get; set; }

        public List<KeyValuePair<string,string>> AdditionalSettings { get; set; }

        /// <summary>
        /// Resolves to a fixed two-level subfolder under the current user's roaming application
        /// data folder.
        /// </summary>
        private string SavePath => Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Privalix", "TwinCAT Analytics Storage Provider");

        public void Save()
        {
            Save(SavePath, ConfigFileName);
        }

        public void Save(string path, string fileName = ConfigFileName)
        {
            if(!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            XmlSerializer serializer = new XmlSerializer(typeof(ASPConfigSettings));

            // StreamWriter replaces an existing file's contents rather than appending to them.
            using (TextWriter writer = new StreamWriter(Path.Combine(path,fileName)))
            {
                serializer.Serialize(writer, this);
            }
        }

        public void Read()
        {
            Read(Path.Combine(SavePath, ConfigFileName));
        }

        public void Read(string path)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(ASPConfigSettings));

            // A missing file is not an error; the instance simply keeps its current values.
            if (File.Exists(path))
            {
                using (FileStream reader = new FileStream(path, FileMode.Open))
                {
                    // XmlSerializer builds the instance through the public constructor, so any
                    // element absent from the file keeps its constructor default.
                    var settings = ((ASPConfigSettings)serializer.Deserialize(reader));
                    settings.Copy(this);
                }                
            }
        }

        /// <summary>
        /// Copies from this (the source) into the argument (the target), writing into the target's
        /// existing sub-objects and list, so those must be non-null. A new setting field must also
        /// be copied here, or Read will not load it.
        /// </summary>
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
            // Clearing before AddRange keeps the target list's identity while replacing its
            // entries instead of appending to them.
            settings.AdditionalSettings.Clear();
            settings.AdditionalSettings.AddRange(this.AdditionalSettings.ToArray());
        }
    }
}
