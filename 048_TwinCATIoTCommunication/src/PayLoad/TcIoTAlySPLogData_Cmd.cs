/*
 * Carries a log data command as JSON with the record mode, recorder GUID, logger alias, log topic,
 * data format and data topic. A sender uses the parameterless constructor, sets properties and
 * calls ToRawData. A receiver passes bytes to a byte[] constructor, where the JsonPayload base
 * supplies JsonString and the properties are filled from it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.ComponentModel;
using System.Text;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// Log data command
    /// </summary>
    public class TcIoTAlySPLogData_Cmd : JsonPayload
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPLogData_Cmd()
        {
            // Strings start empty rather than null, so an unchanged command serializes "" for each
            // alias and topic.
            Recording = RecordMode.Start;
            Recorder = Guid.Empty;
            LoggerAlias = string.Empty;
            LogTopic = string.Empty;
            DataFormat = RawDataFormat.Bin;
            DataTopic = string.Empty;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPLogData_Cmd(byte[] data) : this(data, false) { }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPLogData_Cmd(byte[] data, bool encrypted) : base(data, encrypted)
        {
            // The byte[] constructors call the base directly, not the parameterless one, so a key
            // absent from the JSON leaves its property at the type default (null string,
            // Guid.Empty, the enum's zero value).
            JsonConvert.PopulateObject(JsonString, this);
        }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "recording")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RecordMode Recording { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "recorder")]
        public Guid Recorder { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "loggerAlias")]
        public string LoggerAlias { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "logTopic")]
        public string LogTopic { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "dataFormat")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RawDataFormat DataFormat { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "dataTopic")]
        public string DataTopic { get; set; }

        /// <summary>
        /// Payload of converted data
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            // Only the encrypt argument picks the format; when set, the JSON text is encrypted
            // first and that string is then UTF-8 encoded.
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
            // Recording and DataFormat are left unchanged.
            Recorder = Guid.Empty;
            LoggerAlias = null;
            LogTopic = null;
            DataTopic = null;
        }
    }
}
