using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.IoT;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    /// <summary>
    /// Backward info command from a response historical/recordings data request
    /// </summary>
    public class TcIoTAlySPRecordData_Cmd : JsonPayload
    {
        private TcIoTAlySPRecordData_Cmd desc;

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPRecordData_Cmd() : this(false)
        {
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPRecordData_Cmd(bool encrypted) : base(encrypted)
        {
            Alias = string.Empty;
            RecordName = string.Empty;
            Recorder = Guid.Empty;
            RecorderAlias = string.Empty;
            Recording = RecordMode.Start;
            Topic = string.Empty;
            DataFormat = RawDataFormat.Bin;
            Duration = 0;
            DurationMode = TimeMode.Minutes;
            Mode = SymbolMode.All;
            SymbolLayout = Guid.Empty;
            Symbols = new List<HistoricalSymbol>();
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPRecordData_Cmd(byte[] data) : this(data, false) { }

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPRecordData_Cmd(byte[] data, bool encrypted) : this(encrypted)
        {
            // The defaults are set first; the JSON keys present overwrite them.
            Init(data);
        }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "alias")]
        public string Alias { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "recordName")]
        public string RecordName { get; set; }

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
        [JsonProperty(PropertyName = "ringBuffer")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CleanupMode RingBuffer { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "ringBufferPara", NullValueHandling = NullValueHandling.Ignore)]
        public int RingBufferParameter { get; set; }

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
        [JsonProperty(PropertyName = "recorderAlias")]
        public string RecorderAlias { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "topic")]
        public string Topic { get; set; }

        /// <summary>
        /// JSON
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "dataFormat")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RawDataFormat DataFormat { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "duration", NullValueHandling = NullValueHandling.Ignore)]
        public int Duration { get; set; }

        /// <summary>
        /// JSON, optional: unit of Duration
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "durationMode", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public TimeMode DurationMode { get; set; }

        /// <summary>
        /// Duration in milliseconds (0: no limit)
        /// </summary>
        [JsonIgnore]
        public long DurationInMs
        {
            get
            {
                return DurationMode switch
                {
                    TimeMode.Milliseconds => Duration,
                    TimeMode.Seconds => Duration * 1000L,
                    TimeMode.Minutes => Duration * 60000L,
                    TimeMode.Hours => Duration * 3600000L,
                    _ => Duration * 86400000L,
                };
            }
        }

        /// <summary>
        /// JSON, optional: key of the record data (recording) the command belongs to
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "recordDataKey")]
        public Guid RecordDataKey { get; set; }

        /// <summary>
        /// JSON, optional: storage to record to (empty: the default storage)
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "storage")]
        public Guid Storage { get; set; }

        /// <summary>
        /// JSON, optional: rule engine pipeline of the recording
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "pipeline")]
        public Guid Pipeline { get; set; }

        /// <summary>
        /// JSON, optional: broker the stream is received from (empty: the master broker)
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "subBroker")]
        public Guid SubBroker { get; set; }

        /// <summary>
        /// JSON, optional: system ID that replaces the one of the recorded stream
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "sourceSystemID")]
        public Guid SourceSystemID { get; set; }

        /// <summary>
        /// JSON, optional: alias of SourceSystemID
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "sourceSystemIDAlias", NullValueHandling = NullValueHandling.Ignore)]
        public string SourceSystemIDAlias { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "mode", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public SymbolMode Mode { get; set; }

        /// <summary>
        /// JSON, optional
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "symbolLayout")]
        public Guid SymbolLayout { get; set; }

        /// <summary>
        /// JSON, optional, array can not be displayed in JsonPropertyGrid of IoT Viewer, use _Symbols instead to display.
        /// </summary>
        [Browsable(false)]
        [JsonProperty(PropertyName = "symbols", NullValueHandling = NullValueHandling.Ignore)]
        public List<HistoricalSymbol> Symbols { get; set; }

        /// <summary>
        /// Internal member to convert list to array and display content in JsonPropertyGrid of IoT Viewer
        /// </summary>
        [ReadOnly(true)]
        [DisplayName("Symbols")]
        [JsonIgnore]
        public HistoricalSymbol[] _Symbols 
        {
            get
            {
                // Reading this getter turns a null Symbols into an empty list. After that,
                // serializing writes "symbols": [] instead of leaving the key out.
                if (Symbols == null)
                    Symbols = new List<HistoricalSymbol>();

                // The array is a copy, so changing its elements' order or length does not affect
                // Symbols. The elements are the same objects, though.
                return Symbols.ToArray();
            } 
        }

        /// <summary>
        /// Payload of converted data
        /// </summary>
        public byte[] ToRawData(bool encrypt)
        {
            if (encrypt)
                return Encoding.UTF8.GetBytes(Encryption.EncryptString(JsonConvert.SerializeObject(this, Formatting.Indented)));
            else
                return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        /// <summary>
        /// Check for equal data members and symbols
        /// </summary>
        public bool Equal(TcIoTAlySPRecordData_Cmd cmd, bool includeRecordInfos = false, bool includeRecordSettings = false)
        {
            if (cmd != null)
            { 
                // Alias and RecordName are compared only when includeRecordInfos is set.
                // RecorderAlias and Recording are never compared.
                bool ret = Recorder == cmd.Recorder && Topic == cmd.Topic && DataFormat == cmd.DataFormat &&
                    Duration == cmd.Duration && Mode == cmd.Mode && SymbolLayout == cmd.SymbolLayout;
                //check optional member for StreamInfo request part.
                if (includeRecordInfos)
                {
                    ret &= RecordName == cmd.RecordName;
                    ret &= Alias == cmd.Alias;
                }
                // The recording settings (ring buffer, storage, pipeline, broker, duration unit)
                // are compared only when includeRecordSettings is set.
                if (includeRecordSettings)
                {
                    ret &= RingBuffer == cmd.RingBuffer && RingBufferParameter == cmd.RingBufferParameter;
                    ret &= Storage == cmd.Storage && Pipeline == cmd.Pipeline && SubBroker == cmd.SubBroker && DurationMode == cmd.DurationMode;
                }

                // If either list is null, symbols are not compared at all. Only this side's
                // symbols are checked, so extra symbols in cmd do not make the result false.
                if (Symbols != null && cmd.Symbols != null)
                    foreach (HistoricalSymbol sym in Symbols)
                        ret &= sym.Equal(cmd.Symbols.Find(s => s.Name == sym.Name));

                return ret;
            }
            else
                return false;
        }

        /// <summary>A copy of the command (its JSON read back into a new command).</summary>
        public TcIoTAlySPRecordData_Cmd Copy() => new TcIoTAlySPRecordData_Cmd(RawData);

        /// <summary>
        /// Whether cmd names the same recording: recorder, topic, symbol layout, alias, record name
        /// and storage (the values a stop request finds a recording by).
        /// </summary>
        public bool MatchesRecordingIdentity(TcIoTAlySPRecordData_Cmd cmd)
        {
            return cmd != null && Recorder == cmd.Recorder && Topic == cmd.Topic && SymbolLayout == cmd.SymbolLayout
                && Alias == cmd.Alias && RecordName == cmd.RecordName && Storage == cmd.Storage;
        }

        /// <summary>
        /// Clear values and dispose list content
        /// </summary>
        protected override void OnDispose()
        {
            Alias = null;
            RecordName = null;
            Recorder = Guid.Empty;
            RecorderAlias = null;
            Topic = null;
            Duration = 0;
            if (Symbols != null)
            {
                // Each symbol is disposed before the list is cleared and dropped.
                foreach (HistoricalSymbol s in Symbols)
                    s.Dispose();
                Symbols.Clear();
                Symbols = null;
            }
        }
    }
}
