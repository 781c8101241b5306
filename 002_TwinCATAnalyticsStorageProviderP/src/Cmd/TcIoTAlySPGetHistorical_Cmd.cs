/*
 * Request payload for historical data. It selects a recording, sub-broker, topic, layout and
 * system, and limits the reply by sample count, sample time and a start/end timestamp window. It
 * also names the result topic and the symbols to read. The byte constructor runs the default
 * constructor first, then calls Init, then repairs MaxSampleCount. OnDispose resets the scalars to
 * zero or null and disposes each HistoricalSymbol before dropping the list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using TwinCAT.Analytics.StorageProvider.Info;

namespace TwinCAT.Analytics.StorageProvider.Payload.Cmd
{
    public class TcIoTAlySPGetHistorical_Cmd: JsonPayload
    {
        public TcIoTAlySPGetHistorical_Cmd() : this(false)
        {
        }

        public TcIoTAlySPGetHistorical_Cmd(bool encrypted = false) : base(encrypted)
        {
            RecordingID = 0;
            SubBroker = Guid.Empty;
            Topic = String.Empty;
            Layout = Guid.Empty;
            SystemID = String.Empty;
            Mode = SymbolMode.All;
            OutputFormat = RawDataFormat.Bin;
            // 5000 is also the fallback the byte constructor applies after Init, so the two values
            // must stay in step.
            MaxSampleCount = 5000;
            RecordID = 0;
            StartTimestamp = 0;
            EndTimestamp = 0;
            ResultTopic = String.Empty;
            // UserSampleTime starts at -1 here, while OnDispose sets it to 0.
            UserSampleTime = -1;
            Symbols = new List<HistoricalSymbol>();
        }

        public TcIoTAlySPGetHistorical_Cmd(byte[] data, bool encrypted = false) : this(encrypted)
        {
            Init(data);
            // MaxSampleCount is a uint, so this test only matches 0. For example, a payload
            // carrying "maxSampleCount": 0 ends with 5000, while any value from 1 upward is kept.
            if (this.MaxSampleCount <= 0)
            {
                this.MaxSampleCount = 5000;
            }
        }


        /// <summary>
        /// ReadOnly(true) from System.ComponentModel only affects property editors such as a
        /// property grid; JSON reading and writing still set the value.
        /// </summary>
        [ReadOnly(true)]
        [JsonProperty(PropertyName = "recordingID")]
        public Int64 RecordingID
        {
            get; set;
        }

        [ReadOnly(true)]
        [JsonProperty(PropertyName = "subBroker")]
        public Guid SubBroker
        {
            get; set;
        }

        [JsonProperty(PropertyName = "topic")]
        public String Topic
        {
            get; set;
        }

        [JsonProperty(PropertyName = "layout")]
        public Guid Layout
        {
            get; set;
        }

        [JsonProperty(PropertyName = "systemID")]
        public String SystemID
        {
            get; set;
        }

        /// <summary>
        /// StringEnumConverter writes Mode, like OutputFormat below, as an enum name instead of a
        /// number.
        /// </summary>
        [JsonProperty(PropertyName = "mode")]
        [JsonConverter(typeof(StringEnumConverter))]
        public SymbolMode Mode
        {
            get; set;
        }

        [JsonProperty(PropertyName = "outputFormat")]
        [JsonConverter(typeof(StringEnumConverter))]
        public RawDataFormat OutputFormat
        {
            get; set;
        }

        [JsonProperty(PropertyName = "maxSampleCount")]
        public uint MaxSampleCount
        {
            get; set;
        }

        [JsonProperty(PropertyName = "userSampleTime")]
        public Int64 UserSampleTime { get; set; }

        [JsonProperty(PropertyName = "recordID")]
        public Int64 RecordID
        {
            get; set;
        }

        [JsonProperty(PropertyName = "startTimestamp")]
        public Int64 StartTimestamp
        {
            get; set;
        }

        [JsonProperty(PropertyName = "endTimestamp")]
        public Int64 EndTimestamp
        {
            get; set;
        }

        [JsonProperty(PropertyName = "resultTopic")]
        public String ResultTopic
        {
            get; set;
        }


        /// <summary>
        /// A null Symbols list is omitted on write, and a JSON null is skipped on read, so the
        /// empty list from the constructor stays in place.
        /// </summary>
        [JsonProperty(PropertyName = "symbols", NullValueHandling = NullValueHandling.Ignore)]
        public List<HistoricalSymbol> Symbols
        {
            get; set;
        }



        protected override void OnDispose()
        {
            RecordingID = 0;
            SubBroker = Guid.Empty;
            Topic = null;
            Layout = Guid.Empty;
            SystemID = null;
            MaxSampleCount = 0;
            UserSampleTime = 0;
            RecordID = 0;
            StartTimestamp = 0;
            EndTimestamp = 0;
            ResultTopic = null;
            if(Symbols != null)
            {
                // Each symbol is disposed before the list is cleared and dropped, so the Dispose
                // of every HistoricalSymbol runs.
                foreach(var item in Symbols)
                {
                    item.Dispose();
                }
                Symbols.Clear();
                Symbols = null;
            }
        }
    }
}
