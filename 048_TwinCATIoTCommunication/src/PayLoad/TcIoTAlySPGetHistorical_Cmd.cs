using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.Text;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// Request command to get historical/recordings data from .tsf file on deviceside
    /// </summary>
    public class TcIoTAlySPGetHistorical_Cmd : JsonPayload
    {
        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPGetHistorical_Cmd()
        {
            Topic = string.Empty;
            Layout = Guid.Empty;
            SystemID = string.Empty;
            Mode = SymbolMode.All;
            OutputFormat = RawDataFormat.Bin;
            MaxSampleCount = 5000;
            RecordID = 0;
            StartTimestamp = 0;
            EndTimestamp = 0;
            ResultTopic = string.Empty;
            // -1 is the default for UserSampleTime here. A deserialized message without the key
            // gets 0 instead.
            UserSampleTime = -1;
            Symbols = new List<HistoricalSymbol>();
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPGetHistorical_Cmd(byte[] data) : this(data, false) { }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPGetHistorical_Cmd(byte[] data, bool encrypted) : base(data, encrypted)
        {
            // This constructor skips the defaults of the parameterless one. Keys missing from the
            // JSON stay at CLR defaults, e.g. UserSampleTime 0 instead of -1 and Symbols null
            // instead of an empty list.
            JsonConvert.PopulateObject(JsonString, this);
            //maxsc must be greater 0
            if (MaxSampleCount <= 0)
                MaxSampleCount = 5000;
        }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "topic")]
        public string Topic { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "layout")]
        public Guid Layout { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [JsonProperty(PropertyName = "systemID")]
        public string SystemID { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "mode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SymbolMode Mode { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "outputFormat")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RawDataFormat OutputFormat { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "maxSampleCount")]
        public uint MaxSampleCount { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [JsonProperty(PropertyName = "userSampleTime")]
        public long UserSampleTime { get; set; }

        /// <summary>
        /// JSON, optional: set "-1" to ignore
        /// </summary>
        [JsonProperty(PropertyName = "recordID")]
        public int RecordID { get; set; }

        /// <summary>
        /// JSON: set "0" to ignore
        /// </summary>
        [JsonProperty(PropertyName = "startTimestamp")]
        public long StartTimestamp { get; set; }

        /// <summary>
        /// JSON, optional: set "0" to ignore
        /// </summary>
        [JsonProperty(PropertyName = "endTimestamp")]
        public long EndTimestamp { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "resultTopic")]
        public string ResultTopic { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [JsonProperty(PropertyName = "symbols", NullValueHandling = NullValueHandling.Ignore)]
        public List<HistoricalSymbol> Symbols { get; set; }

        /// <summary>
        /// Payload of converted data
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            // Symbols is omitted from the output when null, because of NullValueHandling.Ignore.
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
            Topic = null;
            Layout = Guid.Empty;
            SystemID = null;
            MaxSampleCount = 0;
            UserSampleTime = 0;
            RecordID = 0;
            StartTimestamp = 0;
            EndTimestamp = 0;
            ResultTopic = null;
            if (Symbols != null)
            {
                // Each symbol is disposed before the list is dropped, which also clears its fields
                // for anyone still holding a reference to it.
                foreach (HistoricalSymbol s in Symbols)
                    s.Dispose();
                Symbols.Clear();
                Symbols = null;
            }
        }
    }
}
