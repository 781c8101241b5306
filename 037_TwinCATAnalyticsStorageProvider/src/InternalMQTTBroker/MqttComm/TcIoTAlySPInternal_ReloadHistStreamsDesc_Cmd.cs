/*
 * Holds a boolean flag and a historical recording ID in a JSON payload, filled from bytes through
 * base Init.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd : JsonPayload
    {
        /// <summary>
        /// Property All is written and read under the JSON key "type", not "all".
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        public bool All{get;set;}
      
      

        public long HistoricalRecordingID { get; set; }

        public TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd(bool encrypted = false) : base(encrypted)
        {
            // Defaults are All true and ID -1; disposal sets All to false and the ID back to -1.
            All = true;
            HistoricalRecordingID = -1;
        }
        public TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd(byte[] data) : this(data, false)
        {
        }

        public TcIoTAlySPInternal_ReloadHistStreamsDesc_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            base.Init(data);
        }

        protected override void OnDispose()
        {
            All = false;
            HistoricalRecordingID = -1;

        }
    }
}
