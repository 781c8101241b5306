using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.IoT.Definition;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using System.Threading;

namespace TwinCAT.Analytics.StorageProvider.Communication.Client
{
    /// <summary>
    /// Interface for a client that can handle a self descripting analytics storage provider
    /// </summary>
    public interface ITcAlyStorageProviderInstanceClient : ITcIoTClientBase, IDisposable
    {
        /// <summary>
        /// IoT Client Factory
        /// </summary>
        ITcIoTClientInstanceFactory ClientFactory { get; }
        /// <summary>
        /// Guid of storage provider
        /// </summary>
        Guid ProviderGuid { get; set; }
        /// <summary>
        /// Client version
        /// </summary>
        Version Version { get; }
        /// <summary>
        /// Event for recv new description
        /// </summary>
        event EventHandler<StorageProviderInstanceDescEventArgs> InstanceDesc_Receive;
        /// <summary>
        /// Event for recv messages for other service (info, ...)
        /// </summary>
        event EventHandler<StorageProviderEventMessageEventArgs> EventMsg_Receive;
        /// <summary>
        /// Event for recv rule engine messages
        /// </summary>
        event EventHandler<StorageProviderEventMessageEventArgs> RuleEngineMsg_Receive;
        /// <summary>
        /// Event for recv new historical stream
        /// </summary>
        event EventHandler<HistoricalBinaryStreamEventArgs> HistoricalStream_Receive;
        /// <summary>
        /// Event for stream list change
        /// </summary>
        event EventHandler HistoricalStreamListChanged;
        /// <summary>
        /// Event for recordings list change
        /// </summary>
        event EventHandler RecordingsListChanged;
        /// <summary>
        /// Predicate for filter historical streams
        /// </summary>
        Predicate<TcIoTAlySPHistoricalStream_Desc> StreamFilter { get; set; }
        /// <summary>
        /// Event for new rule engine pipeline
        /// </summary>
        event EventHandler<ValueEventArgs<TcIoTAlySPRuleEnginePipeline_Desc>> RuleEnginePipeline_Receive;
        /// <summary>
        /// Event for changed rule engine pipeline
        /// </summary>
        event EventHandler<ValueEventArgs<TcIoTAlySPRuleEnginePipeline_Desc>> RuleEnginePipelineChanged;
        /// <summary>
        /// Event for completely new rule engine pipeline list
        /// </summary>
        event EventHandler RuleEnginePipelinesListChanged;
        /// <summary>
        /// Predicate for filter rule engine pipelines
        /// </summary>
        Predicate<TcIoTAlySPRuleEnginePipeline_Desc> PipelineFilter { get; set; }
        /// <summary>
        /// Event for recv rule engine pipeline config.
        /// </summary>
        event EventHandler<ValueEventArgs<KeyValuePair<string, TcIoTAlySPRuleEnginePipeline_Cmd>>> PipelineConfigurationReceived;
        /// <summary>
        /// Current rule engine pipeline list
        /// </summary>
        List<TcIoTAlySPRuleEnginePipeline_Desc> RuleEnginePipelines { get; }
        /// <summary>
        /// Event for broker deleted
        /// </summary>
        event EventHandler<ValueEventArgs<Guid>> BrokerDeleted;
        /// <summary>
        /// Event for broker added
        /// </summary>
        event EventHandler<ValueEventArgs<AlySPBroker_Desc>> BrokerAdded;
        /// <summary>
        /// Event for new auto start recording
        /// </summary>
        event EventHandler<ValueEventArgs<TcIoTAlySPAutoStartRecording_Desc>> AutoStartRecordingAdded;
        /// <summary>
        /// Event for deleteting auto start recording
        /// </summary>
        event EventHandler<ValueEventArgs<Guid>> AutoStartRecordingDeleted;
        /// <summary>
        /// Event for new cleanup description
        /// </summary>
        event EventHandler<ValueEventArgs<(Guid storageGuid, TcIoTAlySPCleanup_Desc desc)>> CleanupDescReceived;
        /// <summary>
        /// Event for removed cleanup service
        /// </summary>
        event EventHandler<ValueEventArgs<(Guid storageGuid, Guid cleanupKey)>> CleanupRemoved;
        /// <summary>
        /// Event for new/changed storage description
        /// </summary>
        event EventHandler<ValueEventArgs<(Guid storageGuid, AlySPStorageSlave_Desc desc)>> StorageDescReceived;
        /// <summary>
        /// Event for storage slave desc removed
        /// </summary>
        event EventHandler<ValueEventArgs<Guid>> StorageDescRemoved;
        /// <summary>
        /// Event for new active historical data description
        /// </summary>
        event EventHandler<ValueEventArgs<TcIoTAlySPActiveHistStreams_Desc>> ActiveHistStreams_Received;
        /// <summary>
        /// Event for recv recording template desc
        /// </summary>
        event EventHandler RecordingTemplatesListChanged;
        /// <summary>
        /// Event for recv recording template deleted
        /// </summary>
        event EventHandler<ValueEventArgs<Guid>> RecordingTemplateDeleted;
        /// <summary>
        /// Event for recv recording template added
        /// </summary>
        event EventHandler<ValueEventArgs<TcIoTAlySPRecordingTemplate_Desc>> RecordingTemplateAdded;
        /// <summary>
        /// Event for target info received
        /// </summary>
        event EventHandler<TcIoTAlySPGetTargetInfo_Desc> TargetInfoReceived;
        /// <summary>
        /// Event for System GUID history received
        /// </summary>
        event EventHandler<TcIoTAlySPSystemGuidHistory_Desc> SystemGuidHistoryReceived;
        /// <summary>
        /// Topic for transfer data for a storage provider
        /// </summary>
        string WorkTopic { get; }
        /// <summary>
        /// Provider information from the description
        /// </summary>
        TcIoTAlySP_Desc.AnalyticsStorageProviderInfo Info { get; }
        /// <summary>
        /// Last instance description from the wrapper
        /// </summary>
        TcIoTAlySPInstance_Desc InstanceDescription { get; }
        /// <summary>
        /// List with all existing historical streams
        /// </summary>
        List<IHistoricalBinaryStreamClient> HistoricalStreams { get; }
        /// <summary>
        /// Information about current running recordings
        /// </summary>
        TcIoTAlySPRecordData_Desc RecordingList { get; }
        /// <summary>
        /// List with all available recording templates
        /// </summary>
        List<TcIoTAlySPRecordingTemplate_Desc> RecordingTemplates { get; }

        /// <summary>
        /// Send a refresh notification for the instance desc function block
        /// </summary>
        /// <returns></returns>
        void RefreshInstanceDescNotification();
        /// <summary>
        /// Send a refresh notification for the instance desc function block
        /// </summary>
        /// <returns></returns>
        Task RefreshInstanceDescNotificationAsync();
        /// <summary>
        /// Request raw symbol info
        /// </summary>
        /// <param name="topic"></param>
        byte[] GetRawSymbolInfo(string topic);

        #region Functions communication
        /// <summary>
        /// Add notification for receiving event messages
        /// </summary>
        /// <returns></returns>
        int AddMessageNotification();
        /// <summary>
        /// Add notification for receiving event messages
        /// </summary>
        /// <returns></returns>
        Task<int> AddMessageNotificationAsync();
        /// <summary>
        /// Delete notification interface for receiving event messages
        /// </summary>
        void DeleteMessageNotification();
        /// <summary>
        /// Delete notification interface for receiving event messages
        /// </summary>
        Task DeleteMessageNotificationAsync();
        /// <summary>
        /// Add notification interface for receiving historical streams
        /// </summary>
        /// <returns></returns>
        int AddHistoricalStreamNotification();
        /// <summary>
        /// Add notification interface for receiving historical streams
        /// </summary>
        /// <returns></returns>
        Task<int> AddHistoricalStreamNotificationAsync();
        /// <summary>
        /// Delete notification interface for receiving historical streams
        /// </summary>
        void DeleteHistoricalStreamNotification();
        /// <summary>
        /// Delete notification interface for receiving historical streams
        /// </summary>
        Task DeleteHistoricalStreamNotificationAsync();
        /// <summary>
        /// Add notification for receiving record data descriptions
        /// </summary>
        /// <returns></returns>
        int AddRecordDataServiceDescNotification();
        /// <summary>
        /// Add notification for receiving record data descriptions
        /// </summary>
        /// <returns></returns>
        Task<int> AddRecordDataServiceDescNotificationAsync();
        /// <summary>
        /// Delete notification for receiving record data descriptions
        /// </summary>
        void DeleteRecordDataServiceDescNotification();
        /// <summary>
        /// Delete notification for receiving record data descriptions
        /// </summary>
        Task DeleteRecordDataServiceDescNotificationAsync();

        /// <summary>
        /// Send command to reload historical streams
        /// </summary>
        /// <param name="all"></param>
        /// <param name="storageGuid"></param>
        /// <param name="topic"></param>
        /// <param name="systemID"></param>
        /// <param name="layout"></param>
        /// <param name="alias"></param>
        /// <returns></returns>
        int SendReloadHistoricalStreamsCmd(Boolean all, Guid storageGuid = default(Guid), string topic = null,
            string systemID = default, string layout = default, string alias = null);
        /// <summary>
        /// Send command to reload historical streams
        /// </summary>
        /// <param name="all"></param>
        /// <param name="storageGuid"></param>
        /// <param name="topic"></param>
        /// <param name="systemID"></param>
        /// <param name="layout"></param>
        /// <param name="alias"></param>
        /// <returns></returns>
        Task<int> SendReloadHistoricalStreamsCmdAsync(Boolean all, Guid storageGuid = default(Guid), string topic = null,
            string systemID = default, string layout = default, string alias = null);
        /// <summary>
        /// Send command to reload historical streams
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendReloadHistoricalStreamsCmd(TcIoTAlySPReloadHistStreams_Cmd cmd);
        /// <summary>
        /// Send command to reload historical streams
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendReloadHistoricalStreamsCmdAsync(TcIoTAlySPReloadHistStreams_Cmd cmd);
        /// <summary>
        /// Send device instance description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        int SendDeviceInstanceDescription(TcIoTAlySPInstance_Desc desc);
        /// <summary>
        /// Send device instance description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        Task<int> SendDeviceInstanceDescriptionAsync(TcIoTAlySPInstance_Desc desc);
        /// <summary>
        /// Send device instance description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        int SendDeviceInstanceDescription(byte[] desc);
        /// <summary>
        /// Send device instance description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        Task<int> SendDeviceInstanceDescriptionAsync(byte[] desc);
        /// <summary>
        /// Send historical data command
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="symLayout"></param>
        /// <param name="recID"></param>
        /// <param name="startTimestamp"></param>
        /// <param name="endTimestamp"></param>
        /// <param name="resultTopic"></param>
        /// <param name="dataFormat"></param>
        /// <returns></returns>
        int SendGetHistoricalDataCmd(string topic, Guid symLayout, long recID, long startTimestamp, long endTimestamp, string resultTopic, RawDataFormat dataFormat);
        /// <summary>
        /// Send historical data command
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="symLayout"></param>
        /// <param name="recID"></param>
        /// <param name="startTimestamp"></param>
        /// <param name="endTimestamp"></param>
        /// <param name="resultTopic"></param>
        /// <param name="dataFormat"></param>
        /// <returns></returns>
        Task<int> SendGetHistoricalDataCmdAsync(string topic, Guid symLayout, long recID, long startTimestamp, long endTimestamp, string resultTopic, RawDataFormat dataFormat);
        /// <summary>
        /// Send historical data command
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="symLayout"></param>
        /// <param name="symMode"></param>
        /// <param name="symbols"></param>
        /// <param name="recID"></param>
        /// <param name="startTimestamp"></param>
        /// <param name="endTimestamp"></param>
        /// <param name="resultTopic"></param>
        /// <param name="dataFormat"></param>
        /// <returns></returns>
        int SendGetHistoricalDataCmd(string topic, Guid symLayout, SymbolMode symMode, List<HistoricalSymbol> symbols, long recID, long startTimestamp, long endTimestamp, string resultTopic, RawDataFormat dataFormat);
        /// <summary>
        /// Send historical data command
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="symLayout"></param>
        /// <param name="symMode"></param>
        /// <param name="symbols"></param>
        /// <param name="recID"></param>
        /// <param name="startTimestamp"></param>
        /// <param name="endTimestamp"></param>
        /// <param name="resultTopic"></param>
        /// <param name="dataFormat"></param>
        /// <returns></returns>
        Task<int> SendGetHistoricalDataCmdAsync(string topic, Guid symLayout, SymbolMode symMode, List<HistoricalSymbol> symbols, long recID, long startTimestamp, long endTimestamp, string resultTopic, RawDataFormat dataFormat);
        /// <summary>
        /// Send historical data command
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="symLayout"></param>
        /// <param name="systemID"></param>
        /// <param name="recID"></param>
        /// <param name="startTimestamp"></param>
        /// <param name="endTimestamp"></param>
        /// <param name="resultTopic"></param>
        /// <param name="dataFormat"></param>
        /// <returns></returns>
        int SendGetHistoricalDataCmd(string topic, Guid symLayout, string systemID, int recID, long startTimestamp, long endTimestamp, string resultTopic, RawDataFormat dataFormat);
        /// <summary>
        /// Send historical data command
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="symLayout"></param>
        /// <param name="systemID"></param>
        /// <param name="recID"></param>
        /// <param name="startTimestamp"></param>
        /// <param name="endTimestamp"></param>
        /// <param name="resultTopic"></param>
        /// <param name="dataFormat"></param>
        /// <returns></returns>
        Task<int> SendGetHistoricalDataCmdAsync(string topic, Guid symLayout, string systemID, int recID, long startTimestamp, long endTimestamp, string resultTopic, RawDataFormat dataFormat);
        /// <summary>
        /// Send historical data command
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="symLayout"></param>
        /// <param name="systemID"></param>
        /// <param name="symMode"></param>
        /// <param name="symbols"></param>
        /// <param name="recID"></param>
        /// <param name="startTimestamp"></param>
        /// <param name="endTimestamp"></param>
        /// <param name="resultTopic"></param>
        /// <param name="dataFormat"></param>
        /// <returns></returns>
        int SendGetHistoricalDataCmd(string topic, Guid symLayout, string systemID, SymbolMode symMode, List<HistoricalSymbol> symbols, long recID, long startTimestamp, long endTimestamp, string resultTopic, RawDataFormat dataFormat);
        /// <summary>
        /// Send historical data command
        /// </summary>
        /// <param name="topic"></param>
        /// <param name="symLayout"></param>
        /// <param name="systemID"></param>
        /// <param name="symMode"></param>
        /// <param name="symbols"></param>
        /// <param name="recID"></param>
        /// <param name="startTimestamp"></param>
        /// <param name="endTimestamp"></param>
        /// <param name="resultTopic"></param>
        /// <param name="dataFormat"></param>
        /// <returns></returns>
        Task<int> SendGetHistoricalDataCmdAsync(string topic, Guid symLayout, string systemID, SymbolMode symMode, List<HistoricalSymbol> symbols, long recID, long startTimestamp, long endTimestamp, string resultTopic, RawDataFormat dataFormat);
        /// <summary>
        /// Send historical data command
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendGetHistoricalDataCmd(TcIoTAlySPGetHistorical_Cmd cmd);
        /// <summary>
        /// Send historical data command
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendGetHistoricalDataCmdAsync(TcIoTAlySPGetHistorical_Cmd cmd);
        /// <summary>
        /// Send modify historical properties command
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendSetHistoricalPropertiesCmd(TcIoTAlySPSetHistoricalProperties_Cmd cmd);
        /// <summary>
        /// Send modify historical properties command
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendSetHistoricalPropertiesCmdAsync(TcIoTAlySPSetHistoricalProperties_Cmd cmd);
        /// <summary>
        /// Send set historical data state command
        /// </summary>
        /// <param name="resultTopic"></param>
        /// <param name="state"></param>
        /// <param name="sendDuration_ms"></param>
        /// <param name="restartTimestamp"></param>
        /// <param name="maxSampleCount"></param>
        /// <param name="maxPackageSize_kb"></param>
        /// <param name="userSampleTime"></param>
        /// <returns></returns>
        int SendSetGetHistoricalDataStateCmd(string resultTopic, TcIoTAlySPSetGetHistoricalState state, int sendDuration_ms, long restartTimestamp, uint maxSampleCount, int maxPackageSize_kb, long userSampleTime);
        /// <summary>
        /// Send set historical data state command
        /// </summary>
        /// <param name="resultTopic"></param>
        /// <param name="state"></param>
        /// <param name="sendDuration_ms"></param>
        /// <param name="restartTimestamp"></param>
        /// <param name="maxSampleCount"></param>
        /// <param name="maxPackageSize_kb"></param>
        /// <param name="userSampleTime"></param>
        /// <returns></returns>
        Task<int> SendSetGetHistoricalDataStateCmdAsync(string resultTopic, TcIoTAlySPSetGetHistoricalState state, int sendDuration_ms, long restartTimestamp, uint maxSampleCount, int maxPackageSize_kb, long userSampleTime);
        /// <summary>
        /// Send set historical data state command
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendSetGetHistoricalDataStateCmd(TcIoTAlySPSetGetHistoricalState_Cmd cmd);
        /// <summary>
        /// Send set historical data state command
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendSetGetHistoricalDataStateCmdAsync(TcIoTAlySPSetGetHistoricalState_Cmd cmd);
        /// <summary>
        /// Send command for start recording
        /// </summary>
        /// <param name="recMode"></param>
        /// <param name="alias"></param>
        /// <param name="dataFormat"></param>
        /// <param name="duration"></param>
        /// <param name="recorder"></param>
        /// <param name="recorderAlias"></param>
        /// <param name="recName"></param>
        /// <param name="symLayout"></param>
        /// <param name="topic"></param>
        /// <returns></returns>
        int SendRecordDataCmd(RecordMode recMode, string alias, RawDataFormat dataFormat, int duration, Guid recorder,
            string recorderAlias, string recName, Guid symLayout, string topic);
        /// <summary>
        /// Send command for start recording
        /// </summary>
        /// <param name="recMode"></param>
        /// <param name="alias"></param>
        /// <param name="dataFormat"></param>
        /// <param name="duration"></param>
        /// <param name="recorder"></param>
        /// <param name="recorderAlias"></param>
        /// <param name="recName"></param>
        /// <param name="symLayout"></param>
        /// <param name="topic"></param>
        /// <returns></returns>
        Task<int> SendRecordDataCmdAsync(RecordMode recMode, string alias, RawDataFormat dataFormat, int duration, Guid recorder,
            string recorderAlias, string recName, Guid symLayout, string topic);
        /// <summary>
        /// Send command for start recording
        /// </summary>
        /// <param name="recMode"></param>
        /// <param name="alias"></param>
        /// <param name="dataFormat"></param>
        /// <param name="duration"></param>
        /// <param name="recorder"></param>
        /// <param name="recorderAlias"></param>
        /// <param name="topic"></param>
        /// <param name="recName"></param>
        /// <param name="mode"></param>
        /// <param name="symLayout"></param>
        /// <param name="symbols"></param>
        /// <returns></returns>
        int SendRecordDataCmd(RecordMode recMode, string alias, RawDataFormat dataFormat, int duration, Guid recorder,
            string recorderAlias, string topic, string recName, SymbolMode mode, Guid symLayout, List<HistoricalSymbol> symbols);
        /// <summary>
        /// Send command for start recording
        /// </summary>
        /// <param name="recMode"></param>
        /// <param name="alias"></param>
        /// <param name="dataFormat"></param>
        /// <param name="duration"></param>
        /// <param name="recorder"></param>
        /// <param name="recorderAlias"></param>
        /// <param name="topic"></param>
        /// <param name="recName"></param>
        /// <param name="mode"></param>
        /// <param name="symLayout"></param>
        /// <param name="symbols"></param>
        /// <returns></returns>
        Task<int> SendRecordDataCmdAsync(RecordMode recMode, string alias, RawDataFormat dataFormat, int duration, Guid recorder,
            string recorderAlias, string topic, string recName, SymbolMode mode, Guid symLayout, List<HistoricalSymbol> symbols);
        /// <summary>
        /// Send command for start recording
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendRecordDataCmd(TcIoTAlySPRecordData_Cmd cmd);
        /// <summary>
        /// Send command for start recording
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendRecordDataCmdAsync(TcIoTAlySPRecordData_Cmd cmd);
        /// <summary>
        /// Send controlling command for cleanup service
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendCleanupControlCmd(TcIoTAlySPCleanupControl_Cmd cmd);
        /// <summary>
        /// Send controlling command for cleanup service
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendCleanupControlCmdAsync(TcIoTAlySPCleanupControl_Cmd cmd);
        /// <summary>
        /// Send information command for some information from internal information
        /// </summary>
        /// <param name="type"></param>
        /// <param name="resultTopic"></param>
        /// <returns></returns>
        int SendInfoCmd(AlySPInfoType type, string resultTopic);
        /// <summary>
        /// Send information command for some information from internal information
        /// </summary>
        /// <param name="type"></param>
        /// <param name="resultTopic"></param>
        /// <returns></returns>
        Task<int> SendInfoCmdAsync(AlySPInfoType type, string resultTopic);
        /// <summary>
        /// Send information command for some information from internal information
        /// </summary>
        /// <param name="type"></param>
        /// <param name="resultTopic"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        int SendInfoCmd(AlySPInfoType type, string resultTopic, params KeyValuePair<string, string>[] parameter);
        /// <summary>
        /// Send information command for some information from internal information
        /// </summary>
        /// <param name="type"></param>
        /// <param name="resultTopic"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        Task<int> SendInfoCmdAsync(AlySPInfoType type, string resultTopic, params KeyValuePair<string, string>[] parameter);
        /// <summary>
        /// Send information command for some information from internal information
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendInfoCmd(TcIoTAlySPInfo_Cmd cmd);
        /// <summary>
        /// Send information command for some information from internal information
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendInfoCmdAsync(TcIoTAlySPInfo_Cmd cmd);
        /// <summary>
        /// Send message command for messages for services
        /// </summary>
        /// <param name="service"></param>
        /// <param name="msgID"></param>
        /// <param name="resultTopic"></param>
        /// <returns></returns>
        int SendMessagesCmd(MessageService service, uint msgID, string resultTopic);
        /// <summary>
        /// Send message command for messages for services
        /// </summary>
        /// <param name="service"></param>
        /// <param name="msgID"></param>
        /// <param name="resultTopic"></param>
        /// <returns></returns>
        Task<int> SendMessagesCmdAsync(MessageService service, uint msgID, string resultTopic);
        /// <summary>
        /// Send message command for messages for services
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendMessagesCmd(TcIoTAlySPMessages_Cmd cmd);
        /// <summary>
        /// Send message command for messages for services
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendMessagesCmdAsync(TcIoTAlySPMessages_Cmd cmd);
        /// <summary>
        /// Send cancel command
        /// </summary>
        /// <param name="type"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        int SendCancelCmd(CancelType type, params string[] parameter);
        /// <summary>
        /// Send cancel command
        /// </summary>
        /// <param name="type"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        Task<int> SendCancelCmdAsync(CancelType type, params string[] parameter);
        /// <summary>
        /// Send cancel command
        /// </summary>
        /// <param name="type"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        int SendCancelCmd(CancelType type, List<string> parameter);
        /// <summary>
        /// Send cancel command
        /// </summary>
        /// <param name="type"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        Task<int> SendCancelCmdAsync(CancelType type, List<string> parameter);
        /// <summary>
        /// Send cancel command
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendCancelCmd(TcIoTAlySPCancel_Cmd cmd);
        /// <summary>
        /// Send cancel command
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendCancelCmdAsync(TcIoTAlySPCancel_Cmd cmd);
        /// <summary>
        /// Send delete command for historical streams
        /// </summary>
        /// <param name="type"></param>
        /// <param name="symLayout"></param>
        /// <param name="records"></param>
        /// <param name="topic"></param>
        /// <returns></returns>
        [Obsolete("Use instead a delete command with system id")]
        int SendDeleteStorageCmd(DeleteCmdType type, Guid symLayout, List<long> records, string topic);
        /// <summary>
        /// Send delete command for historical streams
        /// </summary>
        /// <param name="type"></param>
        /// <param name="symLayout"></param>
        /// <param name="records"></param>
        /// <param name="topic"></param>
        /// <returns></returns>
        [Obsolete("Use instead a delete command with system id")]
        Task<int> SendDeleteStorageCmdAsync(DeleteCmdType type, Guid symLayout, List<long> records, string topic);
        /// <summary>
        /// Send delete command for historical streams
        /// </summary>
        /// <param name="type"></param>
        /// <param name="symLayout"></param>
        /// <param name="records"></param>
        /// <param name="topic"></param>
        /// <param name="systemID"></param>
        /// <returns></returns>
        int SendDeleteStorageCmd(DeleteCmdType type, Guid symLayout, List<long> records, string topic, string systemID);
        /// <summary>
        /// Send delete command for historical streams
        /// </summary>
        /// <param name="type"></param>
        /// <param name="symLayout"></param>
        /// <param name="records"></param>
        /// <param name="topic"></param>
        /// <param name="systemID"></param>
        /// <returns></returns>
        Task<int> SendDeleteStorageCmdAsync(DeleteCmdType type, Guid symLayout, List<long> records, string topic, string systemID);
        /// <summary>
        /// Send delete command for historical streams
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendDeleteStorageCmd(TcIoTAlySPDeleteStorage_Cmd cmd);
        /// <summary>
        /// Send delete command for historical streams
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendDeleteStorageCmdAsync(TcIoTAlySPDeleteStorage_Cmd cmd);
        /// <summary>
        /// Send command for reading the records of a stream
        /// </summary>
        /// <param name="streamTopic"></param>
        /// <param name="streamSystemID"></param>
        /// <param name="streamLayout"></param>
        /// <param name="recordStartIndex"></param>
        /// <param name="maxRecordCount"></param>
        /// <returns></returns>
        int SendReadStreamRecordsCmd(string streamTopic, string streamSystemID, Guid streamLayout, int recordStartIndex, int maxRecordCount);
        /// <summary>
        /// Send command for reading the records of a stream
        /// </summary>
        /// <param name="streamTopic"></param>
        /// <param name="streamSystemID"></param>
        /// <param name="streamLayout"></param>
        /// <param name="recordStartIndex"></param>
        /// <param name="maxRecordCount"></param>
        /// <returns></returns>
        Task<int> SendReadStreamRecordsCmdAsync(string streamTopic, string streamSystemID, Guid streamLayout, int recordStartIndex, int maxRecordCount);
        /// <summary>
        /// Send command for reading the records of a stream
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendReadStreamRecordsCmd(TcIoTAlySPReadStreamRecords_Cmd cmd);
        /// <summary>
        /// Send command for reading the records of a stream
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendReadStreamRecordsCmdAsync(TcIoTAlySPReadStreamRecords_Cmd cmd);
        /// <summary>
        /// Get a historical binary data stream client
        /// </summary>
        /// <param name="histStreamTopic"></param>
        /// <returns></returns>
        IHistoricalBinaryStreamClient CreateHistoricalBinaryStreamClient(string histStreamTopic);
        IHistoricalBinaryStreamClient CreateHistoricalBinaryStreamClient(string histStreamTopic, IotClientFlags flags);
        /// <summary>
        /// Add a notification for the rule engine pipeline
        /// </summary>
        /// <returns></returns>
        int AddRuleEnginePipelinesNotification();
        /// <summary>
        /// Add a notification for the rule engine pipeline
        /// </summary>
        /// <returns></returns>
        Task<int> AddRuleEnginePipelinesNotificationAsync();
        /// <summary>
        /// Add a notification for the rule engine messages
        /// </summary>
        /// <returns></returns>
        int AddRuleEngineMessagesNotification();
        /// <summary>
        /// Add a notification for the rule engine messages
        /// </summary>
        /// <returns></returns>
        Task<int> AddRuleEngineMessagesNotificationAsync();
        /// <summary>
        /// Add a notification for the broker desc
        /// </summary>
        /// <returns></returns>
        int AddBrokerNotification();
        /// <summary>
        /// Add a notification for the broker desc
        /// </summary>
        /// <returns></returns>
        Task<int> AddBrokerNotificationAsync();
        /// <summary>
        /// Add a notification for the recording templates
        /// </summary>
        /// <returns></returns>
        int AddRecordingTemplateNotification();
        /// <summary>
        /// Add a notification for the recording templates
        /// </summary>
        /// <returns></returns>
        Task<int> AddRecordingTemplateNotificationAsync();
        /// <summary>
        /// Add a notification for the auto start recording
        /// </summary>
        /// <returns></returns>
        int AddAutoStartRecordingNotification();
        /// <summary>
        /// Add a notification for the auto start recording
        /// </summary>
        /// <returns></returns>
        Task<int> AddAutoStartRecordingNotificationAsync();
        /// <summary>
        /// Add a notification for the active historical data descriptions
        /// </summary>
        /// <returns></returns>
        int AddActiveHistoricalDataNotification();
        /// <summary>
        /// Add a notification for the active historical data descriptions
        /// </summary>
        /// <returns></returns>
        Task<int> AddActiveHistoricalDataNotificationAsync();
        /// <summary>
        /// Add a notification for the cleanup service descriptions
        /// </summary>
        /// <returns></returns>
        int AddCleanupServiceNotification();
        /// <summary>
        /// Add a notification for the cleanup service descriptions
        /// </summary>
        /// <returns></returns>
        Task<int> AddCleanupServiceNotificationAsync();
        /// <summary>
        /// Add a notification for the storage desc
        /// </summary>
        /// <returns></returns>
        int AddStorageDescNotification();
        /// <summary>
        /// Add a notification for the storage desc
        /// </summary>
        /// <returns></returns>
        Task<int> AddStorageDescNotificationAsync();
        /// <summary>
        /// Remove rule engine pipeline notification
        /// </summary>
        void DeleteRuleEnginePipelinesNotification();
        /// <summary>
        /// Remove rule engine pipeline notification
        /// </summary>
        Task DeleteRuleEnginePipelinesNotificationAsync();
        /// <summary>
        /// Remove rule engine messages notification
        /// </summary>
        void DeleteRuleEngineMessagesNotification();
        /// <summary>
        /// Remove rule engine messages notification
        /// </summary>
        Task DeleteRuleEngineMessagesNotificationAsync();
        /// <summary>
        /// Remove broker notification
        /// </summary>
        void DeleteBrokerNotification();
        /// <summary>
        /// Remove broker notification
        /// </summary>
        Task DeleteBrokerNotificationAsync();
        /// <summary>
        /// Remove recording templates notification
        /// </summary>
        void DeleteRecordingTemplateNotification();
        /// <summary>
        /// Remove recording templates notification
        /// </summary>
        Task DeleteRecordingTemplateNotificationAsync();
        /// <summary>
        /// Remove auto start recording notification
        /// </summary>
        void DeleteAutoStartRecordingNotification();
        /// <summary>
        /// Remove auto start recording notification
        /// </summary>
        Task DeleteAutoStartRecordingNotificationAsync();
        /// <summary>
        /// Remove active historical data descriptions notification
        /// </summary>
        void DeleteActiveHistoricalDataNotification();
        /// <summary>
        /// Remove active historical data descriptions notification
        /// </summary>
        Task DeleteActiveHistoricalDataNotificationAsync();
        /// <summary>
        /// Remove cleanup service descriptions notification
        /// </summary>
        void DeleteCleanupServiceNotification();
        /// <summary>
        /// Remove cleanup service descriptions notification
        /// </summary>
        Task DeleteCleanupServiceNotificationAsync();
        /// <summary>
        /// Remove storage description notification
        /// </summary>
        void DeleteStorageDescNotification();
        /// <summary>
        /// Remove storage description notification
        /// </summary>
        Task DeleteStorageDescNotificationAsync();
        /// <summary>
        /// Send a rule engine pipeline cmd
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendRuleEnginePipelineCmd(TcIoTAlySPRuleEnginePipeline_Cmd cmd);
        /// <summary>
        /// Send a rule engine pipeline cmd
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendRuleEnginePipelineCmdAsync(TcIoTAlySPRuleEnginePipeline_Cmd cmd);
        /// <summary>
        /// Send command for updating broker information
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendBrokerInfoCommand(TcIoTAlySPUpdateBrokerInfo_Cmd cmd);
        /// <summary>
        /// Send command for updating broker information
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendBrokerInfoCommandAsync(TcIoTAlySPUpdateBrokerInfo_Cmd cmd);
        /// <summary>
        /// Send command for managing a recording template
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendRecordingTemplateCommand(TcIoTAlySPRecordingTemplate_Cmd cmd);
        /// <summary>
        /// Send command for managing a recording template
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendRecordingTemplateCommandAsync(TcIoTAlySPRecordingTemplate_Cmd cmd);
        /// <summary>
        /// Send command for managing a auto start recording
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendAutoStartRecordingCommand(TcIoTAlySPAutoStartRecording_Cmd cmd);
        /// <summary>
        /// Send command for managing a auto start recording
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendAutoStartRecordingCommandAsync(TcIoTAlySPAutoStartRecording_Cmd cmd);
        /// <summary>
        /// Use multi record check
        /// </summary>
        /// <returns></returns>
        bool UseMultiRecordCheck();
        /// <summary>
        /// Send get config command to pipeline
        /// </summary>
        /// <param name="cmd">Pipeline to get config</param>
        /// <param name="key">Optional Filter for response</param>
        /// <returns>Status of sending</returns>
        int SendRuleEnginePipelineGetConfigCmd(TcIoTAlySPRuleEnginePipeline_Cmd cmd, string key);
        /// <summary>
        /// Send get config command to pipeline
        /// </summary>
        /// <param name="cmd">Pipeline to get config</param>
        /// <param name="key">Optional Filter for response</param>
        /// <returns>Status of sending</returns>
        Task<int> SendRuleEnginePipelineGetConfigCmdAsync(TcIoTAlySPRuleEnginePipeline_Cmd cmd, string key);
        /// <summary>
        /// Send command for get target information from instance desc
        /// </summary>
        /// <param name="broker"></param>
        /// <param name="topic"></param>
        /// <returns></returns>
        int SendGetTargetInfoServiceCmd(Guid broker, string topic);
        /// <summary>
        /// Send command for get target information from instance desc
        /// </summary>
        /// <param name="broker"></param>
        /// <param name="topic"></param>
        /// <returns></returns>
        Task<int> SendGetTargetInfoServiceCmdAsync(Guid broker, string topic);
        /// <summary>
        /// Send command to reload historical streams per ID
        /// </summary>
        /// <param name="histStreamID"></param>
        /// <returns></returns>
        int SendReloadHistoricalStreamByIDCmd(long histStreamID);
        /// <summary>
        /// Send command to request all system guids
        /// </summary>
        /// <param name="systemGuid"></param>
        /// <returns></returns>
        int SendGetSystemGuidHistoryCmd(string systemGuid);
        /// <summary>
        /// Send command to delete entries of the system guid history
        /// </summary>
        /// <param name="systemGuid"></param>
        /// <param name="entryIDs"></param>
        /// <returns></returns>
        int SendDeleteSystemGuidHistoryCmd(string systemGuid, List<long> entryIDs);
        #endregion
    }
    /// <summary>
    /// Client for maintenance communication with a storage provider
    /// </summary>
    public interface ITcAlyStorageProviderInstanceClient_Storage
    {
        /// <summary>
        /// Event for historical stream description
        /// </summary>
        event EventHandler<HistoricalStreamDescEventArgs> HistoricalStreamDesc_Receive;
        /// <summary>
        /// Event for historical stream symbols
        /// </summary>
        event EventHandler<DataEventArgs> HistoricalStreamSymbols_Receive;
        /// <summary>
        /// Event for receive messages from service
        /// </summary>
        event EventHandler<StorageProviderEventMessageEventArgs> EventMsg_Receive;
        /// <summary>
        /// Guid from storage provider
        /// </summary>
        string StorageGuid { get; }
        /// <summary>
        /// Client interface for analytics storage provider
        /// </summary>
        ITcAlyStorageProviderInstanceClient Client { get; }
        /// <summary>
        /// Connect to all streams to store data
        /// </summary>
        void ConnectToStoreStreams();
        /// <summary>
        /// Connect to all streams to store data
        /// </summary>
        Task ConnectToStoreStreamsAsync(string identifier = "");
        /// <summary>
        /// Disconnect from all streams to store data
        /// </summary>
        void DisconnectFromStoreStreams();
        /// <summary>
        /// Disconnect from all streams to store data
        /// </summary>
        Task DisconnectFromStoreStreamsAsync();
        /// <summary>
        /// Connect to all streams to receive messages
        /// </summary>
        /// <returns></returns>
        int ConnectToStoreMessages();
        /// <summary>
        /// Connect to all streams to receive messages
        /// </summary>
        /// <returns></returns>
        Task<int> ConnectToStoreMessagesAsync();
        /// <summary>
        /// Discconnect from message streams
        /// </summary>
        void DisconnectFromStoreMessages();
        /// <summary>
        /// Discconnect from message streams
        /// </summary>
        Task DisconnectFromStoreMessagesAsync();
        /// <summary>
        /// Clear all messages
        /// </summary>
        /// <returns></returns>
        int ClearMessages();
        /// <summary>
        /// Clear all messages
        /// </summary>
        /// <returns></returns>
        Task<int> ClearMessagesAsync();
        /// <summary>
        /// Reset message with id
        /// </summary>
        /// <param name="msgID"></param>
        /// <returns></returns>
        int ClearMessage(uint msgID);
        /// <summary>
        /// Reset message with id
        /// </summary>
        /// <param name="msgID"></param>
        /// <returns></returns>
        Task<int> ClearMessageAsync(uint msgID);
        /// <summary>
        /// Send storage control command
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        int SendStorageControlCommand(TcIoTAlySPSlaveControl_Cmd cmd);
        /// <summary>
        /// Send storage control command
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        Task<int> SendStorageControlCommandAsync(TcIoTAlySPSlaveControl_Cmd cmd);
        /// <summary>
        /// Request raw symbol info
        /// </summary>
        /// <param name="topic"></param>
        /// <returns></returns>
        int RequestRawSymbolInfo(string topic);
        /// <summary>
        /// Remove raw symbol info
        /// </summary>
        /// <param name="topic"></param>
        void RemoveRawSymbolInfo(string topic);
        /// <summary>
        /// Request raw symbol info
        /// </summary>
        /// <param name="topic"></param>
        /// <returns></returns>
        Task<int> RequestRawSymbolInfoAsync(string topic);
    }

    /// <summary>
    /// Interface for a client that can handle a self descripting statistic storage provider
    /// </summary>
    public interface ITcAlyStorageProviderStatisticClient : ITcIoTClientBase, IDisposable
    {
        /// <summary>
        /// Guid of storage provider
        /// </summary>
        Guid ProviderGuid { get; set; }
        /// <summary>
        /// Event for recv new statistic
        /// </summary>
        event EventHandler NewStatisticReceived;
        /// <summary>
        /// Last statistic
        /// </summary>
        TcIoTAlySPStatistic_Desc Statistic { get; set; }
        /// <summary>
        /// Receive statistics
        /// </summary>
        bool ReceiveStatistics { get; set; }
        /// <summary>
        /// Start receive statistic
        /// </summary>
        void StartReceiveStatistic();
        /// <summary>
        /// Start receive statistic
        /// </summary>
        Task StartReceiveStatisticAsync();
        /// <summary>
        /// Stop receive statistic
        /// </summary>
        void StopReceiveStatistic();
        /// <summary>
        /// Stop receive statistic
        /// </summary>
        Task StopReceiveStatisticAsync();
        /// <summary>
        /// Send statistic
        /// </summary>
        /// <param name="statistic"></param>
        /// <returns></returns>
        int SendStatistic(TcIoTAlySPStatistic_Desc statistic);
        /// <summary>
        /// Send statistic
        /// </summary>
        /// <param name="statistic"></param>
        /// <returns></returns>
        Task<int> SendStatisticAsync(TcIoTAlySPStatistic_Desc statistic);
        /// <summary>
        /// Send statistics
        /// </summary>
        /// <returns></returns>
        int SendStatistic();
        /// <summary>
        /// Send statistics
        /// </summary>
        /// <returns></returns>
        Task<int> SendStatisticAsync();
        /// <summary>
        /// Send slave statistics (from storage provider)
        /// </summary>
        /// <param name="slaveStatisticInfo"></param>
        /// <returns></returns>
        int SendSlaveStatistics(AlySPStorageSlaveStatisticInfo slaveStatisticInfo);
        /// <summary>
        /// Send slave statistics (from storage provider)
        /// </summary>
        /// <param name="slaveStatisticInfo"></param>
        /// <returns></returns>
        Task<int> SendSlaveStatisticsAsync(AlySPStorageSlaveStatisticInfo slaveStatisticInfo);
    }
    /// <summary>
    /// Interface for a client that can handle a self descripting of a binary stream thin
    /// </summary>
    public interface ITcIoTBinaryStreamThinClientBase : ITcIoTClientBase, IDisposable
    {
        /// <summary>
        /// Topic for data flow 
        /// </summary>
        string DataTopic { get; }
        /// <summary>
        /// Event for receiving a new description
        /// </summary>
        new event IoTStreamDescHandler Desc_Receive;

        /// <summary>
        /// Event for receiving a new description as notification
        /// </summary>
        event EventHandler NewDescription;
        /// <summary>
        /// Event for receiving a new device description
        /// </summary>
        event IoTDeviceDescHandler DeviceDesc_Receive;
        /// <summary>
        /// Event for receiving a new device description as json
        /// </summary>
        event IoTJsonHandler DeviceDescJson_Receive;
        /// <summary>
        /// Topic for the symbol info of stream
        /// </summary>
        string SymbolTopic { get; }
        /// <summary>
        /// Event for receiving new symbol informations
        /// </summary>
        event IoTSymbolsHandler SymbolInfo_Receive;
        /// <summary>
        /// Event for receiving a new description as notification
        /// </summary>
        event EventHandler NewSymbolInfo;
        /// <summary>
        /// Path for intern types base
        /// </summary>
        string BaseTypesPath { get; set; }
        /// <summary>
        /// Stream description 
        /// </summary>
        ITcIoTStream_Desc Description { get; }
        /// <summary>
        /// Evaluates if the any client has the first time register with a notification
        /// </summary>
        bool HasDataNotification { get; }
        /// <summary>
        /// Evaluates if the the description has be receive 
        /// </summary>
        bool HasDescription { get; }
        /// <summary>
        /// Evaluates if the symbol info is the last one
        /// </summary>
        bool HasSymbolInfo { get; }
        /// <summary>
        /// Symbol informations of the stream
        /// </summary>
        ITcIoTStream_Symbols SymbolInfo { get; }
        /// <summary>
        /// Topic of data flow
        /// </summary>
        string Topic { get; }
        /// <summary>
        /// Stream type
        /// </summary>
        StreamType Type { get; set; }
        /// <summary>
        /// Device description (for control TwinCAT device) 
        /// </summary>
        ITcIoTDevice_Desc DeviceDescription { get; }
        /// <summary>
        /// Device description as json
        /// </summary>
        string DeviceDescriptionJson { get; }
        /// <summary>
        /// Evaluates if the device description has be receive 
        /// </summary>
        bool HasDeviceDescription { get; }
        /// <summary>
        /// Setting the stream topic which is connect to a running twincat device.
        /// </summary>
        string StreamTopic { get; set; }
        /// <summary>
        /// Set a given description
        /// </summary>
        /// <param name="notification"></param>
        /// <param name="data"></param>
        void SetDescription(string notification, byte[] data);
        /// <summary>
        /// Set a given  symbol info
        /// </summary>
        /// <param name="notification"></param>
        /// <param name="data"></param>
        void SetSymbolInfo(string notification, byte[] data);
        /// <summary>
        /// Set a given  stream description
        /// </summary>
        /// <param name="notification"></param>
        /// <param name="data"></param>
        void SetStreamDescription(string notification, byte[] data);
        /// <summary>
        /// Send a new stream data
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        int SendStreamData(byte[] data);
        /// <summary>
        /// Send a new stream data
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        Task<int> SendStreamDataAsync(byte[] data);

        /// <summary>
        /// Set symbol info
        /// </summary>
        /// <param name="symbolInfo"></param>
        /// <returns></returns>
        int SendStreamSymbolInfo(byte[] symbolInfo);
        /// <summary>
        /// Set symbol info
        /// </summary>
        /// <param name="symbolInfo"></param>
        /// <returns></returns>
        Task<int> SendStreamSymbolInfoAsync(byte[] symbolInfo);
        /// <summary>
        /// Set symbol info
        /// </summary>
        /// <param name="symbolInfo"></param>
        /// <returns></returns>
        int SendStreamSymbolInfo(ITcIoTStream_Symbols symbolInfo);
        /// <summary>
        /// Set symbol info
        /// </summary>
        /// <param name="symbolInfo"></param>
        /// <returns></returns>
        Task<int> SendStreamSymbolInfoAsync(ITcIoTStream_Symbols symbolInfo);

        /// <summary>
        /// Add a notification interface for receiving new data
        /// </summary>
        void AddDataNotification();
        /// <summary>
        /// Add a notification interface for receiving new data
        /// </summary>
        Task AddDataNotificationAsync();
        /// <summary>
        /// Delete a notification interface for receiving new data
        /// </summary>
        void DeleteDataNotification();
        /// <summary>
        /// Function for getting the symbol info
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        /// <exception cref="TimeoutException"></exception>
        ITcIoTStream_Symbols GetSymbolInfo(TimeSpan timeout, CancellationToken token = default);
        /// <summary>
        /// Delete a notification interface for receiving new data
        /// </summary>
        Task DeleteDataNotificationAsync();
        /// <summary>
        /// Set stream description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        new int SendStreamDescription(byte[] desc);
        /// <summary>
        /// Set stream description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        new Task<int> SendStreamDescriptionAsync(byte[] desc);
        /// <summary>
        /// Set stream description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        new int SendStreamDescription(ITcIoTStream_Desc desc);
        /// <summary>
        /// Set stream description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        new Task<int> SendStreamDescriptionAsync(ITcIoTStream_Desc desc);
        /// <summary>
        /// Send device description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        int SendDeviceDescription(byte[] desc);
        /// <summary>
        /// Send device description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        Task<int> SendDeviceDescriptionAsync(byte[] desc);
        /// <summary>
        /// Send device description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        int SendDeviceDescription(string desc);
        /// <summary>
        /// Send device description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        Task<int> SendDeviceDescriptionAsync(string desc);
        /// <summary>
        /// Send device info
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="version"></param>
        /// <param name="online"></param>
        /// <returns></returns>
        int SendDeviceDescription(string deviceName, Version version, bool online = true);
        /// <summary>
        /// Send device info
        /// </summary>
        /// <param name="deviceName"></param>
        /// <param name="version"></param>
        /// <param name="online"></param>
        /// <returns></returns>
        Task<int> SendDeviceDescriptionAsync(string deviceName, Version version, bool online = true);
        /// <summary>
        /// Send device description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        int SendDeviceDescription(ITcIoTDevice_Desc desc);
        /// <summary>
        /// Send device description
        /// </summary>
        /// <param name="desc"></param>
        /// <returns></returns>
        Task<int> SendDeviceDescriptionAsync(ITcIoTDevice_Desc desc);
    }
}
