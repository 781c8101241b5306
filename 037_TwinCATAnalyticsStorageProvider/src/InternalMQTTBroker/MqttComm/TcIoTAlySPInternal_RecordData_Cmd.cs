/*
 * Packs a record-data command together with its GUID, MQTT connection settings and a pipeline GUID
 * into one JSON payload read from bytes through base Init. Cleanup is done by overriding
 * Dispose(bool) directly.
 */
using System;
using System.ComponentModel;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Settings;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class TcIoTAlySPInternal_RecordData_Cmd : JsonPayload
    {
        [ReadOnly(true)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "recordDataCmd")]
        public TcIoTAlySPRecordData_Cmd RecordDataCmd;
        [ReadOnly(true)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "recordDataGuid")]
        public Guid RecordDataGuid;
        [ReadOnly(true)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "connSettings")]
        public ASPMqttConnectionSettings ConnSettings;
        [ReadOnly(true)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "pipeline")]
        public Guid Pipeline;

        public TcIoTAlySPInternal_RecordData_Cmd(bool encrypted = false) : base(encrypted)
        {
            // The connection settings stay null until Init or a caller sets them, while the nested
            // command object is created up front.
            ConnSettings = null;
            Pipeline = Guid.Empty;
            RecordDataGuid = Guid.Empty;
            RecordDataCmd = new TcIoTAlySPRecordData_Cmd();
        }
        public TcIoTAlySPInternal_RecordData_Cmd(byte[] data, bool encrypted = false) : this(encrypted)
        {
            base.Init(data);
        }
        /// <summary>
        /// Members are cleared only on explicit disposal (disposing true). The nested command is
        /// disposed before its reference is dropped, and base.Dispose runs last.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ConnSettings = null;
                Pipeline = Guid.Empty;
                RecordDataGuid = Guid.Empty;
                RecordDataCmd.Dispose();
                RecordDataCmd = null;
            }
            base.Dispose(disposing);
        }
    }
}
