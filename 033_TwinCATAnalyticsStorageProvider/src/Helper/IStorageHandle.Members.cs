using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.Helper
{
    // The members the master managers, the service and the rule engine call on the storage handle.
    public partial interface IStorageHandle
    {
        // the master managers (001 RecordDataManager, ActiveHistoricalStreamsController)
        event EventHandler<NewRecordDataEventArgs> NewRecordDataReceived;
        event EventHandler<NewHistStreamsEventArgs> NewActiveHistoricalStreamReceived;
        event EventHandler<StorageRemovedEventArgs> StorageRemoved;

        /// <summary>The recordings running in all storages.</summary>
        IEnumerable<TcIoTAlySPRecordData_Desc.Record> AllActiveRecordData { get; }

        /// <summary>The historical streams running in all storages.</summary>
        IEnumerable<HistoricalStream> AllActiveHistStreams { get; }

        /// <summary>
        /// Starts recordDataGuid in storageGuid; null connSettings records from the internal broker.
        /// </summary>
        void StartRecordData(Guid recordDataGuid, ASPMqttConnectionSettings connSettings, Guid storageGuid, string topic, Guid recorder, string recorderAlias, string recordName, string alias, SymbolMode symMode, List<HistoricalSymbol> symbols, Guid symLayout, CleanupMode ringBfrMode, int ringBfrParam, int duration, TimeMode durationMode, Guid pipelineGuid, Guid brokerGuid, bool autostart, Guid sourceSysID, string sourceSysIDAlias, TcIoTAlySPRecordSourceMetadata sourceMetadata = null);

        void UpdateRecordData(Guid recordDataGuid, Guid storageGuid, string topic, Guid recorder, Guid symbolLayout, string alias, CleanupMode ringBufferMode, int ringBufferParameter, string recordName = "");

        /// <summary>
        /// Starts the historical stream historyMainGuid of a record; returns the storage that streams it (Guid.Empty when none).
        /// </summary>
        Guid Run_HistoricalStream_byRecord(Guid historyMainGuid, long recordID, string topic, ASPMqttConnectionSettings connSettings, Guid layout, string streamSystemID, SymbolMode mode, RawDataFormat outputFormat, uint maxSampleCount, long userSampleTime, long startTimestamp, long endTimestamp, string resultTopic, List<HistoricalSymbol> symbols, bool pauseMode);

        /// <summary>
        /// Starts the historical stream historyMainGuid of a recording; returns the storage that streams it (Guid.Empty when none).
        /// </summary>
        Guid Run_HistoricalStream_byRecording(Guid historyMainGuid, long recordingID, ASPMqttConnectionSettings connSettings, SymbolMode mode, RawDataFormat outputFormat, uint maxSampleCount, long userSampleTime, long startTimestamp, long endTimestamp, string resultTopic, List<HistoricalSymbol> symbols, bool pauseMode);

        /// <summary>
        /// The stream guid and file count a historical stream of the recording would have, without starting it.
        /// </summary>
        (Guid GlobalHistoricalStream, long FileCount) GetRecordingInfo_DB(Guid historyMainGuid, long recordingID, ASPMqttConnectionSettings connSettings, SymbolMode mode, RawDataFormat outputFormat, uint maxSampleCount, long userSampleTime, long startTimestamp, long endTimestamp, string resultTopic, List<HistoricalSymbol> symbols, bool pauseMode);

        /// <summary>
        /// The payload that starts a historical stream in its storage slave.
        /// </summary>
        string GetPayload_HistoricalRun(Guid globalHistStreamGuid, string topic, Guid layout, string streamSystemID, SymbolMode mode, RawDataFormat outputFormat, uint maxSampleCount, long userSampleTime, long recordID, long recordingID, long startTimestamp, long endTimestamp, string resultTopic, List<HistoricalSymbol> symbols, ASPMqttConnectionSettings connSettings, bool pauseMode);

        // the service's function and provider services (034)
        event EventHandler<UpdatedStorageEventArgs> StorageUpdated;
        event EventHandler<SlaveStateChangedEventArgs> SlaveStateChanged;
        event EventHandler<FatalErrorEventArgs> FatalErrorOccured;
        event EventHandler<NewHistStreamDescriptionEventArgs> NewHistStreamDesc;
        event EventHandler<NewStreamDescriptionEventArgs> NewStreamDesc;
        event EventHandler<NewStreamSymbolInfoEventArgs> NewStreamSymInfo;
        event EventHandler<StorageMessageEventArgs> NewMessage;
        event EventHandler<StorageStatisticDescriptionEventArgs> NewSlaveStatisticDesc;
        /// <summary>A cleanup description of a storage's cleanup process; Desc is null when the cleanup is gone.</summary>
        event EventHandler<CleanupDescReceivedEventArgs> CleanupDescReceived;

        /// <summary>The description of every configured storage.</summary>
        List<AlySPStorageSlave_Desc> AvailableSlaveDescs { get; }
        List<StorageSlaveInfo> AvailableSlaveInfos { get; }
        StorageStatisticInfo DefaultStorageStatistics { get; }

        List<AlySPStorageSlaveStatisticInfo> GetSlaveStats();
        IEnumerable<RecordingStatisticInfo> GetRecordDataStats();
        IEnumerable<HistoricalStreamStatisticInfo> GetActiveHistStreamStats();

        /// <summary>The channel to the cleanup process of a running storage; null when the storage is unknown or offline.</summary>
        CleanupCommandChannel GetCleanupChannel(Guid storageGuid);

        /// <summary>The descriptions of all stored streams (master ids).</summary>
        IEnumerable<TcIoTAlySPHistoricalStream_Desc> GetHistoricalStreamList();
        TcIoTAlySPHistoricalStream_Desc GetHistoricalStreamDesc(string topic, Guid layout);
        HistoricalRecordingInfo GetHistoricalRecording(string topic, Guid layout, string systemID, string alias);
        /// <summary>The records of a stream (master id), with master record ids.</summary>
        IEnumerable<RecordTimestamps> GetRecords(long histStreamID_Master);
        void SetHistoricalProperties(TcIoTAlySPSetHistoricalProperties_Cmd cmd);

        // the rule engine (041 RuleEngineInstance)
        /// <summary>A storage came online or went offline (its slave's guid).</summary>
        event EventHandler<SlaveOnlineChangedEventArgs> SlaveOnlineChanged;

        /// <summary>The descriptions of the storages that are online.</summary>
        List<AlySPStorageSlave_Desc> ActiveSlaveDescriptions { get; }

        /// <summary>The stored streams (master ids) of a topic, of all systems and layouts; empty when none.</summary>
        List<HistoricalRecordingInfo> GetHistoricalRecordingsByTopic(string topic);
    }
}
