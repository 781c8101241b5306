/*
 * Describes a symbol by name, base type, bit offset and bit size, read from and written to JSON.
 * ByteOffset is derived from the bit offset and is not stored.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Info
{
    public class HistoricalSymbol : System.IDisposable
    {
        #region constructor

        /// <summary>
        /// ByteOffset is not set here and keeps its default of 0, which matches BitOffset 0.
        /// </summary>
        public HistoricalSymbol()
        {
            Name = string.Empty;
            BaseType = string.Empty;
            BitOffset = 0;
            BitSize = 0;
        }

        public HistoricalSymbol(string name, string type, uint bitoffset, uint bitsize)
        {
            Name = name;
            BaseType = type;
            BitOffset = bitoffset;
            // The byte holding the first bit; integer division drops the bit within the byte. For
            // example, BitOffset 19 gives ByteOffset 2. ByteOffset is JsonIgnore and is computed
            // from BitOffset after deserialization.
            ByteOffset = BitOffset / 8;
            BitSize = bitsize;
        }

        [System.Runtime.Serialization.OnDeserialized]
        private void OnDeserialized(System.Runtime.Serialization.StreamingContext context)
        {
            ByteOffset = BitOffset / 8;
        }
        #endregion constructor

        #region Properties

        [JsonProperty(PropertyName = "name")]
        public string Name;

        [JsonProperty(PropertyName = "baseType")]
        public string BaseType;

        [JsonProperty(PropertyName = "bitOffset")]
        public uint BitOffset;

        [JsonIgnore]
        public uint ByteOffset;

        [JsonProperty(PropertyName = "bitSize")]
        public uint BitSize;

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Shows BitOffset as eight hex digits, so BitOffset 19 prints as 0x00000013.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} | BaseType:{1} | BitOffset:0x{2} | BitSize:{3}", Name, BaseType, BitOffset.ToString("x8"), BitSize.ToString());
        }

        /// <summary>
        /// Compares the values of the four JSON fields and skips ByteOffset, since it follows from
        /// BitOffset. A null argument gives false. Equals is not overridden, so collections still
        /// compare by reference.
        /// </summary>
        public bool Equal(HistoricalSymbol sym)
        {
            return sym != null && Name == sym.Name && BaseType == sym.BaseType && BitOffset == sym.BitOffset && BitSize == sym.BitSize;
        }

        #endregion Public Methods

        /// <summary>
        /// Sets the strings to null rather than to the empty strings the default constructor uses.
        /// ToString still formats them as empty text.
        /// </summary>
        public void Dispose()
        {
            Name = null;
            BaseType = null;
            BitOffset = 0;
            ByteOffset = 0;
            BitSize = 0;
        }
    }
}
