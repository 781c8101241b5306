using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.Helper
{
    // The members the master managers (001 RecordDataManager, ActiveHistoricalStreamsController) call on the storage handle.
    public partial interface IStorageHandle
    {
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
    }
}
