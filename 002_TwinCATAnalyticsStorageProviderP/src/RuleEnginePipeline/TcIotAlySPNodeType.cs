/*
 * Pipeline node kinds with explicit values 0 to 12, where Unknown is 0 and so the default. The
 * type has no StringEnumConverter.
 */
namespace TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline
{
    public enum TcIotAlySPNodeType
    {
        Unknown = 0,

        MQTTSource = 1,

        Rule = 2,

        Recording = 3,

        Input = 4,

        Output = 5,

        MinMaxAvg = 6,

        MathOperation = 7,

        EdgeCounter = 8,

        StandardDeviation = 9,

        Downsampling = 10,

        Eventbased = 11,

        Timebased = 12
    }
}
