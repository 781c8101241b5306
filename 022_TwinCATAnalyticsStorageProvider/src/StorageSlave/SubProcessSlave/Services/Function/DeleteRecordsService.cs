using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Provider;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Function
{
    /// <summary>
    /// Deletes single records. A recording that a delete has emptied is deleted as well, unless a
    /// Recording-scope cleanup may still need it.
    /// </summary>
    class DeleteRecordsService
    {
        /// <summary>
        /// The accessors are read when each delete runs, not when the service is built, so they
        /// pick up services created later. Either can be null.
        /// </summary>
        private readonly Func<ProvideHistoricalStreamService> _histStreamServiceAccessor;
        private readonly Func<CleanupSlave_Controller> _cleanupControllerAccessor;

        internal DeleteRecordsService(DataStore storage, Func<ProvideHistoricalStreamService> histStreamServiceAccessor = null, Func<CleanupSlave_Controller> cleanupControllerAccessor = null)
        {
            Storage = storage;
            _histStreamServiceAccessor = histStreamServiceAccessor;
            _cleanupControllerAccessor = cleanupControllerAccessor;
        }

        private DataStore Storage { get; }

        public Task Execute(List<long> recInfos)
        {
            return Task.Run(() =>
            {
                // Shared across the loop; DeleteRecord fills it on each successful call.
                RecordInfo deletedRecord = default;

                foreach (long recId in recInfos)
                {
                    // When a delete fails, the record is not in storage. It may still be
                    // published, and the rest of the list is still processed.
                    if (!Storage.DeleteRecord(recId, out deletedRecord))
                    {
                        TryRemoveStaleHistStreamEntry(recId);
                        continue;
                    }

                    // A record without a recording skips the cascade.
                    HistoricalRecordingInfo emptiedHistInfo = deletedRecord?.HistoricalRecordingInfo;

                    if (emptiedHistInfo != null)
                    {
                        try
                        {
                            // The recording is deleted only when it now holds zero records.
                            if (Storage.GetRecordCountByStorage(emptiedHistInfo.HistoricalID) == 0)
                            {
                                // An emptied recording is kept while a Recording-scope cleanup may still target it.
                                if (IsTargetedByRecordingScopeCleanup(emptiedHistInfo.HistoricalID, out string holdReason))
                                {
                                    ASP_Logging.LogStorageInfo($"Emptied recording [ID={emptiedHistInfo.HistoricalID}] is kept after deleting record [ID={recId}]: {holdReason}");
                                }
                                else
                                {
                                    Storage.DeleteHistoricalRecording(emptiedHistInfo);
                                }
                            }
                        }
                        catch (Exception cascadeEx)
                        {
                            ASP_Logging.LogStorageWarning($"Failed to cascade delete emptied recording [ID={emptiedHistInfo.HistoricalID}] after record delete: {cascadeEx.Message}");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Checks whether <paramref name="historicalID"/> is (or may be) targeted by a Recording-scope
        /// cleanup, so a single-record user delete that happens to empty the recording does not
        /// remove it independently of that cleanup.
        /// </summary>
        /// <remarks>
        /// Fails safe: while the cleanup controller is missing or not running, this
        /// conservatively reports "may be targeted" rather than deleting.
        /// </remarks>
        private bool IsTargetedByRecordingScopeCleanup(long historicalID, out string reason)
        {
            // Reason stays null whenever the method returns false.
            reason = null;

            // Without an accessor, no cleanup is assumed to exist and the emptied recording may be
            // deleted.
            if (_cleanupControllerAccessor == null)
            {
                return false;
            }

            CleanupSlave_Controller controller = _cleanupControllerAccessor();
            // A missing or stopped controller counts as a possible target, so the recording is
            // kept.
            if (controller == null || controller.SlaveState != SlaveStatus.online)
            {
                reason = "cleanup controller is not online yet, so a Recording-scope cleanup cannot be ruled out.";
                return true;
            }

            // Only Recording-scope descriptions whose TargetID equals the recording's ID hold it
            // back.
            if (controller.Descriptions.Any(d => d.Scope == CleanupScope.Recording && d.TargetID == historicalID))
            {
                reason = "an active Recording-scope cleanup targets it.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds a placeholder for a record that could not be deleted from storage to the
        /// published historical stream, when the hist-stream service still knows its recording.
        /// </summary>
        private void TryRemoveStaleHistStreamEntry(long recordId)
        {
            // Nothing is published when the storage is not connected.
            if (Storage.StorageStatus != eStorageStatus.Connected)
            {
                return;
            }

            // Either accessor, or the service it returns, may be null. Any of these ends here like
            // an unknown record.
            HistoricalRecordingInfo oldRecording = _histStreamServiceAccessor?.Invoke()?.TryFindRecordingInfoForKnownRecord(recordId);

            if (oldRecording == null)
            {
                return; // nothing published yet
            }

            ASP_Logging.LogStorageWarning($"Record [ID={recordId}] no longer has resolvable storage data - removing it from the published historical stream instead.");
            // StorageUpdate may be null, in which case no placeholder is added.
            Storage.StorageUpdate?.AddDeletedRecordPlaceholder(recordId, oldRecording);
        }
    }
}
