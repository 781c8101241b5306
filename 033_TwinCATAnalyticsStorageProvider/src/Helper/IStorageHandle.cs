/*
 * Declares the contract through which the rest of the provider drives its storages. It covers
 * lifecycle calls, control of recordings and historical streams, and translation between
 * master-wide ids and the ids each storage keeps itself. Changes come back through the events,
 * which carry a storage guid or stream id so handlers can tell which storage they concern. Stop is
 * the only asynchronous lifecycle member, so callers can await it.
 */
using System.Threading.Tasks;
using System;
using System.Collections.Generic;
using TwinCAT.Analytics.StorageProvider.Storage.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.Helper
{
    public partial interface IStorageHandle
    {
        bool ValidLicense { get; set; }
        Guid DefaultStorageGuid { get; }
        void Execute(byte[] data);

        event EventHandler<Guid> DefaultStorageChanged;
        event EventHandler<NewStorageEventArgs> NewStorage;
        event EventHandler<HistStreamDescReleasedEventArgs> HistStreamDescReleased;
        event EventHandler<MultipleStreamDescReleasedEventArgs> MultipleHistStreamDescReleased;
        /// <summary>
        /// Uses the same argument type as HistStreamDescReleased, so handlers tell a forced release
        /// only by which event fired.
        /// </summary>
        event EventHandler<HistStreamDescReleasedEventArgs> HistStreamDescForceRelease;
        event EventHandler<StreamDescReleasedEventArgs> StreamDescReleased;
        event EventHandler<StreamSymInfoReleasedEventArgs> StreamSymInfoReleased;

        void Init(Guid defaultStorageGuid);
        void Start();
        Task Stop();
        void Close();
        bool IsActive(Guid storageGuid);
        bool Contains(Guid storageGuid);
        long GetRecordCylceTime(long historicalRecordingID_Master);
        /// <summary>
        /// Takes master-level record ids, the kind the TryResolve methods below translate into a
        /// storage guid plus storage-local id.
        /// </summary>
        void DeleteRecords(List<long> recordIDs_Master);
        int AllRecordingsCount { get; }
        void StopRecordData(Guid recordDataGuid, Guid storageGuid, string topic, Guid recorder, Guid symbolLayout, string alias, bool autostart, string recordName = "");
        void CancelAllRecordData();
        bool TryResolveCleanupStorage(Guid cleanupKey, out Guid storageGuid);
        /// <summary>
        /// These methods map both ways between a master id and a pair of storage guid and
        /// storage-local id; following the Try pattern, read the out values only when true comes
        /// back.
        /// </summary>
        bool TryResolveRecordingID(long recordingID_Master, out Guid storageGuid, out long recordingID_Storage);
        bool TryResolveRecordID(long recordID_Master, out Guid storageGuid, out long recordID_Storage);
        bool TryResolveRecordingID_Master(Guid storageGuid, long recordingID_Storage, out long recordingID_Master);
        bool TryResolveRecordID_Master(Guid storageGuid, long recordID_Storage, out long recordID_Master);
        /// <summary>
        /// An omitted storeageGuid arrives as new Guid(), which is Guid.Empty.
        /// </summary>
        void HistStreamDesc_Reload(string alias, string topic, string sysID, string layout, Guid storeageGuid = new Guid());
        void HistStreamDesc_ReloadAll();
        void HistStreamDesc_ReloadByHistStreamID(long histStreamID);
        /// <summary>
        /// Omitted arguments arrive as Guid.Empty for storageGuid and -1 for recordingID.
        /// </summary>
        void DeleteHistoricalRecording(string topic, Guid layout, string systemID, string alias, Guid storageGuid = new Guid(), long recordingID = -1);
        void HistoricalStream_Stop(Guid storageGuid, string topic);
        void HistoricalStream_Cancel(Guid storageGuid, string topic);
        void HistoricalStream_CancelAll();
        void HistoricalStream_CancelAll_Storage(Guid storageGuid);
        void HistoricalStream_Pause(Guid storageGuid, string topic);
        void HistoricalStream_Continue(Guid storageGuid, string topic);
        void HistoricalStream_Restart(Guid storageGuid, string topic, long restartTms, long userSmplTi);
        void HistoricalStream_Update(Guid globalActiveHistStreamGuid, string topic, int maxSmplCnt, int maxPkgSize_kb, int sendDur_ms);
    }
}
