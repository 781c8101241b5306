using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    /// <summary>
    /// Written as names in JSON, so the member names are part of the message format.
    /// </summary>
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum TcIoTAlySPRuleTypes
    {
        /// <summary>
        /// The streamed data is used to evaluate the rule (streaming).
        /// </summary>
        StreamingDataRule = 0,

        /// <summary>
        /// The rule is only evaluated on load (metadata only) (triggered by user or other actions).
        /// </summary>
        BatchDataRule = 1
    }
}
