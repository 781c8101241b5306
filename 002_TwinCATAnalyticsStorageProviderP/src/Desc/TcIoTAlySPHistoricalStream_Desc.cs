/*
 * Holds the description of a historical stream as a JSON payload: identity strings, layout and
 * storage GUIDs, timing and size figures, recorded time ranges and the symbols to include. The
 * constructor gives every list and string an empty value except RecordName, which stays null until
 * it is assigned or read from data. The byte-array overload then passes the data to the base Init.
 * CycleTimeNs is worked out on each read and is never serialized. OnDispose disposes each record
 * and symbol entry before dropping the collections.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper.Properties;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Payload.Desc
{
    public class TcIoTAlySPHistoricalStream_Desc : JsonPayload
    {
        public TcIoTAlySPHistoricalStream_Desc(bool encrypted = false) : base(encrypted)
        {
            Source = string.Empty;
            StreamTopic = string.Empty;
            StreamSystemID = string.Empty;
            StreamAlias = string.Empty;
            Layout = Guid.Empty;
            CycleTime = 0;
            DataSize = 0;
            IsEvtBsdStream = false;
            StreamType = string.Empty;
            Records = new List<RecordTimestamps>();
            Storage = Guid.Empty;
            HistStreamID = -1;
            Storage_HistStreamID = -1;
            SystemAlias = string.Empty;
            Address = string.Empty;
            SymbolMode = SymbolMode.All;
            Symbols = new List<HistoricalSymbol>();
            Metadata = new TcIoTAlySP_StreamDescMetadata();
        }

        /// <summary>
        /// The defaults from this(encrypted) are in place before Init(data) runs.
        /// </summary>
        public TcIoTAlySPHistoricalStream_Desc(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
        }

        [JsonProperty(PropertyName = "source")]
        public string Source { get; set; }

        [JsonProperty(PropertyName = "streamTopic")]
        public string StreamTopic { get; set; }

        [JsonProperty(PropertyName = "streamAlias")]
        public string StreamAlias { get; set; }

        [JsonProperty(PropertyName = "streamSystemID")]
        public string StreamSystemID { get; set; }

        [JsonProperty(PropertyName = "layout")]
        public Guid Layout { get; set; }
        /// <summary>
        /// CycleTimeNs multiplies this value by 100.
        /// </summary>
        [JsonProperty(PropertyName = "cycleTime")]
        public long CycleTime { get; set; }
        /// <summary>
        /// Marked JsonIgnore and computed on each read, so it never appears in the payload.
        /// Example: a CycleTime of 10000 gives 10000 * 100 = 1,000,000.
        /// </summary>
        [JsonIgnore]
        public ulong CycleTimeNs { get { return (ulong)CycleTime * 100; } }
        [JsonProperty(PropertyName = "dataSize")]
        public uint DataSize { get; set; }
        [JsonProperty(PropertyName = "isEvtBsdStream")]
        public bool IsEvtBsdStream { get; set; }
        [JsonProperty(PropertyName = "streamType")]
        public string StreamType { get; set; }
        [JsonProperty(PropertyName = "records")]
        public List<RecordTimestamps> Records { get; set; }
        [JsonProperty(PropertyName = "storage")]
        public Guid Storage { get; set; }
        [JsonProperty(PropertyName = "histStreamID")]
        public long HistStreamID { get; set; }
        /// <summary>
        /// The C# name and the JSON key use a different word order: Storage_HistStreamID maps to
        /// histStreamID_Storage.
        /// </summary>
        [JsonProperty(PropertyName = "histStreamID_Storage")]
        public long Storage_HistStreamID { get; set; }
        [JsonProperty(PropertyName = "systemAlias")]
        public string SystemAlias { get; set; }
        [JsonProperty(PropertyName = "recordName")]
        public string RecordName { get; set; }


        [JsonProperty(PropertyName = "address")]
        public string Address { get; set; }
        [JsonProperty(PropertyName = "symbolMode")]
        public SymbolMode SymbolMode { set; get; }
        [JsonProperty(PropertyName = "symbols")]
        public List<HistoricalSymbol> Symbols { get; set; }
        [JsonProperty(PropertyName = "metadata")]
        public TcIoTAlySP_StreamDescMetadata Metadata { get; set; }
        /// <summary>
        /// Clears the identifiers and sizes, disposes every RecordTimestamps and HistoricalSymbol
        /// entry, then clears and drops both lists. Storage_HistStreamID, StreamType,
        /// IsEvtBsdStream and SymbolMode keep their values, and HistStreamID becomes 0.
        /// </summary>
        protected override void OnDispose()
        {
            Source = null;
            StreamTopic = null;
            StreamAlias = null;
            StreamSystemID = null;
            Layout = Guid.Empty;
            CycleTime = 0;
            DataSize = 0;

            // Guarded because Records can already be null, for instance after an earlier call has
            // set it so.
            if (Records != null)
            {
                foreach (var item in Records)
                {
                    item.Dispose();
                }

                Records.Clear();
                Records = null;
            }

            Storage = Guid.Empty;
            HistStreamID = 0;
            SystemAlias = null;
            Address = null;

            if (Symbols != null)
            {
                foreach (var item in Symbols)
                {
                    item.Dispose();
                }

                Symbols.Clear();
                Symbols = null;

                Metadata = null;
                Metadata = null;
            }
        }
    }


}
