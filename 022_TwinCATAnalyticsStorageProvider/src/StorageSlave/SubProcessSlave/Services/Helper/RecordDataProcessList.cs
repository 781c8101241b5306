/*
 * Keeps every running RecordDataProcess in a concurrent dictionary keyed by its record-data GUID,
 * and turns the events of each process into one list-level ListUpdateReceived event. Create
 * builds, subscribes and registers a process, while Start, Stop and UpdateRingBuffer look a
 * process up and forward the call to it. A process leaves the list when its RecordingDone event
 * closes and removes it, or when CancelAll force-closes what remains after its timeout. Changes to
 * membership or to ring-buffer settings raise Changed_addedOrRemoved.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Process;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.IoT.Definition;

using RecordDataUpdateType = TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums.RecordDataUpdateType;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper
{
    /// <summary> 
    /// Super dumm class to get the ability to store all necassary record info to one place so they can be 
    /// provided via TCIOT to other clients
    /// </summary>
    public class RecordDataProcessList
    {
        #region Construction

        /// <summary>
        /// Keyed by RecordDataGuid. The concurrent dictionary lets handlers running on recording
        /// threads remove entries while other threads add, look up or enumerate.
        /// </summary>
        private ConcurrentDictionary<Guid, RecordDataProcess> RecorderList = new ConcurrentDictionary<Guid, RecordDataProcess>();

        #endregion Construction

        #region Properties

        /// <summary>
        /// ConcurrentDictionary.Values copies the current values, so callers enumerate a snapshot
        /// that later additions or removals do not change.
        /// </summary>
        public IEnumerable<RecordDataProcess> Items => RecorderList.Values;

        /// <summary>
        /// List of RecordIDs of all currently active recordings (RecordID > 0).
        /// </summary>
        public IReadOnlyCollection<long> ActiveRecordIDs =>
            RecorderList.Values.Where(r => r.RecordID > 0).Select(r => r.RecordID).ToList();

        #endregion Properties

        #region Methods

        /// <summary>
        /// Cancels all recordings and waits for them to finish closing.
        /// Recordings still open after the timeout are closed forcibly.
        /// </summary>
        public Task CancelAll(int timeoutMs = 30000)
        {
            // Stops every recording, then polls once a second while RecordData_RecordingDone
            // empties the dictionary. With the default 30000 ms the loop makes at most 30 polls.
            // Because elapsed counts only the delays, the real wait can be longer. A timeoutMs of
            // zero or less skips waiting and force-closes at once.
            return Task.Run(async () =>
            {
                // Tell every recording to stop
                foreach (var recording in RecorderList.Values)
                {
                    // Stop only asks the recording to finish. Its entry is removed later, when its
                    // RecordingDone event reaches the handler below.
                    recording?.Stop();
                }

                // Wait until all recordings are closed (RecordingDone handler removes them)
                var elapsed = 0;
                while (RecorderList.Any() && elapsed < timeoutMs)
                {
                    await Task.Delay(1000);
                    elapsed += 1000;
                }

                if (RecorderList.Any())
                {
                    ASP_Logging.LogStorageWarning($"CancelAll timeout reached. Force-closing {RecorderList.Count} remaining recording(s).");

                    // ToList takes a snapshot, so a late RecordingDone that removes an entry does
                    // not disturb the loop. A failing Close is logged and the remaining recordings
                    // are still closed.
                    foreach (var item in RecorderList.Values.ToList())
                    {
                        try
                        {
                            item.Close();
                        }
                        catch (Exception ex)
                        {
                            ASP_Logging.LogStorageWarning($"Error force-closing recording ({item.RecordDataGuid}): {ex.Message}");
                        }
                    }

                    // Clear drops the entries without going through RecordData_RecordingDone, so
                    // one Changed_addedOrRemoved is raised here for the whole batch.
                    RecorderList.Clear();
                    OnListUpdateReceived(RecordDataUpdateType.Changed_addedOrRemoved);
                }
            });
        }

        /// <summary>
        /// Resolves a command to a running recording, first by RecordDataKey when it is not empty.
        /// If that fails, it matches Topic, Recorder and Alias, adding RecordName when it is not ""
        /// and SymbolLayout when it is not Guid.Empty. For example, a command with an empty key,
        /// name and layout matches any recorder with the same Topic, Recorder and Alias. Returns
        /// null when nothing matches.
        /// </summary>
        public RecordDataProcess Find(TcIoTAlySPRecordData_Cmd cmd)
        {
            RecordDataProcess recorder = null;

            if(cmd.RecordDataKey != Guid.Empty)
            {
                // first check, if we have the key from our instance, or an error happens and the key is on client already, but not in here
                recorder = Find(cmd.RecordDataKey);
            }

            if (recorder == null)
            {
                // when search with key failed or key has not been transfered, use filter props
                if (cmd.RecordName != "")
                {
                    if (cmd.SymbolLayout != Guid.Empty)
                    {
                        // When several recorders match, FirstOrDefault returns whichever the
                        // dictionary yields first, which is not a defined order.
                        recorder = RecorderList.Values.FirstOrDefault(r => r.Command.Topic == cmd.Topic &&
                                                                      r.Command.Recorder == cmd.Recorder &&
                                                                      r.SymbolLayout == cmd.SymbolLayout &&
                                                                      r.Command.Alias == cmd.Alias &&
                                                                      r.RecordName == cmd.RecordName);
                    }
                    else
                    {
                        recorder = RecorderList.Values.FirstOrDefault(r => r.Command.Topic == cmd.Topic &&
                                                                      r.Command.Recorder == cmd.Recorder &&
                                                                      r.Command.Alias == cmd.Alias &&
                                                                      r.RecordName == cmd.RecordName);
                    }
                }
                else
                {
                    if (cmd.SymbolLayout != Guid.Empty)
                    {
                        recorder = RecorderList.Values.FirstOrDefault(r => r.Command.Topic == cmd.Topic &&
                                                                      r.Command.Recorder == cmd.Recorder &&
                                                                      r.SymbolLayout == cmd.SymbolLayout &&
                                                                      r.Command.Alias == cmd.Alias);
                    }
                    else
                    {
                        recorder = RecorderList.Values.FirstOrDefault(r => r.Command.Topic == cmd.Topic &&
                                                                      r.Command.Recorder == cmd.Recorder &&
                                                                      r.Command.Alias == cmd.Alias);
                    }
                }
            }

            return recorder;
        }

        /// <summary>
        /// Returns null when the GUID is not registered.
        /// </summary>
        public RecordDataProcess Find(Guid recordDataGuid)
        {
            _ = RecorderList.TryGetValue(recordDataGuid, out var retVal);
            return retVal;
        }

        /// <summary>
        /// A linear scan for the first process with this RecordID. An ID of zero or less can match
        /// recordings that ActiveRecordIDs leaves out.
        /// </summary>
        public RecordDataProcess Find(long recordID)
        {
            return RecorderList.Values.FirstOrDefault(r => r.RecordID == recordID);
        }

        /// <summary>
        /// Builds a process for a new recording and registers it under recordDataGuid without
        /// starting it; Start does that. Returns null if the GUID is already registered.
        /// </summary>
        public RecordDataProcess Create(ITcIoTCommunication communication, IDataStore store, TcIoTAlySPRecordData_Cmd cmd, Guid recordDataGuid, 
                                        ProviderSetting.DebugLogmodes debugLogMode,
                                        Action<long, bool> onRecordIdAssigned = null,
                                        TcIoTAlySPRecordSourceMetadata sourceMetadata = null,
                                        Action<long, long> onRecordingReplaced = null)
        {
            // Combined callback: invoke external callback (for status update) and trigger list refresh
            Action<long, bool> combinedCallback = (recordId, isRepeat) =>
            {
                // Wrapping the caller's callback makes each record-ID assignment also raise a list
                // update.
                onRecordIdAssigned?.Invoke(recordId, isRepeat);
                OnListUpdateReceived(RecordDataUpdateType.Changed_addedOrRemoved);
            };

            RecordDataProcess process = new RecordDataProcess(communication, store, cmd, recordDataGuid, debugLogMode, combinedCallback, sourceMetadata, onRecordingReplaced);
            process.StatusUpdate += ItemStatusupdated;
            process.TimestampUpdate += ItemTimestampUpdated;
            process.RecordingDone += RecordData_RecordingDone;

            // If another process already holds this GUID, the new one is detached from all three
            // handlers and discarded. Otherwise its RecordingDone would later remove the existing
            // entry under the same key.
            if (!RecorderList.TryAdd(recordDataGuid, process))
            {
                // defensive cleanup when TryAdd failed after subscribing handlers
                process.StatusUpdate -= ItemStatusupdated;
                process.TimestampUpdate -= ItemTimestampUpdated;
                process.RecordingDone -= RecordData_RecordingDone;
                return null;
            }

            OnListUpdateReceived(RecordDataUpdateType.Changed_addedOrRemoved);

            return process;
        }

        /// <summary>
        /// Returns false for an unknown GUID, otherwise the result of the process's own Start.
        /// </summary>
        public bool Start(Guid recordDataGuid)
        {
            var recorder = Find(recordDataGuid);

            if (recorder != null)
            {
                return recorder.Start();
            }

            return false;
        }

        /// <summary>
        /// Raises Changed_addedOrRemoved only when the process exists and accepts the new mode and
        /// parameter. Otherwise it returns false without an event.
        /// </summary>
        public bool UpdateRingBuffer(Guid recordDataGuid, CleanupMode ringBufferMode, int ringBufferParameter)
        {
            var recorder = Find(recordDataGuid);

            if (recorder == null || !recorder.UpdateRingBuffer(ringBufferMode, ringBufferParameter))
                return false;

            OnListUpdateReceived(RecordDataUpdateType.Changed_addedOrRemoved);
            return true;
        }

        /// <summary>
        /// Both Stop overloads do nothing for an unknown recording. A found entry stays in the list
        /// until its RecordingDone event arrives.
        /// </summary>
        public void Stop(TcIoTAlySPRecordData_Cmd cmd)
        {
            var recorder = Find(cmd);
            recorder?.Stop();
        }

        public void Stop(Guid recordDataKey)
        {
            var recorder = Find(recordDataKey);
            recorder?.Stop();
        }

        /// <summary>
        /// Detaches the handlers first, so a closing recorder raises no further list events, then
        /// closes it. The finally removes the entry even when Close throws. TryRemove fails when
        /// CancelAll has already cleared the list, which is logged only at debug level.
        /// </summary>
        private void RecordData_RecordingDone(object sender, EventArgs e)
        {
            if (sender is RecordDataProcess recorder)
            {
                recorder.RecordingDone -= RecordData_RecordingDone;
                recorder.StatusUpdate -= ItemStatusupdated;
                recorder.TimestampUpdate -= ItemTimestampUpdated;

                try
                {
                    recorder.Close();
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogStorageWarning($"Error closing recording ({recorder.RecordDataGuid}) in RecordingDone handler: {ex.Message}");
                }
                finally
                {
                    if (RecorderList.TryRemove(recorder.RecordDataGuid, out var removed))
                    {
                        OnListUpdateReceived(RecordDataUpdateType.Changed_addedOrRemoved);
                    }
                    else
                    {
                        ASP_Logging.LogStorageDebug($"Could not remove RecordDataProcess ({recorder.RecordDataGuid}).");
                    }
                }
            }
        }

        /// <summary>
        /// Status and timestamp changes of a single item are forwarded as list updates of the
        /// matching type, without naming which item changed.
        /// </summary>
        private void ItemStatusupdated(object sender, RecordDataProcess.StatusUpdateEventArgs e)
        {
            OnListUpdateReceived(RecordDataUpdateType.statusUpdate);
        }

        private void ItemTimestampUpdated(object sender, RecordDataProcess.TimeStampUpdateEventArgs e)
        {
            OnListUpdateReceived(RecordDataUpdateType.timestampUpdate);
        }

        public event EventHandler<RecordDataItemUpdateEventArgs> ListUpdateReceived;
        /// <summary>
        /// Serializes event raising, so this list never invokes subscribers concurrently. Handlers
        /// run while the lock is held, so a slow subscriber delays every other raiser. A handler
        /// that raises another update on the same thread re-enters the lock.
        /// </summary>
        private object listUpdateLock = new Object();
        protected void OnListUpdateReceived(RecordDataUpdateType type)
        {
            lock(listUpdateLock)
            {
                this.ListUpdateReceived?.Invoke(this, new RecordDataItemUpdateEventArgs(type));
            }
        }

        /// <summary>
        /// Carries only the kind of change, not the item it concerns.
        /// </summary>
        public class RecordDataItemUpdateEventArgs : EventArgs
        {
            public RecordDataItemUpdateEventArgs(RecordDataUpdateType type)
            {
                this.Type = type;
            }

            public RecordDataUpdateType Type { get; }
        }

        #endregion Methods
    }
}
