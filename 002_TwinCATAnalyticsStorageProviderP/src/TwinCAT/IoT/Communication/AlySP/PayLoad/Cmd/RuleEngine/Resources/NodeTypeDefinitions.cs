/*
 * Two enums that JSON carries by name. The first lists node definitions: time-, event- and
 * storage-based conditions, the actions (drop, store, downsampling, edge counting, math,
 * min/max/average, standard deviation) and input and output nodes. The second lists the two
 * trigger kinds.
 */
using Newtonsoft.Json;

namespace TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum TcIoTAlySPNodeTypeDefinition
    {
        ConditionTimebased,
        ConditionEventbased,
        ConditionStoragebased,
        ActionDrop,
        ActionStore,
        ActionDownsampling,
        ActionEdgeCounter,
        ActionMathOperation,
        ActionMinMaxAvg,
        ActionStdDeviation,
        InputNode,
        OutputNode
    }

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum TriggerTypeDefinition
    {
        TimeBased,
        Eventbased
    }
}
