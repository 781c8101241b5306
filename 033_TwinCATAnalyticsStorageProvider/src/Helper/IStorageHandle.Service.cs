using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.Helper
{
    // The members the service's function and provider services (034) call on the storage handle.
    public partial interface IStorageHandle
    {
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
    }
}
