using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.Text;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// Get historical stream info command.
    /// </summary>
    public class TcIoTAlySPInfo_Cmd : JsonPayload
    {
        /// <summary>
        /// Info type enum
        /// </summary>
        public enum AlySPInfoType
        {
            /// <summary>
            /// Get a list of all current active historical data streams.
            /// </summary>
            GetHistoricalStreamList,
            /// <summary>
            /// Get a sum-up information of a specified stream.
            /// </summary>
            GetHistoricalStreamInfo
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPInfo_Cmd()
        {
            InfoType = AlySPInfoType.GetHistoricalStreamList;
            ResultTopic = string.Empty;
            // With NullValueHandling.Ignore, a null Parameter is left out of the JSON entirely,
            // while an empty dictionary is written as {}.
            Parameter = new Dictionary<string, string>();
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPInfo_Cmd(byte[] data) : this(data, false) { }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPInfo_Cmd(byte[] data, bool encrypted) : base(data, encrypted)
        {
            // The parameterless defaults are not applied here, so a message without "parameter"
            // leaves Parameter null and one without "resultTopic" leaves ResultTopic null.
            JsonConvert.PopulateObject(JsonString, this);
        }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "infoType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public AlySPInfoType InfoType { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [JsonProperty(PropertyName = "parameter", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, string> Parameter { get; set; }

        /// <summary>
        /// Payload of converted data
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            // The encrypted form is the UTF-8 bytes of the encrypted string. Both forms use
            // indented JSON.
            if (encrypt)
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            else
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Clearing values and list.
        /// </summary>
        protected override void OnDispose()
        {
            ResultTopic = null;
            // Parameter can be null after deserializing, so it is checked before clearing.
            if (Parameter != null)
            {
                Parameter.Clear();
                Parameter = null;
            }
        }
    }
}
