/*
 * A pipeline stage that creates and lists data pools, loggers and result handlers. It exposes a
 * sampling context with a change event and a selected data context, and it can be reset.
 */
using System.Collections.Generic;

namespace TwinCAT.Measurement.Engine
{
    public interface IStage : IEngineObjectContainer
    {
        /// <summary>Place of the stage in the execution order of its pipeline (written to the runtime).</summary>
        uint SortPriority { get; set; }

        IEnumerable<IDataPool> DataPools { get; }
        /// <summary>
        /// samplesPerFrame defaults to 1, so a pool gets one sample per frame unless the caller
        /// asks for more.
        /// </summary>
        IDataPool CreateDataPool(uint samplesPerFrame = 1);

        ILogger_MQTT CreateLogger(LoggerConfig_MQTT mqttLoggerConfig);

        /// <summary>
        /// CreateLogger is overloaded on its config type, so the argument's type picks the kind of
        /// logger that is returned.
        /// </summary>
        ILogger_ADS CreateLogger(LoggerConfig_ADS loggerConfig);
        ILogger_AnalyticsFile CreateLogger(LoggerConfig_AnalyticsFile config);

        IResultHandler CreateResultHandler(uint samplesPerBuffer = 1);


        SamplingContext SamplingContext { get; }

        event System.EventHandler<ValueEventArgs<SamplingContext>> SamplingContextChanged;

        IDataContext SelectedDataContext { get; set; }
        void Reset();
    }
}
