/*
 * Decodes a cleanup-control command from raw bytes on a background task and routes it by action to
 * configure, start, stop, update or delete a cleanup instance on one storage. Each handler first
 * settles the target storage: an explicit Storage, then the storage of the record data, then
 * whichever storage knows the cleanup key. For a record-scoped command it may instead push the
 * ring-buffer mode onto the live record and onto matching auto-start recordings and recording
 * templates, and it stops there when that sync succeeds. Otherwise RetainRecords master ids are
 * translated into ids on the target storage, and Dispatch sends the command over that storage's
 * cleanup channel, logging failures rather than throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class CleanupControlService
    {
        /// <summary>
        /// The auto-start handler and template manager are optional; when both are null, a
        /// ring-buffer sync only updates the record data itself.
        /// </summary>
        internal CleanupControlService(IStorageHandle storageHandler,
            IRecordDataMan recordDataMan,
            AutoStartRecordingHandler? autoStartHandler = null,
            IRecordTemplateMan? recordTemplateMan = null)
        {
            StorageHandler = storageHandler;
            RecordDataMan = recordDataMan;
            AutoStartHandler = autoStartHandler;
            RecordTemplateMan = recordTemplateMan;
        }

        IStorageHandle StorageHandler { get; }
        IRecordDataMan RecordDataMan { get; }
        AutoStartRecordingHandler? AutoStartHandler { get; }
        IRecordTemplateMan? RecordTemplateMan { get; }

        /// <summary>
        /// The parsed command is disposed when the task body ends. Exceptions raised before
        /// Dispatch, during parsing or storage resolution, are not caught here, so they fault the
        /// returned task.
        /// </summary>
        public Task Execute(byte[] data)
        {
            return Task.Run(() =>
            {
                using var cmdMsg = new TcIoTAlySPCleanupControl_Cmd(data);

                switch (cmdMsg.Action)
                {
                    case CleanupControlAction.Configure:
                        // Configure and Start share one resolution path; only the channel call
                        // passed in differs.
                        ExecuteConfigureOrStart(cmdMsg, (channel, c, info) => channel.SendConfigureCleanup(c, info));
                        break;
                    case CleanupControlAction.Start:
                        ExecuteConfigureOrStart(cmdMsg, (channel, c, info) => channel.SendStartCleanup(c, info));
                        break;
                    case CleanupControlAction.Stop:
                        ExecuteStop(cmdMsg);
                        break;
                    case CleanupControlAction.Update:
                        ExecuteUpdate(cmdMsg);
                        break;
                    case CleanupControlAction.Delete:
                        ExecuteDelete(cmdMsg);
                        break;
                    default:
                        ASP_Logging.LogServerWarning($"Cleanup control command ignored: unknown action [{cmdMsg.Action}].");
                        break;
                }
            });
        }

        void ExecuteStop(TcIoTAlySPCleanupControl_Cmd cmd)
        {
            // With record scope and a non-empty record data guid, that guid is the cleanup key,
            // the same key ExecuteConfigureOrStart assigns when it creates such an instance.
            var cleanupKey = cmd.Scope == CleanupScope.Record && cmd.RecordDataGuid != Guid.Empty ? cmd.RecordDataGuid : cmd.CleanupKey;

            if (!TryResolveStorage(cmd.Storage, cmd.Scope, cmd.RecordDataGuid, cleanupKey, out var storageGuid))
                return;

            Dispatch(storageGuid, cleanupKey, channel => channel.SendStopCleanup(cleanupKey));
        }

        void ExecuteDelete(TcIoTAlySPCleanupControl_Cmd cmd)
        {
            var cleanupKey = cmd.Scope == CleanupScope.Record && cmd.RecordDataGuid != Guid.Empty ? cmd.RecordDataGuid : cmd.CleanupKey;

            if (!TryResolveStorage(cmd.Storage, cmd.Scope, cmd.RecordDataGuid, cleanupKey, out var storageGuid))
                return;

            // If the existing instance targets a record that is still live, deleting means
            // resetting that record's ring buffer to CleanupMode.None with parameter 0 instead of
            // sending a delete. Dispatch only runs when that sync is not possible or reports
            // failure.
            if (TryResolveExistingTarget(storageGuid, cleanupKey, out var existingScope, out var existingTargetId))
            {
                if (existingScope == CleanupScope.Record
                    && StorageHandler.TryResolveRecordID_Master(storageGuid, existingTargetId, out var masterRecordId)
                    && SyncRingBufferToRecordSources(storageGuid, masterRecordId, CleanupMode.None, 0))
                    return;
            }

            Dispatch(storageGuid, cleanupKey, channel => channel.SendDeleteCleanup(cleanupKey));
        }

        void ExecuteUpdate(TcIoTAlySPCleanupControl_Cmd cmd)
        {
            // The key is written into the command itself because the whole command object is later
            // sent by SendUpdateCleanup.
            if (cmd.Scope == CleanupScope.Record && cmd.RecordDataGuid != Guid.Empty)
                cmd.CleanupKey = cmd.RecordDataGuid;

            if (!TryResolveStorage(cmd.Storage, cmd.Scope, cmd.RecordDataGuid, cmd.CleanupKey, out var storageGuid))
                return;

            if (TryResolveExistingTarget(storageGuid, cmd.CleanupKey, out var existingScope, out var existingTargetId))
            {
                // Same short-circuit as in delete, but the record gets the mode and parameter from
                // the update command.
                if (existingScope == CleanupScope.Record
                    && StorageHandler.TryResolveRecordID_Master(storageGuid, existingTargetId, out var masterRecordId)
                    && SyncRingBufferToRecordSources(storageGuid, masterRecordId, cmd.Mode, cmd.ModeParameter))
                    return;
            }

            cmd.RetainRecords = TranslateRetainRecords(storageGuid, cmd.RetainRecords);
            Dispatch(storageGuid, cmd.CleanupKey, channel => channel.SendUpdateCleanup(cmd, new CleanupInternalCmdInfo()));
        }

        /// <summary>
        /// Storage is resolved in a fixed order: explicit, then record data, then the cleanup key.
        /// Example: Storage empty, Scope Record, RecordDataGuid unknown to RecordDataMan;
        /// resolution falls through to the storage that holds the CleanupKey, and logs and fails
        /// only if none does.
        /// </summary>
        bool TryResolveStorage(Guid explicitStorage, CleanupScope scope, Guid recordDataGuid, Guid cleanupKey, out Guid storageGuid)
        {
            if (explicitStorage != Guid.Empty)
            {
                storageGuid = explicitStorage;
                return true;
            }

            if (scope == CleanupScope.Record && recordDataGuid != Guid.Empty
                && TryResolveStorageOnly(recordDataGuid, out storageGuid))
                return true;

            if (StorageHandler.TryResolveCleanupStorage(cleanupKey, out storageGuid))
                return true;

            ASP_Logging.LogServerWarning($"Cleanup control command ignored: could not resolve target storage (Storage empty, RecordDataGuid [{recordDataGuid}] unresolved, and CleanupKey [{cleanupKey}] is not known to any storage).");
            storageGuid = Guid.Empty;
            return false;
        }

        void ExecuteConfigureOrStart(TcIoTAlySPCleanupControl_Cmd cmd,
            Action<CleanupCommandChannel, TcIoTAlySPCleanupControl_Cmd, CleanupInternalCmdInfo> action)
        {
            Guid storageGuid;
            // -1 means no ring-buffer sync. Only the record-scope branches set a positive value.
            long masterRecordId = -1;

            if (cmd.Scope == CleanupScope.Record && cmd.RecordDataGuid != Guid.Empty)
            {
                // A record data guid wins over TargetID. The record's RecordID becomes both the
                // command target and the id the sync later matches against RecordData.RecordID.
                if (!TryResolveRecordTarget(cmd.RecordDataGuid, out storageGuid, out var recordId))
                    return;
                cmd.TargetID = recordId;
                cmd.CleanupKey = cmd.RecordDataGuid;
                masterRecordId = recordId;
            }
            else if (cmd.Scope == CleanupScope.Record && cmd.TargetID > 0)
            {
                // Here TargetID arrives as a master record id. It is kept for the sync and then
                // replaced in the command by the storage-local id.
                masterRecordId = cmd.TargetID;
                if (!TryResolveRecordTargetByMasterID(cmd.TargetID, out storageGuid, out var recordId))
                    return;
                cmd.TargetID = recordId;
            }
            else if (cmd.Scope == CleanupScope.Recording && cmd.TargetID > 0)
            {
                // Recording scope leaves masterRecordId at -1, so these commands are always
                // dispatched.
                if (!TryResolveRecordingTarget(cmd.TargetID, out storageGuid, out var recordingId))
                    return;
                cmd.TargetID = recordingId;
            }
            else
            {
                // This fallback uses cmd.Storage exactly as sent. The scope and target of the
                // existing instance overwrite those in the command, so a reconfigure keeps the
                // original target.
                if (cmd.CleanupKey != Guid.Empty
                    && TryResolveExistingTarget(cmd.Storage, cmd.CleanupKey, out var existingScope, out var existingTargetId))
                {
                    storageGuid = cmd.Storage;
                    cmd.Scope = existingScope;
                    cmd.TargetID = existingTargetId;
                    if (existingScope == CleanupScope.Record)
                        StorageHandler.TryResolveRecordID_Master(storageGuid, existingTargetId, out masterRecordId);
                }
                else
                {
                    ASP_Logging.LogServerWarning("Cleanup control command ignored: no target resolved (set RecordDataGuid, Scope+TargetID as a master record/recording id, or CleanupKey of an existing instance).");
                    return;
                }
            }

            // The resolved storage is written back so the command sent on the channel carries it.
            cmd.Storage = storageGuid;

            // A successful sync replaces the channel command entirely. A failed or partial sync
            // falls through to a normal dispatch.
            if (cmd.Scope == CleanupScope.Record && masterRecordId > 0
                && SyncRingBufferToRecordSources(storageGuid, masterRecordId, cmd.Mode, cmd.ModeParameter))
                return;

            cmd.RetainRecords = TranslateRetainRecords(storageGuid, cmd.RetainRecords);

            // The lambda captures the already mutated command, so the channel receives the
            // resolved Storage, Scope, TargetID, CleanupKey and translated RetainRecords.
            Dispatch(storageGuid, cmd.CleanupKey, channel => action(channel, cmd, new CleanupInternalCmdInfo()));
        }

        /// <summary>
        /// Unlike TryResolveRecordTarget, this does not require a store record id, because only the
        /// storage is needed.
        /// </summary>
        bool TryResolveStorageOnly(Guid recordDataGuid, out Guid storageGuid)
        {
            storageGuid = Guid.Empty;
            var record = RecordDataMan?.GetRecordData(recordDataGuid);
            if (record == null)
                return false;
            storageGuid = record.Cmd.Storage;
            return true;
        }

        bool TryResolveRecordTarget(Guid recordDataGuid, out Guid storageGuid, out long recordId)
        {
            storageGuid = Guid.Empty;
            recordId = -1;

            var record = RecordDataMan?.GetRecordData(recordDataGuid);
            if (record == null)
            {
                ASP_Logging.LogServerWarning($"Cleanup control command ignored: unknown RecordDataGuid [{recordDataGuid}].");
                return false;
            }
            // A non-positive RecordID is rejected because the record cannot be targeted before it
            // has one.
            if (record.RecordID <= 0)
            {
                ASP_Logging.LogServerWarning($"Cleanup control command ignored: record [{recordDataGuid}] has no store record id yet (still initializing).");
                return false;
            }

            storageGuid = record.Cmd.Storage;
            recordId = record.RecordID;
            return true;
        }

        bool TryResolveRecordTargetByMasterID(long recordID_Master, out Guid storageGuid, out long recordId)
        {
            if (!StorageHandler.TryResolveRecordID(recordID_Master, out storageGuid, out recordId))
            {
                ASP_Logging.LogServerWarning($"Cleanup control command ignored: unknown master record id [{recordID_Master}].");
                return false;
            }
            return true;
        }

        bool TryResolveRecordingTarget(long recordingID_Master, out Guid storageGuid, out long recordingId)
        {
            if (!StorageHandler.TryResolveRecordingID(recordingID_Master, out storageGuid, out recordingId))
            {
                ASP_Logging.LogServerWarning($"Cleanup control command ignored: unknown master recording id [{recordingID_Master}].");
                return false;
            }
            return true;
        }

        /// <summary>
        /// The result reports only whether the record data's own ring-buffer update succeeded.
        /// Auto-start and template updates are side effects that do not change the result. Any
        /// exception yields false, so callers fall back to dispatching the channel command.
        /// </summary>
        bool SyncRingBufferToRecordSources(Guid storageGuid, long recordId_Master, CleanupMode mode, long modeParameter)
        {
            try
            {
                // Records that are deleting, deleted or still initializing are skipped; the first
                // remaining record on the storage with the given id is used.
                var activeRecord = RecordDataMan?.GetAllRecordData()?.FirstOrDefault(r =>
                    r.Cmd != null && r.Cmd.Storage == storageGuid && r.RecordID == recordId_Master
                    && r.Status != RecordingState.Deleting && r.Status != RecordingState.Deleted && r.Status != RecordingState.Initializing);
                if (activeRecord?.Cmd == null)
                    return false;

                // The parameter is narrowed to int once, so the same value is written to the
                // record and compared against the auto-start and template commands.
                var param = (int)modeParameter;
                var recordUpdated = RecordDataMan.UpdateRecordDataRingBuffer(activeRecord.RecordDataGuid, mode, param);

                // Without either manager, there is nothing further to keep in step.
                if (AutoStartHandler == null && RecordTemplateMan == null)
                    return recordUpdated;

                // Only the first auto-start recording with the same recording identity is
                // considered. It is updated only when its mode or parameter differ, which avoids
                // needless writes and log entries.
                var autoStart = AutoStartHandler?.AutoStartRecordings.Values.FirstOrDefault(a => a.Cmd.MatchesRecordingIdentity(activeRecord.Cmd));
                if (autoStart != null && (autoStart.Cmd.RingBuffer != mode || autoStart.Cmd.RingBufferParameter != param))
                {
                    var updatedCmd = autoStart.Cmd.Copy();
                    updatedCmd.RingBuffer = mode;
                    updatedCmd.RingBufferParameter = param;
                    AutoStartHandler.UpdateAutoStartRecording(autoStart.AutoStartGuid, updatedCmd);
                    ASP_Logging.LogServerInfo($"Cleanup control command: synced RingBuffer [{mode}/{param}] onto AutoStart Recording [{autoStart.AutoStartGuid}].");
                }

                // Templates follow the same rule. The existing template comment is passed back so
                // that updating the ring buffer does not change it.
                var template = RecordTemplateMan?.RecordingTemplates.Values.FirstOrDefault(t => t.RecordingCmd.MatchesRecordingIdentity(activeRecord.Cmd));
                if (template != null && (template.RecordingCmd.RingBuffer != mode || template.RecordingCmd.RingBufferParameter != param))
                {
                    var updatedCmd = template.RecordingCmd.Copy();
                    updatedCmd.RingBuffer = mode;
                    updatedCmd.RingBufferParameter = param;
                    RecordTemplateMan.UpdateOrAddRecordingTemplate(template.RecordingTemplateGuid, updatedCmd, template.Comment);
                    ASP_Logging.LogServerInfo($"Cleanup control command: synced RingBuffer [{mode}/{param}] onto RecordingTemplate [{template.RecordingTemplateGuid}].");
                }

                return recordUpdated;
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerWarning($"Cleanup control command: error syncing RingBuffer onto AutoStart/RecordingTemplate: {ex.Message}.");
                return false;
            }
        }

        /// <summary>
        /// Null yields an empty list rather than null. Order and duplicates are kept. Example: [10,
        /// 11, 12], where 10 maps to slave id 3 on the target, 11 is unknown and 12 lives on
        /// another storage, gives [3], with two warnings logged.
        /// </summary>
        List<long> TranslateRetainRecords(Guid storageGuid, List<long>? masterRecordIds)
        {
            var result = new List<long>();
            if (masterRecordIds == null)
                return result;

            foreach (var masterId in masterRecordIds)
            {
                if (!StorageHandler.TryResolveRecordID(masterId, out var resolvedStorage, out var slaveRecordId))
                {
                    ASP_Logging.LogServerWarning($"Cleanup control command: RetainRecords entry [{masterId}] is unknown - dropped.");
                    continue;
                }

                if (resolvedStorage != storageGuid)
                {
                    ASP_Logging.LogServerWarning($"Cleanup control command: RetainRecords entry [{masterId}] belongs to a different storage [{resolvedStorage}] than the target [{storageGuid}] - dropped.");
                    continue;
                }

                result.Add(slaveRecordId);
            }

            return result;
        }

        /// <summary>
        /// On failure the outputs are Record and -1; callers check the return value before using
        /// them.
        /// </summary>
        bool TryResolveExistingTarget(Guid storageGuid, Guid cleanupKey, out CleanupScope scope, out long targetId)
        {
            scope = CleanupScope.Record;
            targetId = -1;

            var channel = StorageHandler.GetCleanupChannel(storageGuid);
            if (channel == null || !channel.TryGetDesc(cleanupKey, out var desc) || desc == null)
                return false;

            scope = desc.Scope;
            targetId = desc.TargetID;
            return true;
        }

        /// <summary>
        /// An unknown or offline storage is logged as a cleanup-specific error tagged with storage
        /// and key. Exceptions from the channel action are logged and not rethrown.
        /// </summary>
        void Dispatch(Guid storageGuid, Guid cleanUpKey, Action<CleanupCommandChannel> action)
        {
            try
            {
                var channel = StorageHandler.GetCleanupChannel(storageGuid);
                if (channel == null)
                {
                    ASP_Logging.LogCleanupSpecificError($"Cleanup control command ignored: storage [{storageGuid}] is unknown or offline (CleanUpKey={cleanUpKey}).", storageGuid, cleanUpKey);
                    return;
                }
                action(channel);
            }
            catch(Exception ex)
            {
                ASP_Logging.LogServerError("CleanupControl: " + ex.Message, ex.StackTrace);
            }
        }
    }
}
