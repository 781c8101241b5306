using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// One symbol of a rule (an input or output of its nodes) in the pipeline configuration.
    /// </summary>
    public class TcIoTAlySPSymbolConfiguration
    {
        /// <summary>
        /// ID of the symbol within its rule
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public int SymbolID { get; set; }

        /// <summary>
        /// Rule the symbol belongs to
        /// </summary>
        [JsonProperty(PropertyName = "ruleId")]
        public int RuleId { get; set; }

        /// <summary>
        /// Full name of the variable
        /// </summary>
        [JsonProperty(PropertyName = "varName")]
        public string VarName { get; set; }

        /// <summary>
        /// Short name of the variable, as used in condition expressions
        /// </summary>
        [JsonProperty(PropertyName = "varShortName")]
        public string VarShortName { get; set; }

        /// <summary>
        /// Data type name of the variable (e.g. "LREAL")
        /// </summary>
        [JsonProperty(PropertyName = "varType")]
        public string VarType { get; set; }

        /// <summary>
        /// Node ID of the last condition the symbol passes (0: none)
        /// </summary>
        [JsonProperty(PropertyName = "lastConditionId")]
        public int LastConditionID { get; set; }
    }
}
