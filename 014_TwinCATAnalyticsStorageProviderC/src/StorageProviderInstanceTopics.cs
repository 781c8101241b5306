namespace TwinCAT.Analytics.StorageProvider.Communication
{
    /// <summary>
    /// Constants about the topics which are used by the StorageProvider to announce its informations and receive commands
    /// </summary>
    public static class StorageProviderInstanceTopics
    {
        /// <summary>
        /// Topic name to push informations about the StorageProvider instance.
        /// </summary>
        public const string Desc = "Desc";

        /// <summary>
        /// Topic name to push commands to the StorageProvider instance.
        /// </summary>
        public const string Cmd = "Cmd";

        /// <summary>
        /// Topic name to push ADS indexoffset 0xF010 (messages) (including descriptions when available) to. If an instance is connected (Sollavel_StorageProviderLib::E_Flags.AutoConnectStreams set) to the StorageProvider instance (intended to exchange data).
        /// </summary>
        public const string Messages = "Messages";

        /// <summary>
        /// Topic name to push ADS indexoffset 0xF100 (slaves) (including descriptions when available) to. If an instance is connected (Sollavel_StorageProviderLib::E_Flags.AutoConnectStreams set) to the StorageProvider instance (intended to exchange data).
        /// </summary>
        public const string Slaves = "Slaves";

        /// <summary>
        /// Topic name to push about registered object types. If an instance is connected (Sollavel_StorageProviderLib::E_Flags.AutoConnectStreams set) to the StorageProvider instance (intended to exchange data).
        /// </summary>
        public const string Brokers = "Brokers";

        /// <summary>
        /// Topic name to publish rule engine items.
        /// </summary>
        public const string RuleEngine = "RuleEngine";

        /// <summary>
        /// Topic name to publish rule engine pipelines.
        /// </summary>
        public const string RuleEnginePipelines = "RuleEnginePipelines";

        /// <summary>
        /// Topic name to publish historical data (binary).
        /// </summary>
        public const string Historical = "Historical";

        /// <summary>
        /// Topic name to publish cleanup items.
        /// </summary>
        public const string Cleanup = "Cleanup";

        /// <summary>
        /// Topic name to publish system guid history items.
        /// </summary>
        public const string SystemGuidHistory = "SystemGuidHistory";

        /// <summary>
        /// Topic name to publish get target info result.
        /// </summary>
        public const string GetTargetInfoResult = "GetTargetInfo/Result";

        /// <summary>
        /// Topic name to identify a StorageProvider instance.
        /// </summary>
        public const string StorageProviderName = "TcAnalyticsStorageProvider";

        /// <summary>
        /// Service topic.
        /// </summary>
        public const string Services = "/Services";

        /// <summary>
        /// RecordData topic.
        /// </summary>
        public const string RecordData = "/Services/RecordData";

        /// <summary>
        /// RecordData recording template topic.
        /// </summary>
        public const string RecordingTemplate = "/Services/RecordData/Templates";

        /// <summary>
        /// RecordData autostart recoding topic.
        /// </summary>
        public const string AutoStartRecordings = "/Services/RecordData/AutoStartRecordings";

        /// <summary>
        /// Topic to write RecordDataCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string RecordDataCmd = "/Services/RecordData/Cmd";

        /// <summary>
        /// Topic to write GetHistoricalDataCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string GetHistoricalDataCmd = "/Services/GetHistoricalData/Cmd";

        /// <summary>
        /// Topic to write GetProcessedDataCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string GetProcessedDataCmd = "/Services/GetProcessedData/Cmd";

        /// <summary>
        /// Topic to write GetTargetInfoCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string GetTargetInfoCmd = "/Services/GetTargetInfo/Cmd";

        /// <summary>
        /// Topic to write SetHistoricalPropertiesCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string SetHistoricalPropertiesCmd = "/Services/SetHistoricalProperties/Cmd";

        /// <summary>
        /// Topic to write GetSystemGuidHistoryCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string GetSystemGuidHistoryCmd = "/Services/GetSystemGuidHistory/Cmd";

        /// <summary>
        /// Topic to write DeleteSystemGuidHistoryCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string DeleteSystemGuidHistoryCmd = "/Services/DeleteSystemGuidHistory/Cmd";

        /// <summary>
        /// Topic to write SetGetHistoricalDataStateCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string SetGetHistoricalDataStateCmd = "/Services/SetGetHistoricalDataState/Cmd";

        /// <summary>
        /// Topic to write ReadHistoricalStreams (to access diagnostic data) requests to.
        /// </summary>
        public const string ReadHistoricalStreamsCmd = "/Services/ReadHistoricalStreams/Cmd";

        /// <summary>
        /// Topic to write ReloadHistoricalStreams (to access diagnostic data) requests to.
        /// </summary>
        public const string ReloadHistoricalStreamsCmd = "/Services/ReloadHistoricalStreams/Cmd";
            
        /// <summary>
        /// Topic to write ConfigurationCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string ConfigurationCmd = "/Services/Configuration/Cmd";

        /// <summary>
        /// Topic to write ResetCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string ResetCmd = "/Services/Reset/Cmd";

        /// <summary>
        /// Topic to write CancelCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string CancelCmd = "/Services/Cancel/Cmd";

        /// <summary>
        /// Topic to write MessagesCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string MessagesCmd = "/Services/Messages/Cmd";

        /// <summary>
        /// Topic to write InfoCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string InfoCmd = "/Services/Info/Cmd";

        /// <summary>
        /// Topic to write DeleteCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string DeleteCmd = "/Services/Delete/Cmd";

        /// <summary>
        /// Topic to write LoggerCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string LoggerCmd = "/Services/Logger/Cmd";

        /// <summary>
        /// Topic to write ReadStreamRecordsCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string ReadStreamRecordsCmd = "/Services/ReadStreamRecords/Cmd";

        /// <summary>
        /// Topic to write StorageControlCmd (to access diagnostic data) requests to.
        /// </summary>
        public const string StorageControlCmd = "/Services/StorageControl/Cmd";

        /// <summary>
        /// Topic to write BrokerInfoCmd (to retrieve infos to the storage provider about a broker instance) requests to.
        /// </summary>
        public const string BrokerInfoCmd = "/Services/BrokerInfo/Cmd";

        /// <summary>
        /// Topic to write ReconnectInternalCommCmd requests to.
        /// </summary>
        public const string ReconnectInternalCommCmd = "/Services/ReconnectInternalComm/Cmd";

        /// <summary>
        /// Topic to write CleanupControlCmd requests to.
        /// </summary>
        public const string CleanupControlCmd = "/Services/CleanupControl/Cmd";
            
        /// <summary>
        /// Topic to write RecordingTemplateCmd requests to.
        /// </summary>
        public const string RecordingTemplateCmd = "/Services/RecordData/Templates/Cmd";

        /// <summary>
        /// Topic to write AutoStartRecordingsCmd requests to.
        /// </summary>
        public const string AutoStartRecordingsCmd = "/Services/RecordData/AutoStartRecordings/Cmd";

        /// <summary>
        /// Topic to write RuleEnginePipelineCmd requests to.
        /// </summary>
        public const string RuleEnginePipelinesCmd = "/RuleEnginePipelines/+/Cmd";

        /// <summary>
        /// Topic to receive information about RecordData instances.
        /// </summary>
        public const string RecordDataDesc = "/Services/RecordData/Desc";

        /// <summary>
        /// Topic to receive information about RecordData recording template instances.
        /// </summary>
        public const string RecordingTemplateDesc = "/Services/RecordData/Templates/Desc";

        /// <summary>
        /// Topic to receive information about RecordData auto start recording instances.
        /// </summary>
        public const string AutoStartRecordingsDesc = "/Services/RecordData/AutoStartRecordings/Desc";

        /// <summary>
        /// Topic to receive information about active historical stream instances.
        /// </summary>
        public const string ActiveHistoricalStreamsDesc = "/Services/ActiveHistoricalStreams/Desc";

        /// <summary>
        /// Topic to receive information about active statistic instances.
        /// </summary>
        public const string StatisticDesc = "/Services/Statistic/Desc";
    }
}
