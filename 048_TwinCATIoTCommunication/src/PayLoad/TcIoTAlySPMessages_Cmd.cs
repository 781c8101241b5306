using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Text;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// A request to handle specified messages on the server's message queue.
    /// </summary>
    public class TcIoTAlySPMessages_Cmd : JsonPayload
    {
        /// <summary>
        /// Selectable service
        /// </summary>
        public enum MessageService
        {
            /// <summary>
            /// Delete given messageID from queue.
            /// </summary>
            Delete,
            /// <summary>
            /// (Re)save message with specified messageID from server again.
            /// </summary>
            Save,
            /// <summary>
            /// Read historical data (e.g. recordings) from something's ...Tsf/Chx file.
            /// </summary>
            ReadHistorical
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPMessages_Cmd()
        {
            // Service is written as its name, e.g. "Delete", because of the StringEnumConverter.
            Service = MessageService.Delete;
            MessageID = 0;
            ResultTopic = string.Empty;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPMessages_Cmd(byte[] data) : this(data, false) { }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPMessages_Cmd(byte[] data, bool encrypted) : base(data, encrypted)
        {
            // The parameterless defaults are skipped here. A message without "messageID" gives 0
            // and one without "resultTopic" leaves ResultTopic null.
            JsonConvert.PopulateObject(JsonString, this);
        }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "service")]
        [JsonConverter(typeof(StringEnumConverter))]
        public MessageService Service { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "messageID")]
        public uint MessageID { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get; set; }

        /// <summary>
        /// Payload of converted data
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            // ReadOnly only affects property grids. These properties are still serialized and
            // populated.
            if (encrypt)
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            else
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Clearing values.
        /// </summary>
        protected override void OnDispose()
        {
            // Service is an enum and keeps its value after dispose.
            MessageID = 0;
            ResultTopic = null;
        }
    }
}
