/*
 * Pairs a configured storage-provider input with its engine source and the topic for results, and
 * builds the command that requests historical data for it. CreateHistoricalDataCmd reads
 * DataConfig and SourceConfig, so both must be non-null by then.
 */
using System;
using TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources;
using TwinCAT.Measurement.Engine;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember
{
    internal class StorageProviderInputSource
    {
        public TcIoTAlySPRuleStorageProviderInputSource SourceConfig { get; } = null;
        public TcIoTAlySPHistoricalInputProperties DataConfig { get; } = null;
        public IExternalSource InputSource { get; set; } = null;
        public Guid StorageGuid { get; set; } = Guid.Empty;
        public long LastStartTimeStamp { get; set; }
        public long LastEndTimeStamp { get; set; }

        public string ResultTopic { get; } = null;

        public StorageProviderInputSource(
            TcIoTAlySPRuleStorageProviderInputSource config,
            TcIoTAlySPHistoricalInputProperties dataConfig,
            IExternalSource inputSource,
            string resultTopic)
        {
            SourceConfig = config;
            DataConfig = dataConfig;
            InputSource = inputSource;
            ResultTopic = resultTopic;
        }

        /// <summary>
        /// The window ends now. It starts at the fixed start date when all data is selected;
        /// otherwise it starts at now minus the configured interval, whose nanosecond value is
        /// divided by RuleEngineConstants.MilliSecondsToDcBaseFactor before AddMilliseconds.
        /// </summary>
        public TcIoTAlySPGetHistorical_Cmd CreateHistoricalDataCmd()
        {
            DateTime startTime = new DateTime(2000, 1, 1);
            DateTime endTime = DateTime.Now;


            if (!DataConfig.AllDataChecked)
            {
                // The interval passes through its string form into a long, so text that is not a
                // whole number in long's range makes long.Parse throw out of this method.
                long intervalNs = long.Parse(Converter.GetIntervalTimeNs(DataConfig.SelectedDataNumber, DataConfig.SelectedTimeUnit).ToString());
                startTime = endTime.AddMilliseconds(-(intervalNs / Helper.RuleEngineConstants.MilliSecondsToDcBaseFactor));
            }

            // Both bounds are sent as Windows file times in UTC (100-nanosecond ticks), and
            // SystemID is sent as text.
            return new TcIoTAlySPGetHistorical_Cmd
            {
                StartTimestamp = startTime.ToFileTimeUtc(),
                EndTimestamp = endTime.ToFileTimeUtc(),
                SystemID = SourceConfig.SystemID.ToString(),
                Topic = SourceConfig.StreamTopic,
                ResultTopic = ResultTopic
            };
        }
    }
}
