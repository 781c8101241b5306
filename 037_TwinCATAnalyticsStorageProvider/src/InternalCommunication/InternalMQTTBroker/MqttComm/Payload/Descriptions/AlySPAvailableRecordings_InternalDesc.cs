/*
 * Wraps a list of recording identifiers, held as longs, in a JSON payload under the key
 * availableRecordings, created empty for sending or rebuilt from received bytes.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions
{
    public class AlySPAvailableRecordings_InternalDesc : JsonPayload
    {
        public AlySPAvailableRecordings_InternalDesc(bool encrypted = false)
            : base(encrypted)
        {
            this.AvailableRecordings = new List<long>();
        }

        /// <summary>
        /// Chaining to the other constructor creates the list before Init(data) is applied.
        /// </summary>
        public AlySPAvailableRecordings_InternalDesc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
        }

        [JsonProperty(PropertyName = "availableRecordings")]
        public System.Collections.Generic.List<long> AvailableRecordings { get; set; }

        protected override void OnDispose()
        {
            this.AvailableRecordings = null;
        }
    }
}
