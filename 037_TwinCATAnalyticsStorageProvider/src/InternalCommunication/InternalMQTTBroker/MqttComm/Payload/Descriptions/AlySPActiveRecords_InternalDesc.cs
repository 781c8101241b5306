/*
 * Wraps a list of record identifiers, held as longs, in a JSON payload under the key
 * activeRecords, created empty for sending or from received bytes.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Descriptions
{
    public class AlySPActiveRecords_InternalDesc : JsonPayload
    {
        public AlySPActiveRecords_InternalDesc(bool encrypted = false)
            : base(encrypted)
        {
            this.ActiveRecords = new List<long>();
        }

        public AlySPActiveRecords_InternalDesc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
        }

        [JsonProperty(PropertyName = "activeRecords")]
        public System.Collections.Generic.List<long> ActiveRecords { get; set; }

        /// <summary>
        /// After dispose, ActiveRecords is null rather than empty, so any later read must check for
        /// null.
        /// </summary>
        protected override void OnDispose()
        {
            this.ActiveRecords = null;
        }
    }
}
