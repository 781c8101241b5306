/*
 * Carries a request to change a historical stream's state, plus the topic where the outcome should
 * be reported, as a JSON payload. An instance is built with defaults, filled from received bytes
 * through the base Init, or turned back into bytes with ToRawData.
 */
using Newtonsoft.Json;
using System.Text;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd : JsonPayload
    {
        /// <summary>
        /// Current state of the Historical Stream. 
        /// </summary>
        [JsonProperty(PropertyName = "state")]
        public InternalComm_Enums.HistoricalStreamStates State { get; set; }

        /// <summary>
        /// Topic to which the result of started stream will be informed.
        /// </summary>
        [JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get; set; }


        public TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd(bool encrypted = false) : base(encrypted)
        {
            // Defaults until Init or a caller overwrites them: the state is Running and the result
            // topic is empty.
            this.State = InternalComm_Enums.HistoricalStreamStates.Running;
            this.ResultTopic = string.Empty;
        }

        public TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd(byte[] data) : this(data, false)
        {
        }

        /// <summary>
        /// Chains to the encrypted-only constructor first, so the defaults are in place before base
        /// Init reads the bytes.
        /// </summary>
        public TcIoTAlySPInternal_ChangeStateHistoricalStream_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            base.Init(data);
        }
        /// <summary>
        /// Serializes this object to indented JSON. When encrypt is true, the JSON text goes
        /// through EncryptString and that string is UTF-8 encoded; otherwise the JSON itself is
        /// encoded. This flag is independent of the one given to the constructor.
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
            // Disposal sets the state back to Running and drops the topic reference.
            this.State = InternalComm_Enums.HistoricalStreamStates.Running;
            this.ResultTopic = null;
        }
    }
}
