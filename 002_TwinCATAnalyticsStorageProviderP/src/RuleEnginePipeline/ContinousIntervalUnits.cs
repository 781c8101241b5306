/*
 * Interval units; the StringEnumConverter on the type makes JSON carry their names rather than
 * numbers.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ContinousIntervalUnits
    {
        Daily = 0,

        Weekly = 1,

        Monthly = 2,

        Yearly = 3,

        Custom = 4
    }
}
