/*
 * Carries a request to read records of one stream, picked by topic, system ID and layout GUID,
 * starting at RecordStartIndex and capped by MaxRecordCount, with the reply going to ResultTopic.
 * It is either built from defaults and sent through ToRawData, or made from received bytes that
 * the JsonPayload base turns into JsonString before the properties are filled from it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Text;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// Read stream records over recordstart index and max recordcount command
    /// </summary>
    public class TcIoTAlySPReadStreamRecords_Cmd : JsonPayload
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPReadStreamRecords_Cmd()
        {
            // Both numbers start at 0 and the strings empty, so unset fields serialize as 0 and ""
            // rather than null.
            StreamTopic = string.Empty;
            StreamSystemID = string.Empty;
            StreamLayout = Guid.Empty;
            RecordStartIndex = 0;
            MaxRecordCount = 0;
            ResultTopic = string.Empty;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPReadStreamRecords_Cmd(byte[] data) : this(data, false) { }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPReadStreamRecords_Cmd(byte[] data, bool encrypted) : base(data, encrypted)
        {
            // The parameterless constructor is skipped, so missing keys keep the type defaults
            // (null strings, 0, Guid.Empty), and a negative index or count in the JSON is kept as
            // it is.
            JsonConvert.PopulateObject(JsonString, this);
        }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "streamTopic")]
        public string StreamTopic { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "streamSystemID")]
        public string StreamSystemID { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "streamLayout")]
        public Guid StreamLayout { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [JsonProperty(PropertyName = "recordStartIndex")]
        public int RecordStartIndex { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "maxRecordCount")]
        public int MaxRecordCount { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get; set; }

        /// <summary>
        /// Payload of converted data
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            // Every JsonProperty member is written as indented JSON; with encrypt set the text
            // goes through Encryption.EncryptString before UTF-8 encoding.
            if (encrypt)
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            else
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Clearing values
        /// </summary>
        protected override void OnDispose()
        {
            StreamTopic = null;
            StreamSystemID = null;
            StreamLayout = Guid.Empty;
            RecordStartIndex = 0;
            MaxRecordCount = 0;
            ResultTopic = null;
        }
    }
}
