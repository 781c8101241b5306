using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions
{
    /// <summary>
    /// Payload that is published by the Master as broadcast ping to check if communication is alive.
    /// </summary>
    public class AlySPPing_InternalDesc : JsonPayload
    {
        /// <summary>
        /// True, if the transmitted payload is a ping, otherwise it is a confirmation
        /// </summary>
        [JsonProperty(PropertyName = "ping")]
        public bool Ping { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="encrypted"></param>
        public AlySPPing_InternalDesc(bool encrypted = false)
            : base(encrypted)
        {
            // The default is false, meaning a confirmation, so a payload that lacks the "ping"
            // field is read as a confirmation.
            Ping = false;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="data"></param>
        /// <param name="encrypted"></param>
        public AlySPPing_InternalDesc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            // Init overrides the default from the data, so a message with "ping": true is treated
            // as a ping.
            this.Init(data);
        }

        /// <summary>
        /// OnDispose-Method
        /// </summary>
        protected override void OnDispose()
        {
            // No code necessary
        }
    }
}
