/*
 * Pairs a recording command with a storage provider Guid and a sequential ID. The ID comes from a
 * static counter and is excluded from XML, so each deserialized instance receives a new ID from
 * the counter.
 */
using System;
using System.Xml.Serialization;

using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.UI.Manager.Model
{
    public class LocalRecordingCmd
    {
        // Lokale ID-Zählung
        private static int idCounter = 1;

        /// <summary>
        /// The parameterless constructor is needed by XmlSerializer and also takes the next ID.
        /// </summary>
        public LocalRecordingCmd()
        {
            Cmd = null;
            ID = idCounter++;
        }

        public LocalRecordingCmd(TcIoTAlySPRecordData_Cmd cmd, Guid aspGuid)
        {
            Cmd = cmd;
            ID = idCounter++;
            StorageProviderGuid = aspGuid;
        }

        public TcIoTAlySPRecordData_Cmd Cmd { get; set; }

        [XmlIgnore]
        public int ID { get; set; }

        public Guid StorageProviderGuid { get; set; } = Guid.Empty;

        public override string ToString()
        {
            if (Cmd != null)
            {
                // Formats the entry as "Alias:RecordName|RecorderAlias".
                return $"{Cmd.Alias}:{Cmd.RecordName}|{Cmd.RecorderAlias}";
            }
            else
            {
                return base.ToString();
            }
        }
    }
}
