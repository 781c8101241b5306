using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Text;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// Cancel historical stream command
    /// </summary>
    public class TcIoTAlySPCancel_Cmd : JsonPayload
    {
        /// <summary>
        /// Cancel type enum
        /// </summary>
        public enum CancelType
        {
            /// <summary>
            /// Cancel only historical data of specified recordID in parameter list.
            /// If no recordID is specified, all historical data container will be erased.
            /// </summary>
            HistoricalData,
            /// <summary>
            /// Delete all record data from deviceside storage file. Historical data will be deleted too.
            /// </summary>
            AllRecordData,
            /// <summary>
            /// Delete all historical data for all streams.
            /// </summary>
            AllHistoricalData
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPCancel_Cmd()
        {
            // Type is written as its name, e.g. "HistoricalData", because of the
            // StringEnumConverter.
            Type = CancelType.HistoricalData;
            Parameter = new List<string>();
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPCancel_Cmd(byte[] data) : this(data, false) { }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPCancel_Cmd(byte[] data, bool encrypted) : base(data, encrypted)
        {
            // This constructor chains to the base constructor, not the parameterless one, so the
            // defaults there are not applied. A message without "parameter" leaves Parameter null
            // rather than empty.
            JsonConvert.PopulateObject(JsonString, this);
        }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CancelType Type { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [JsonProperty(PropertyName = "parameter", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Parameter { get; set; }

        /// <summary>
        /// Payload of converted data
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            // The JSON is encrypted first and the resulting string is then UTF-8 encoded. The
            // receiver must decode the bytes to text before decrypting.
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
            // Parameter may be null here, either after deserializing a message without "parameter"
            // or after an earlier dispose.
            if (Parameter != null)
            {
                Parameter.Clear();
                Parameter = null;
            }
        }
    }
}
