/*
 * What an event-based condition compares against: a constant, a variable or the previous value.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum TcIoTAlySPConditionEventbasedCompareType
    {
        ConstantValue = 0,

        Variable = 1,

        PreviousValue = 2
    }
}
