/*
 * Wraps the identifier of a historical recording to delete in a JSON payload, which can be read
 * from bytes or written back with ToRawData.
 */
using Newtonsoft.Json;
using System.Text;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class TcIoTAlySPInternal_DeleteHistRecording_Cmd : JsonPayload
    {
        /// <summary>
        /// Read and written under the key "historicalRecordingID". It is set to 0 on construction
        /// and again on dispose.
        /// </summary>
        [JsonProperty(PropertyName = "historicalRecordingID")]
        public long HistoricalRecordingID { get; set; }

        public TcIoTAlySPInternal_DeleteHistRecording_Cmd(bool encrypted = false) : base(encrypted)
        {
            HistoricalRecordingID = 0;
        }
        public TcIoTAlySPInternal_DeleteHistRecording_Cmd(byte[] data) : this(data, false)
        {
        }

        /// <summary>
        /// Passes the flag straight to the base constructor, then lets base Init read the bytes.
        /// </summary>
        public TcIoTAlySPInternal_DeleteHistRecording_Cmd(byte[] data, bool encrypted) : base(encrypted)
        {
            base.Init(data);
        }
        /// <summary>
        /// Produces indented JSON, optionally encrypted as a string, then encoded as UTF-8 bytes.
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            if (encrypt)
            {
                return System.Text.Encoding.UTF8.GetBytes(TwinCAT.IoT.Encryption.EncryptString(JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented)));
            }
            return System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
        }
        protected override void OnDispose()
        {
            HistoricalRecordingID = 0;
        }
    }
}
