using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.Serialization;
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
            // JsonIgnore and is computed from BitOffset after deserialization.
            ByteOffset = BitOffset / 8;
            BitSize = bitsize;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            ByteOffset = BitOffset / 8;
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
            // ByteOffset is not compared, since it follows from BitOffset.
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
}
