using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Helper.Properties
{
    public class TcIoTAlySP_SymbolPropertyObject : TcIoTAlySP_PropertyObject
    {
        /// <summary>
        /// Starting from empty strings keeps both names non-null when unset. AddSymbolProperty
        /// still rejects an empty SymbolName.
        /// </summary>
        public TcIoTAlySP_SymbolPropertyObject()
        {
            SymbolName = string.Empty;
            DisplayName = string.Empty;
        }

        /// <summary>
        /// Name of a symbol.
        /// </summary>
        [JsonProperty(PropertyName = "symbolName")]
        public string SymbolName { get; set; }

        /// <summary>
        /// Human readable display name of a symbol.
        /// </summary>
        [JsonProperty(PropertyName = "displayName")]
        public string DisplayName { get; set; }

    }
}
