/*
 * Defines the JSON shape of an internal message, holding an id, a timestamp, a severity and a
 * text. It is built with neutral defaults for sending or from received bytes, and on dispose it
 * runs the base cleanup before resetting its own fields.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload
{
    public class TcIoTAlySP_InternalMsg : JsonPayload
    {
        public TcIoTAlySP_InternalMsg(bool encrypted = false)
            : base(encrypted)
        {
            this.MessageID = 0;
            this.Timestamp = DateTime.MinValue;
            this.Severity = InternalCommunicationTraceSeverity.Info;
            this.Message = string.Empty;
        }

        public TcIoTAlySP_InternalMsg(byte[] data, bool encrypted = false) : this(encrypted)
        {
            this.Init(data);
        }

        [JsonProperty(PropertyName = "message_id")]
        public long MessageID { get; set; }

        [JsonProperty(PropertyName = "timestamp")]
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// The converter writes the severity as its enum member name instead of a number.
        /// </summary>
        [JsonProperty(PropertyName = "severity")]
        [JsonConverter(typeof(StringEnumConverter))]
        public InternalCommunicationTraceSeverity Severity { get; set; }

        [JsonProperty(PropertyName = "message")]
        public string Message { get; set; }

        /// <summary>
        /// After dispose, Message is null instead of the empty string set by the constructor, and
        /// Severity keeps its last value.
        /// </summary>
        protected override void OnDispose()
        {
            base.OnDispose();
            this.MessageID = 0;
            this.Timestamp = DateTime.MinValue;
            this.Message = null;
        }
    }
}
