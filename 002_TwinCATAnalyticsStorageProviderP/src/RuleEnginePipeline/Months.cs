/*
 * Months count from zero, so January is 0 and December is 11, not 1 to 12. JSON carries the names.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum Months
    {
        January = 0,

        February = 1,

        March = 2,

        April = 3,

        May = 4,

        June = 5,

        July = 6,

        August = 7,

        September = 8,

        October = 9,

        November = 10,

        December = 11
    }
}
