
namespace TwinCAT.Measurement.Engine
{
    /// <summary>
    /// Sink that fires actions; each Create method attaches one action of the given kind.
    /// </summary>
    public interface ITrigger : ISink
    {
        /// <summary>Place of the trigger in the execution order of its stage (written to the runtime).</summary>
        uint SortPriority { get; set; }

        ILogger_MQTT CreateMqttLogger(LoggerConfig_MQTT mqttLoggerConfig);
        ILogger_AnalyticsFile CreateLogger(LoggerConfig_AnalyticsFile config);
        ISetModuleParameter CreateSetModuleParameter(SetModuleParameterConfig config);

        /// <summary>
        /// Action that changes a module's state when the trigger fires.
        /// </summary>
        ISetModuleState CreateSetModuleState(SetModuleStateConfig config);
    }
}
