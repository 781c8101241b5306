/*
 * Carries only the Guid of an MQTT broker as a JSON payload. It starts as Guid.Empty, is filled
 * from the data by Init in the byte-array constructor, and goes back to Guid.Empty on dispose.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    public class TcIoTAlySPUpdateBrokerInfo_Cmd : JsonPayload
    {
        public TcIoTAlySPUpdateBrokerInfo_Cmd()
            : this(false)
        {
        }

        public TcIoTAlySPUpdateBrokerInfo_Cmd(bool encrypted = false)
            : base(encrypted)
        {
            BrokerGuid = Guid.Empty;
        }

        public TcIoTAlySPUpdateBrokerInfo_Cmd(byte[] data, bool encrypted = false)
          : this(encrypted)
        {
            Init(data);
        }

        /// <summary>
        /// the Guid  of the mqtt broker
        /// </summary>
        [JsonProperty(PropertyName = "brokerGuid")]
        public Guid BrokerGuid { get; set; }

        protected override void OnDispose()
        {
            BrokerGuid = Guid.Empty;
        }
    }
}
