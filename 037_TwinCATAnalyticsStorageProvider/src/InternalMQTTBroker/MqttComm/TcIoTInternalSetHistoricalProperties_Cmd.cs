/*
 * Wraps a set-historical-properties command in a JSON payload under the key
 * "setHistoricalPropertiesCmd". It can be parsed from bytes or serialized with ToRawData.
 */
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;

namespace TwinCAT.Analytics.StorageProvider.InternalMQTTBroker.MqttComm
{
    public class TcIoTInternalSetHistoricalProperties_Cmd : JsonPayload
    {
        [System.ComponentModel.ReadOnly(true)]
        [Newtonsoft.Json.JsonProperty(PropertyName = "setHistoricalPropertiesCmd")]
        public TcIoTAlySPSetHistoricalProperties_Cmd SetHistoricalPropertiesCmd;


        /// <summary>
        /// No default is assigned, so SetHistoricalPropertiesCmd is null until Init or a caller
        /// sets it.
        /// </summary>
        public TcIoTInternalSetHistoricalProperties_Cmd(bool encrypted = false) : base(encrypted)
        {
            
        }

        public TcIoTInternalSetHistoricalProperties_Cmd(byte[] data) : this(data, false)
        {
        }

        public TcIoTInternalSetHistoricalProperties_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            base.Init(data);
        }
        /// <summary>
        /// Produces indented JSON, encrypted as a string when encrypt is true, and returns its
        /// UTF-8 bytes.
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            if (encrypt)
            {
                return System.Text.Encoding.UTF8.GetBytes(TwinCAT.IoT.Encryption.EncryptString(Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented)));
            }
            return System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented));
        }
        protected override void OnDispose()
        {
            // Disposal releases the nested command reference.
            SetHistoricalPropertiesCmd=null;
        }
    }
}
