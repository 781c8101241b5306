/*
 * Volume units in ascending size, KB 0 to TB 3, serialized by name.
 */
using Newtonsoft.Json;

namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum TcIoTAlySPVolumeTypes
    {
        KB = 0,

        MB = 1,

        GB = 2,

        TB = 3
    }
}
