/*
 * Keeps the manager's settings (client identity, theme, recording commands and known MQTT brokers)
 * and stores them as XML. ReadFromFile deserializes into a temporary instance and copies its
 * values across. The lists are replaced rather than merged, and a legacy single BrokerSettings
 * entry is folded into the front of BrokerList. Write serializes the whole instance, creating the
 * target directory first. Broker entries are kept unique by IsEqualTo when added through
 * AddMQTTConnection.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;
using System;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.UI.Manager.Model
{
    public class RecorderSettings
    {
        public RecorderSettings()
        {
            ClientAlias = "";
            // Kept non-null so that serialization and the legacy check in ReadFromFile have an
            // object to work with.
            BrokerSettings = new ConnectionSettings();
            RecordingCmdList = new List<LocalRecordingCmd>();
            BrokerList = new List<ConnectionSettings>();
        }

        public Guid ClientGuid { get; set; }

        public string ClientAlias { get; set; }

        public bool DarkTheme { get; set; }

        [Obsolete]
        public ConnectionSettings BrokerSettings { get; set; }

        [DisplayName("RecordingConfigs")]
        public List<LocalRecordingCmd> RecordingCmdList { get; set; }

        [DisplayName("BrokerList")]
        public List<ConnectionSettings> BrokerList { get; set; }

        public bool PipelineEditorHighSymbolAmountWarning { get; set; } = true;

        /// <summary>
        /// Add to recent used list
        /// </summary>
        public void AddMQTTConnection(ConnectionSettings mqttSett)
        {
            // A connection that IsEqualTo reports as matching an existing entry is ignored. New
            // entries are appended at the end.
            int index = BrokerList.FindIndex(s => mqttSett.IsEqualTo(s));
            if (index < 0)
            {
                BrokerList.Add(mqttSett);
            }
        }

        public void RemoveMQTTConnection(ConnectionSettings mqttSett)
        {
            // Only the first matching entry is removed.
            int index = BrokerList.FindIndex(s => mqttSett.IsEqualTo(s));
            if (index >= 0)
            {
                BrokerList.RemoveAt(index);
            }
        }

        public void ReadFromFile(string path)
        {
            XmlSerializer serializer = XmlSerializer.FromTypes(new[] { typeof(RecorderSettings) })[0];
            // When the file does not exist, nothing changes and all current values are kept.
            if (File.Exists(path))
            {
                using FileStream stream = File.Open(path, FileMode.OpenOrCreate);
                var local = (RecorderSettings)serializer.Deserialize(stream);

                ClientGuid = local.ClientGuid;
                ClientAlias = local.ClientAlias;
                DarkTheme = local.DarkTheme;
                PipelineEditorHighSymbolAmountWarning = local.PipelineEditorHighSymbolAmountWarning;

                // Alte Recordingliste
                RecordingCmdList = new List<LocalRecordingCmd>();
                // The loaded list replaces the current one, so recordings held before the call are
                // dropped.
                RecordingCmdList.AddRange(local.RecordingCmdList);
                // End

                // alte Config von vorher austauschen, falls vorhanden
                BrokerList = new List<ConnectionSettings>();
                // A legacy entry with a non-empty Broker is placed first, ahead of the loaded
                // list, as a clone. This instance's own BrokerSettings property is not changed by
                // the load.
                if (local.BrokerSettings != null && !string.IsNullOrEmpty(local.BrokerSettings.Broker))
                {
                    BrokerList.Add(local.BrokerSettings.Clone());
                }

                foreach (var settings in local.BrokerList)
                {
                    // Entries are cloned, so later edits do not touch the deserialized copy.
                    BrokerList.Add(settings.Clone());
                }
            }
        }

        public void Write(string path)
        {
            XmlSerializer serializer = XmlSerializer.FromTypes(new[] { typeof(RecorderSettings) })[0];

            // Hier überprüfen wir, ob unser Verzeichnis existiert und wenn nicht erstellen wir dieses
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                // Creates the missing parent directory so that File.Open does not fail on a new
                // path.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            using FileStream stream = File.Open(path, FileMode.OpenOrCreate);
            // OpenOrCreate keeps existing bytes. Truncating first stops a shorter new document
            // from leaving old XML at the end of the file.
            stream.SetLength(0);
            serializer.Serialize(stream, this);
        }
    }
}
