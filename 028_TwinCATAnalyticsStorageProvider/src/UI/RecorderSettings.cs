/*
 * Keeps a client identity, local recording commands and MQTT broker connections, and loads or
 * stores them as XML. ReadFromFile deserializes into a temporary instance and copies its contents
 * into this one, carrying the obsolete single BrokerSettings over into BrokerList. It also
 * remembers the path, so the parameterless Read and Write reuse it; both throw until a file has
 * been read.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using TwinCAT.IoT.MQTT;
using TwinCAT.IoT.Communication.PayLoad;
using System.ComponentModel;

namespace TwinCAT.Analytics.StorageProvider.UI
{
    public class RecorderSettings
    {
        /// <summary>
        /// Set only by ReadFromFile when the file exists; Write(path) leaves it unchanged.
        /// </summary>
        private string SettingsFilePath;

        public RecorderSettings()
        {
            ClientAlias = "";
            BrokerSettings = new ConnectionSettings();
            RecordingCmdList = new List<LocalRecordingCmd>();
            BrokerList = new List<ConnectionSettings>();
        }

        public Guid ClientGuid { get; set; }
        public string ClientAlias { get; set; }

        [Obsolete]
        public ConnectionSettings BrokerSettings { get; set; }

        [DisplayName("RecordingConfigs")]
        public List<LocalRecordingCmd> RecordingCmdList { get; set; }

        [DisplayName("BrokerList")]
        public List<ConnectionSettings> BrokerList { get; set; }

        public void AddMQTTConnection(ConnectionSettings mqttSett)
        {
            // Matching is decided by IsEqualTo, so a connection that test matches to one already
            // listed is not added again.
            if (BrokerList.FindIndex(s => mqttSett.IsEqualTo(s)) < 0)
            {
                BrokerList.Add(mqttSett);
            }
        }
        public void RemoveMQTTConnection(ConnectionSettings mqttSett)
        {
            // Only the first matching entry is removed.
            var idx = BrokerList.FindIndex(s => mqttSett.IsEqualTo(s));
            if (idx >= 0)
            {
                BrokerList.RemoveAt(idx);
            }
        }

        public void ReadFromFile(string path)
        {
            // FromTypes returns serializers in the order of the types given, so index 0 is the
            // RecorderSettings one.
            var xmlSerializer = XmlSerializer.FromTypes(new[] { typeof(RecorderSettings) })[0];
            if (File.Exists(path))
            {
                using (var reader = File.Open(path, FileMode.OpenOrCreate))
                {
                    var settings = ((RecorderSettings)xmlSerializer.Deserialize(reader));
                    this.ClientGuid = settings.ClientGuid;
                    this.ClientAlias = settings.ClientAlias;
                    
                    // The existing lists are cleared and refilled rather than replaced, keeping
                    // references to them valid. The public setters allow null, hence the checks.
                    if(RecordingCmdList == null)
                    {
                        RecordingCmdList = new List<LocalRecordingCmd>();
                    }
                    else
                    {
                        RecordingCmdList.Clear();
                    }

                    RecordingCmdList.AddRange(settings.RecordingCmdList);

                    if(BrokerList == null)
                    {
                        BrokerList = new List<ConnectionSettings>();
                    }
                    else
                    {
                        BrokerList.Clear();
                    }

                    // The obsolete entry is carried over, as the first broker, only when it names
                    // a broker. The file's BrokerList entries follow without any duplicate check,
                    // and this instance's own BrokerSettings is left unchanged.
                    if(settings.BrokerSettings != null && !string.IsNullOrEmpty(settings.BrokerSettings.Broker))
                    {
                        BrokerList.Add(settings.BrokerSettings.Clone());
                    }
                    
                    foreach(var b in settings.BrokerList)
                    {
                        BrokerList.Add(b.Clone());
                    }


                }

                this.SettingsFilePath = path;
            }
        }

        public void Write(string path)
        {
            var xmlSerializer = XmlSerializer.FromTypes(new[] { typeof(RecorderSettings) })[0];

            if(!Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }
            

            using (var writer = File.Open(path, FileMode.OpenOrCreate))
            {
                // OpenOrCreate does not truncate, so the length is reset to zero first; otherwise
                // a shorter document would leave bytes of the old one after its end.
                writer.SetLength(0);
                xmlSerializer.Serialize(writer, this);
            }
        }

        public void Read()
        {
            if(!string.IsNullOrWhiteSpace(SettingsFilePath))
            {
                this.ReadFromFile(this.SettingsFilePath);
                return;
            }
            throw new Exception($"Settings FilePath unknown.");
        }

        public void Write()
        {
            if (!string.IsNullOrWhiteSpace(SettingsFilePath))
            {
                this.Write(this.SettingsFilePath);
                return;
            }
            throw new Exception($"Settings FilePath unknown.");
        }
    }
}
