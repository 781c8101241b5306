/*
 * Each day is one bit, from MON 1 to SUN 64; for example, MON and WED combine to 5.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum WeekDays
    {
        MON = 1,
        TUE = 2,
        WED = 4,
        THU = 8,
        FRI = 16,
        SAT = 32,
        SUN = 64
    }
}
