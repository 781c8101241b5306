/*
 * Carries a restart request for a historical stream: a topic for reporting the result, a restart
 * timestamp and a user sample time. It is a JSON payload that can be parsed from bytes or
 * serialized with ToRawData.
 */
using Newtonsoft.Json;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class TcIoTAlySPInternal_RestartHistoricalStream_Cmd : JsonPayload
    {
        /// <summary>
        /// Topic to which the result of started stream will be informed.
        /// </summary>
        [JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get; set; }

        [JsonProperty(PropertyName = "restartTimeStamp")]
        public long RestartTimeStamp { get; set; }

        [JsonProperty(PropertyName = "userSampleTime")]
        public long UserSampleTime { get; set; }

        public TcIoTAlySPInternal_RestartHistoricalStream_Cmd(bool encrypted = false) : base(encrypted)
        {
            // All three values start empty or zero, and dispose resets them to the same values.
            ResultTopic = "";
            RestartTimeStamp = 0;
            UserSampleTime = 0;
        }

        public TcIoTAlySPInternal_RestartHistoricalStream_Cmd(byte[] data) : this(data, false)
        {
        }

        /// <summary>
        /// Sets the defaults through the encrypted-only constructor before base Init reads the
        /// bytes.
        /// </summary>
        public TcIoTAlySPInternal_RestartHistoricalStream_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            base.Init(data);
        }

        /// <summary>
        /// Serializes to indented JSON. With encrypt true the JSON string is encrypted first;
        /// either way the resulting text is UTF-8 encoded. The argument does not depend on the
        /// constructor's flag.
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
            // Resets the topic to an empty string rather than null, matching the constructor
            // default.
            ResultTopic= string.Empty;
            RestartTimeStamp = 0;
            UserSampleTime = 0;
        }
    }
}
