/*
 * Week of the month, from First 0 to Fourth 3, with Last 4 for the final week.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum WeekNumbers
    {
        First = 0,

        Second = 1,

        Third = 2,

        Fourth = 3,

        Last = 4
    }
}
