using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;

namespace TwinCAT.IoT.Communication.PayLoad
{
    /// <summary>
    /// Information about a historical data symbol entry.
    /// </summary>
    public class HistoricalSymbol : IDisposable
    {
        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name;

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "baseType")]
        public string BaseType;

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "bitOffset")]
        public uint BitOffset;

        /// <summary>
        /// JSON, ByteOffset == BitOffset / 8
        /// </summary>
        [JsonIgnore]
        public uint ByteOffset;

        /// <summary>
        /// JSON
        /// </summary>
        [JsonProperty(PropertyName = "bitSize")]
        public uint BitSize;

        /// <summary>
        /// Ctor
        /// </summary>
        public HistoricalSymbol()
        {
            // ByteOffset is not set here and keeps its default of 0.
            Name = string.Empty;
            BaseType = string.Empty;
            BitOffset = 0;
            BitSize = 0;
        }

        /// <summary>
        /// Ctor
        /// </summary>
        public HistoricalSymbol(string name, string type, uint bitoffset, uint bitsize)
        {
            Name = name;
            BaseType = type;
            BitOffset = bitoffset;
            // Integer division truncates, e.g. BitOffset 17 gives ByteOffset 2. ByteOffset has
            // JsonIgnore and the parameterless constructor does not set it, so a deserialized
            // symbol has ByteOffset 0.
            ByteOffset = BitOffset / 8;
            BitSize = bitsize;
        }

        /// <summary>
        /// Create string from content for e.g. debug logging
        /// </summary>
        public override string ToString()
        {
            // BitOffset is shown as 8 hex digits, e.g. 17 prints as 0x00000011.
            return String.Format("{0} | BaseType:{1} | BitOffset:0x{2} | BitSize:{3}", 
                Name, BaseType, BitOffset.ToString("x8"), BitSize.ToString());
        }

        /// <summary>
        /// Check equals member, where sym could be null to check
        /// </summary>
        public bool Equal(HistoricalSymbol sym)
        {
            // ByteOffset is not compared, so a deserialized symbol with ByteOffset 0 still equals
            // a constructed one with the same BitOffset.
            return sym != null && Name == sym.Name && BaseType == sym.BaseType && BitOffset == sym.BitOffset && BitSize == sym.BitSize;
        }

        /// <summary>
        /// Dispose members
        /// </summary>
        public void Dispose()
        {
            // Fields are reset so a disposed symbol no longer equals a live one with the same
            // content.
            Name = null;
            BaseType = null;
            BitOffset = 0;
            ByteOffset = 0;
            BitSize = 0;
        }
    }

    /// <summary>
    /// Backward info command from a response historical/recordings data request
    /// </summary>
    public class TcIoTAlySPRecordData_Cmd : JsonPayload
    {
        private TcIoTAlySPRecordData_Cmd desc;

        /// <summary>
        /// Ctor
        /// </summary>
        public TcIoTAlySPRecordData_Cmd()
        {
            Alias = string.Empty;
            RecordName = string.Empty;
            Recorder = Guid.Empty;
            RecorderAlias = string.Empty;
            Recording = RecordMode.Start;
            Topic = string.Empty;
            DataFormat = RawDataFormat.Bin;
            Duration = 0;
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
        public TcIoTAlySPRecordData_Cmd(byte[] data, bool encrypted) : base(data, encrypted)
        {
            // The parameterless defaults are skipped here. Without a "symbols" key, Symbols stays
            // null until _Symbols is read.
            JsonConvert.PopulateObject(JsonString, this);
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
        public RingBufferMode RingBuffer { get; set; }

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
        public bool Equal(TcIoTAlySPRecordData_Cmd cmd, bool includeRecordInfos = false)
        {
            if (cmd != null)
            { 
                // Alias and RecordName are compared only when includeRecordInfos is set.
                // RingBuffer, RingBufferParameter, RecorderAlias and Recording are never compared.
                bool ret = Recorder == cmd.Recorder && Topic == cmd.Topic && DataFormat == cmd.DataFormat &&
                    Duration == cmd.Duration && Mode == cmd.Mode && SymbolLayout == cmd.SymbolLayout;
                //check optional member for StreamInfo request part.
                if (includeRecordInfos)
                {
                    ret &= RecordName == cmd.RecordName;
                    ret &= Alias == cmd.Alias;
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
