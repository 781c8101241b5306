/*
 * Time units from milliseconds to years. Undefined is 0, so a default-initialized value means no
 * unit. JSON uses the names.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum TcIoTAlySPTimeIntervals
    {
        Undefined = 0,

        Milliseconds = 1,

        Seconds = 2,

        Minutes = 3,

        Hours = 4,

        Days = 5,

        Weeks = 6,

        Months = 7,

        Years = 8
    }
}
