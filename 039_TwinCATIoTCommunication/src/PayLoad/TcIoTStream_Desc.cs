/*
 * Describes a data stream as a JSON payload whose fields map to the lowercase names in the
 * attributes. Construction from bytes populates the properties from JsonString with Newtonsoft's
 * PopulateObject and throws ArgumentException when there is no text; the parameterless constructor
 * sets empty defaults. The cycle times are stored as ulong for the JSON side and exposed through
 * ITcIoTStream_Desc as uint with an overflow check. OnDispose resets the scalar fields and empties
 * and drops the collections.
 */
using Newtonsoft.Json;

using System;
using System.Collections.Generic;

using TwinCAT.IoT.Definition;

namespace TwinCAT.IoT.Communication.PayLoad
{
    public class TcIoTStream_Desc : JsonPayload, ITcIoTStream_Desc2
    {
        public TcIoTStream_Desc() : base()
        {
            Source = string.Empty;
            Layout = System.Guid.Empty;
            CycleTime = 0;
            DataSize = 0;
            SystemID = System.Guid.Empty;
            IsEvtBsdStream = false;
            IsMetaStream = false;
            UtcTimeOffs = 0;
            StreamType = string.Empty;
            Tags = new List<string>();
        }

        /// <summary>
        /// Starts from type defaults, not the values set by the parameterless constructor, so for
        /// example Tags is null when the JSON has no "tags" array.
        /// </summary>
        public TcIoTStream_Desc(byte[] data):base(data)
        {
            if(!string.IsNullOrEmpty(JsonString))
            {
                JsonConvert.PopulateObject(JsonString, this);
                return;
            }

            throw new ArgumentException("Data is not a valid JSON string (TcIoTStream_Desc).", nameof(data));
        }

        [JsonProperty(PropertyName = "source")]
        public string Source { get; set; }

        [JsonProperty(PropertyName = "layout")]
        public System.Guid Layout { get; set; }

        /// <summary>
        /// JsonIgnore keeps this uint view out of serialization, so only the ulong CycleTime below
        /// maps to "cycleTime".
        /// </summary>
        [JsonIgnore]
        uint ITcIoTStream_Desc.CycleTime 
        {
            get
            {
                // Narrowing check: a stored 5000000000 exceeds uint.MaxValue (4294967295) and
                // throws OverflowException instead of wrapping to 705032704.
                if(CycleTime > uint.MaxValue)
                {
                	throw new OverflowException();
                }
                return (uint)CycleTime;
            }
            // Widening from uint to ulong cannot lose data, so the setter needs no check.
            set => CycleTime = value; 
        }

        [JsonIgnore]
        uint ITcIoTStream_Desc.CycleTimeNS
        {
            get
            {
                // Same range rule as the cycle time view above, applied to the nanosecond value.
                if (CycleTimeNS > uint.MaxValue)
                {
                    throw new OverflowException();
                }
                return (uint)CycleTimeNS;
            }
            set => CycleTimeNS = value;
        }

        [JsonProperty(PropertyName = "cycleTime")]
        public ulong CycleTime { get; set; }

        [JsonProperty(PropertyName = "cycleTimeNs")]
        public ulong CycleTimeNS { get; set; }

        [JsonProperty(PropertyName = "dataSize")]
        public uint DataSize { get; set; }

        [JsonProperty(PropertyName = "systemId")]
        public System.Guid SystemID { get; set; }

        [JsonProperty(PropertyName = "isEvtBsdStream")]
        public bool IsEvtBsdStream { get; set; }

        [Obsolete("Removed from the stream description spec. No longer written or evaluated.")]
        [JsonProperty(PropertyName = "isMetaStream")]
        public bool IsMetaStream { get; set; }

        [JsonProperty(PropertyName = "utcTimeOffs")]
        public double UtcTimeOffs { get; set; }

        [JsonProperty(PropertyName = "streamType")]
        public string StreamType { get; set; }

        [JsonProperty(PropertyName = "tags")]
        public List<string> Tags { get; set; }

        [JsonProperty(PropertyName = "metadata")]
        [JsonConverter(typeof(MetaDictionaryConverter))]
        public Dictionary<string, string> MetaData { get; set; }

        [JsonProperty(PropertyName = "loggerProps")]
        [JsonConverter(typeof(MetaDictionaryConverter))]
        public Dictionary<string, string> LoggerProps { get; set; }

        [JsonProperty(PropertyName = "streamProps")]
        [JsonConverter(typeof(MetaDictionaryConverter))]
        public Dictionary<string, string> StreamProps { get; set; }

        protected override void OnDispose()
        {
            Source = null;
            Layout = System.Guid.Empty;
            CycleTime = 0;
            DataSize = 0;
            SystemID = System.Guid.Empty;
            IsEvtBsdStream = false;
            IsMetaStream = false;
            UtcTimeOffs = 0;
            StreamType = null;
            // Collections are cleared before the references are dropped, so any holder of the same
            // list or dictionary also sees it empty.
            if(Tags != null)
            {
                Tags.Clear();
                Tags = null;
            }
            if(MetaData != null)
            {
                MetaData.Clear();
                MetaData = null;
            }
            if(LoggerProps != null)
            {
                LoggerProps.Clear();
                LoggerProps = null;
            }
            if(StreamProps != null)
            {
                StreamProps.Clear();
                StreamProps = null;
            }
        }
    }
}
