/*
 * Declares how recordings into a storage are started, stopped, listed and given ring-buffer
 * cleanup settings, with NewRecordDataDesc announcing new record data descriptions.
 */
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using System.Collections.Generic;
using System;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.Helper.Interfaces
{
    public interface IRecordDataMan
    {
        void Start();
        System.Threading.Tasks.Task Stop();
        void Close();
        event EventHandler<NewRecordDataDescEventArgs> NewRecordDataDesc;
        /// <summary>
        /// Stops one recording by its guid; the overload at the end stops by command, storage,
        /// topic, recorder, layout and alias instead.
        /// </summary>
        void StopRecordData(Guid recordDataGuid);
        void CancelAllRecordData();
        TcIoTAlySPRecordData_Desc.Record GetRecordData(Guid recordDataGuid);
        List<TcIoTAlySPRecordData_Desc.Record> GetAllRecordData();
        bool UpdateRecordDataRingBuffer(Guid recordDataGuid, CleanupMode ringBufferMode, int ringBufferParameter);
        /// <summary>Starts a recording of the command in its storage; Guid.Empty when the storage is unknown or offline.</summary>
        Guid StartRecordData(TcIoTAlySPRecordData_Cmd cmd, RecordMode recordMode, Guid storageGuid, string topic, Guid recorder, string recorderAlias, string recordName, string alias, SymbolMode symMode, List<HistoricalSymbol> symbols, Guid symLayout, CleanupMode ringBfrMode, int ringBfrParam, int duration, TimeMode durationMode, Guid pipeline, Guid subBroker = default, bool crypted = false, TcIoTAlySPRecordSourceMetadata pipelineMetaData = null);
        /// <summary>
        /// Unlike IStorageHandle.StopRecordData, it takes the command rather than a record data
        /// guid and has no autostart flag; an omitted recordName is the empty string.
        /// </summary>
        void StopRecordData(TcIoTAlySPRecordData_Cmd cmd, Guid storageGuid, string topic, Guid recorder, Guid symbolLayout, string alias, string recordName = "");
    }
}
