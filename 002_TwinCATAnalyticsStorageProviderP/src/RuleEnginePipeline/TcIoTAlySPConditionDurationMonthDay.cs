/*
 * How a day of the month is chosen: by date, by weekday or as the last day.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum TcIoTAlySPConditionDurationMonthDay
    {
        Date = 0,

        Weekday = 1,

        LastDay = 2
    }
}
