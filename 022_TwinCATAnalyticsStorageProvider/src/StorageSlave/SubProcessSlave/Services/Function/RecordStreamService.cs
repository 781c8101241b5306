/*
 * Handles record data commands: Start, Stop and Update. Start builds a RecordDataProcess in the
 * shared RecordDataProcessList with its own MQTT connection and store instance. Recordings start
 * at once if storage is connected; otherwise they start when Storage raises ConnectionEstablished.
 * Starts go through a shared throttle. A ring buffer mode on a record is enforced by a coupled
 * cleanup, sent through CleanupSlave_Controller and keyed by the record's RecordDataGuid. That
 * cleanup is created when a recording starts or an Update attaches one, and deleted on a repeat,
 * on RecordingDone or on unattach. When a repetition replaces a recording, Recording-scope
 * cleanups on the old id are copied to the new one. Dispose must be called to unhook the storage
 * event.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Process;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Function
{
    internal class RecordStreamService : IDisposable
    {
        private const int MaxConcurrentStarts = 5;
        private const int StartThrottleStaggerMs = 500;

        /// <summary>
        /// Shared by Execute and OnStorageConnectionEstablished, so both paths count against the
        /// same five permits.
        /// </summary>
        private readonly SemaphoreSlim _startThrottle = new SemaphoreSlim(MaxConcurrentStarts, MaxConcurrentStarts);

        internal RecordStreamService(InternalCommunication.SlaveComm_Client internalComm,
                                     TwinCAT.Analytics.StorageProvider.Storage.DataStore store,
                                     RecordDataProcessList recorderList,
                                     CleanupSlave_Controller cleanupController,
                                     ProviderSetting.DebugLogmodes debugLogmodes,
                                     bool crypted = false)
        {
            Storage = store;
            // Subscribed for the service's lifetime; Dispose removes the handler so the DataStore
            // does not keep this service alive.
            Storage.ConnectionEstablished += OnStorageConnectionEstablished;
            InternalComm = internalComm;
            RecorderList = recorderList;
            CleanupController = cleanupController;
            debugLogMode = debugLogmodes;
            Crypted = crypted;
        }

        private InternalCommunication.SlaveComm_Client InternalComm { get; }
        private RecordDataProcessList RecorderList { get; }
        private CleanupSlave_Controller CleanupController { get; }
        private bool Crypted { get; set; }
        private ProviderSetting.DebugLogmodes debugLogMode { get; set; }
        private TwinCAT.Analytics.StorageProvider.Storage.DataStore Storage { get; set; }

        /// <summary>
        /// Everything runs on a pool task. Any exception is caught and logged at the end, so the
        /// returned task never faults. A RecordMode other than Start, Stop or Update does nothing.
        /// </summary>
        public System.Threading.Tasks.Task Execute(TcIoTAlySPRecordData_Cmd cmd, string communicationSettings, System.Guid recordDataGuid, TcIoTAlySPRecordSourceMetadata sourceMetadata = null)
        {
            return Task.Run(async () =>
            {
                try
                {
                    if (cmd.Recording == RecordMode.Start)
                    {
                        // A Guid.Empty recordDataGuid skips the duplicate check, so such starts
                        // are never rejected here.
                        if (recordDataGuid != Guid.Empty && RecorderList.Find(recordDataGuid) != null)
                        {
                            ASP_Logging.LogStorageSpecificWarning($"Recording [{cmd.Alias}] with RecordDataGuid {recordDataGuid} is already running. Duplicate start request ignored.",
                                                                  Storage?.StorageGuid ?? Guid.Empty);
                            return;
                        }

                        TwinCAT.IoT.Definition.ITcIoTCommunication newCommunication = null;
                        TwinCAT.Analytics.StorageProvider.Storage.IDataStore newStore = null;
                        RecordDataProcess recorder = null;
                        try
                        {
                            // A null or empty per-command settings string falls back to the
                            // slave's internal communication settings.
                            var settingsString = string.IsNullOrEmpty(communicationSettings) ? InternalComm.CommunicationSettings : communicationSettings;
                            newCommunication = new TcIoTCommunication_MQTT(ASPMqttConnectionSettings.FromString(settingsString));
                            var store = Storage;
                            // Each recording gets its own store instance, labelled with its guid,
                            // separate from the shared Storage.
                            newStore = store.CreateNewInstance($"RecordService: {recordDataGuid}");

                            // The ring buffer is read when the record starts, so one attached by
                            // a later Update is followed too. On a repeat, the previous coupled
                            // cleanup is deleted first; the new one reuses the key recordDataGuid.
                            Action<long, bool> onRecordingStarted = (recordId, isRepeat) =>
                            {
                                if (cmd.RingBuffer == CleanupMode.None)
                                {
                                    return;
                                }
                                if (isRepeat)
                                {
                                    CleanupController?.SendDeleteCleanup(recordDataGuid);
                                }
                                StartCoupledCleanup(cmd, recordDataGuid, recordId);
                            };

                            // Passed to the process so cleanups bound to a replaced historical
                            // recording id follow the new id.
                            Action<long, long> onRepetitionReplaced = (oldHistoricalId, newHistoricalId) => ReplicateRecordingScopeCleanups(oldHistoricalId, newHistoricalId);

                            recorder = RecorderList.Create(
                                newCommunication,
                                newStore,
                                cmd,
                                recordDataGuid,
                                debugLogMode,
                                onRecordingStarted,
                                sourceMetadata,
                                onRepetitionReplaced);

                            // Create returned no process, so nothing owns the new connection and
                            // store; they are released here before returning.
                            if (recorder == null)
                            {
                                ((IDisposable)newCommunication)?.Dispose();
                                newStore?.Disconnect();
                                return;
                            }

                            // When the recording finishes, its coupled cleanup is removed under
                            // the same recordDataGuid key.
                            recorder.RecordingDone += (sender, args) =>
                            {
                                if (cmd.RingBuffer != CleanupMode.None)
                                {
                                    CleanupController?.SendDeleteCleanup(recordDataGuid);
                                }
                            };

                            // Connected storage starts the recording now, subject to the throttle.
                            // A false result becomes an exception, which the outer catch logs.
                            if (Storage.StorageStatus == TwinCAT.Analytics.StorageProvider.Storage.eStorageStatus.Connected)
                            {
                                if (!await StartRecordingThrottled(recordDataGuid))
                                {
                                    throw new Exception($"Start recording of [{cmd.Topic}] failed.");
                                }
                            }
                            else
                            {
                                // Storage not yet connected - recording will start once storage connects via ConnectionEstablished event
                                ASP_Logging.LogStorageWarning($"Recording [{cmd.Alias}] created, but storage source is not reachable. Waiting for storage to connect.");
                            }
                        }
                        catch (Exception)
                        {
                            // Once Create has returned a process, that process owns the connection
                            // and store, so they are only released here when no process exists.
                            if (recorder == null)
                            {
                                ((IDisposable)newCommunication)?.Dispose();
                                newStore?.Disconnect();
                            }
                            throw;
                        }
                    }
                    else if (cmd.Recording == RecordMode.Stop)
                    {
                        // With a guid, the lookup uses the guid; otherwise the process is matched
                        // from the command. An unknown recording makes Stop a no-op.
                        RecordDataProcess stopCandidate = recordDataGuid != Guid.Empty ?
                            RecorderList.Find(recordDataGuid) :
                            RecorderList.Find(cmd);
                        if (stopCandidate != null)
                        {
                            RecorderList.Stop(stopCandidate.RecordDataGuid);
                        }
                    }
                    else if (cmd.Recording == RecordMode.Update)
                    {
                        RecordDataProcess update = recordDataGuid != Guid.Empty ?
                            RecorderList.Find(recordDataGuid) :
                            RecorderList.Find(cmd);
                        if (update == null)
                        {
                            ASP_Logging.LogStorageDebug($"RecordData Update ignored: record [{recordDataGuid}] unknown.", "");
                        }
                        else
                        {
                            // Read before UpdateRingBuffer, so the unattach branch can tell
                            // whether a coupled cleanup existed before this update.
                            var previousMode = update.Command.RingBuffer;
                            if (RecorderList.UpdateRingBuffer(update.RecordDataGuid, cmd.RingBuffer, cmd.RingBufferParameter))
                            {
                                if (cmd.RingBuffer != CleanupMode.None)
                                {
                                    // The coupled cleanup targets the store record id, so it can
                                    // only be created once the record has an id greater than zero.
                                    if (update.RecordID > 0)
                                    {
                                        StartCoupledCleanup(cmd, update.RecordDataGuid, update.RecordID);
                                    }
                                    else
                                    {
                                        ASP_Logging.LogStorageWarning($"RecordData Update: cannot attach/update the coupled cleanup of record [{update.RecordDataGuid}] - its store record id is not assigned yet.");
                                    }
                                }
                                else if (previousMode != CleanupMode.None)
                                {
                                    // Unattach: drop the record's coupled controller.
                                    CleanupController?.SendDeleteCleanup(update.RecordDataGuid);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logged as a server error. For Start, this includes failures that the inner
                    // catch rethrew after its own resource release.
                    ASP_Logging.LogServerError("RecordData: " + ex.Message, ex.StackTrace);
                }
            });
        }

        /// <summary>
        /// Waits for one of five permits, then starts the recording synchronously. The permit is
        /// not held for the start's duration.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> StartRecordingThrottled(System.Guid recordDataGuid)
        {
            await _startThrottle.WaitAsync();
            // Each permit returns 500 ms after it was taken, whatever Start does. So at most five
            // starts begin in any 500 ms window. For example, a sixth start waits until the first
            // permit's delay ends.
            _ = Task.Delay(StartThrottleStaggerMs).ContinueWith(_ => _startThrottle.Release());
            return RecorderList.Start(recordDataGuid);
        }

        /// <summary>
        /// Runs off the event thread. It starts every recording still in Not_Initialized, one after
        /// another, each through the throttle. A failed start is logged and the loop goes on to the
        /// next recording.
        /// </summary>
        private void OnStorageConnectionEstablished(object sender, EventArgs evt)
        {
            Task.Run(async () =>
            {
                try
                {
                    foreach (RecordDataProcess recording in RecorderList.Items.Where(s => s.Status == RecordingState.Not_Initialized))
                    {
                        if (!await StartRecordingThrottled(recording.RecordDataGuid))
                        {
                            ASP_Logging.LogServerError($"start recording of [{recording.Command.Topic}] failed");
                        }
                    }
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("OnStorageConnectionEstablished: " + ex.Message, ex.StackTrace);
                }
            });
        }

        /// <summary>
        /// Does nothing when no cleanup controller was given. The cleanup uses the record's guid as
        /// its key, Record scope, and the store record id as target. It takes the command's ring
        /// buffer mode and parameter, and a check interval of 10 s, which is 10000 ms.
        /// </summary>
        private void StartCoupledCleanup(TcIoTAlySPRecordData_Cmd cmd, Guid recordDataGuid, long recordId)
        {
            if (CleanupController == null)
            {
                return;
            }

            var cleanupCmd = new TcIoTAlySPCleanupControl_Cmd()
            {
                CleanupKey   = recordDataGuid,
                Mode         = cmd.RingBuffer,
                ModeParameter = cmd.RingBufferParameter,
                Scope        = CleanupScope.Record,
                TargetID     = recordId,
                CheckInterval = (int)TimeSpan.FromSeconds(10).TotalMilliseconds
            };

            CleanupController.SendStartCleanup(cleanupCmd, new CleanupInternalCmdInfo());
        }

        /// <summary>
        /// Unhooks the storage event first, so no new throttled start runs after the semaphore is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            this.Storage.ConnectionEstablished -= OnStorageConnectionEstablished;
            _startThrottle.Dispose();
        }

        /// <summary>
        /// Each Recording-scope cleanup description targeting oldHistoricalId is copied, with every
        /// listed setting, to target newHistoricalId. The originals are not deleted here.
        /// </summary>
        private void ReplicateRecordingScopeCleanups(long oldHistoricalId, long newHistoricalId)
        {
            if (CleanupController == null)
            {
                return;
            }

            foreach (var desc in CleanupController.Descriptions
                .Where(d => d.Scope == CleanupScope.Recording && d.TargetID == oldHistoricalId))
            {
                // A fresh key makes the replica a separate cleanup instead of replacing the
                // original under the same key.
                var replicaKey = System.Guid.NewGuid();
                var replicaCmd = new TcIoTAlySPCleanupControl_Cmd()
                {
                    CleanupKey    = replicaKey,
                    Mode          = desc.Mode,
                    ModeParameter = desc.ModeParameter,
                    CheckInterval = desc.CheckInterval,
                    ReferenceTime = desc.ReferenceTime,
                    Lifetime      = desc.Lifetime,
                    AutoStart     = desc.AutoStart,
                    Alias         = desc.Alias,
                    Scope         = CleanupScope.Recording,
                    TargetID      = newHistoricalId
                };

                CleanupController.SendStartCleanup(replicaCmd, new CleanupInternalCmdInfo());
                ASP_Logging.LogStorageInfo(
                    $"Replicated Recording cleanup ({desc.CleanupKey}) for Recording ({oldHistoricalId}) " +
                    $"to new Recording cleanup ({replicaCmd.CleanupKey}) for Recording ({newHistoricalId}).");
            }
        }

    }
}
