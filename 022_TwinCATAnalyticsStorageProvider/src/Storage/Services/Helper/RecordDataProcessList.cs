/*
 * Keeps the live recording processes in a concurrent map keyed by Guid. Create builds each
 * process, subscribes to its status, timestamp and done events, and passes status and timestamp
 * changes on as a single ListUpdateReceived event. When a process reports RecordingDone, it is
 * unsubscribed, closed and removed, and Removed is raised. Lookups work by key, by the fields of a
 * command, or by record ID; CancelAll stops every process and waits for the map to empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Storage.Process;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Storage.Services.Helper
{
    using System.Threading.Tasks;

    using TwinCAT.Analytics.StorageProvider.Logger;

    public class RecordDataProcessList
    {
        /// <summary>
        /// Keyed by the Guid passed to Create; entries leave only through RecordData_RecordingDone.
        /// </summary>
        private ConcurrentDictionary<Guid, RecordDataProcess> RecorderList
            = new ConcurrentDictionary<Guid, RecordDataProcess>();

        public event EventHandler<RecordDataItemUpdateEventArgs> ListUpdateReceived;

        /// <summary>
        /// Serializes ListUpdateReceived, so handlers run one at a time even when several processes
        /// report at once.
        /// </summary>
        private object listUpdateLock = new object();

        public IEnumerable<RecordDataProcess> Items => RecorderList.Values;

        /// <summary>
        /// Polls once a second, so the returned task completes only after every process has raised
        /// RecordingDone and been removed.
        /// </summary>
        public Task CancelAll()
        {
            return Task.Run( async () =>
                {
                    foreach (var process in RecorderList.Values)
                    {
                        process?.Stop();
                    }

                    while (RecorderList.Any())
                    {
                        await Task.Delay(1000);
                    }
                });
        }

        /// <summary>
        /// The key wins when set. Otherwise the first process matching Topic, Recorder and Alias is
        /// returned, also matched on RecordName when it is non-empty and on SymbolLayout when it is
        /// non-empty.
        /// </summary>
        public RecordDataProcess Find(TcIoTAlySPRecordData_Cmd cmd)
        {
            RecordDataProcess process = null;
            if (cmd.RecordDataKey != Guid.Empty)
            {
                process = Find(cmd.RecordDataKey);
            }

            if (process == null)
            {
                // For example, a command with a name but an empty SymbolLayout matches a process
                // of that name under any layout.
                if (cmd.RecordName != "")
                {
                    if (cmd.SymbolLayout != Guid.Empty)
                    {
                        process = RecorderList.Values.FirstOrDefault(r => r.Command.Topic == cmd.Topic &&
                            r.Command.Recorder == cmd.Recorder &&
                            r.SymbolLayout == cmd.SymbolLayout &&
                            r.Command.Alias == cmd.Alias &&
                            r.RecordName == cmd.RecordName);
                    }
                    else
                    {
                        process = RecorderList.Values.FirstOrDefault(r => r.Command.Topic == cmd.Topic &&
                            r.Command.Recorder == cmd.Recorder &&
                            r.Command.Alias == cmd.Alias &&
                            r.RecordName == cmd.RecordName);
                    }
                }
                else if (cmd.SymbolLayout != Guid.Empty)
                {
                    process = RecorderList.Values.FirstOrDefault(
                        r => r.Command.Topic == cmd.Topic &&
                            r.Command.Recorder == cmd.Recorder &&
                            r.SymbolLayout == cmd.SymbolLayout &&
                            r.Command.Alias == cmd.Alias);
                }
                else
                {
                    process = RecorderList.Values.FirstOrDefault(
                        r => r.Command.Topic == cmd.Topic &&
                            r.Command.Recorder == cmd.Recorder &&
                            r.Command.Alias == cmd.Alias);
                }
            }

            return process;
        }

        public RecordDataProcess Find(Guid recordDataGuid)
        {
            if (RecorderList.TryGetValue(recordDataGuid, out RecordDataProcess process))
            {
                return process;
            }

            return null;
        }

        /// <summary>
        /// Linear scan that returns the first process with that record ID; GetHistoricalDataProcess
        /// uses it to find a live recording.
        /// </summary>
        public RecordDataProcess Find(long recordID)
        {
            return RecorderList.Values.FirstOrDefault(r => r.RecordID == recordID);
        }

        public RecordDataProcess Create(ITcIoTCommunication communication, IDataStore store, TcIoTAlySPRecordData_Cmd cmd, Guid recordDataGuid)
        {
            RecordDataProcess process = new RecordDataProcess(communication, store, cmd, recordDataGuid);
            // Handlers are attached before the entry is added, so no event of a listed process
            // goes unobserved.
            process.StatusUpdate += ItemStatusupdated;
            process.TimestampUpdate += ItemTimestampUpdated;
            process.RecordingDone += RecordData_RecordingDone; ;
            // If the Guid is already present, TryAdd keeps the existing entry; the returned
            // process is then not stored, but Created is still raised.
            RecorderList.TryAdd(recordDataGuid, process);
            OnListUpdateReceived(Enums.RecordDataUpdateType.Created);
            return process;
        }

        public bool Start(Guid recordDataGuid)
        {
            RecordDataProcess process = Find(recordDataGuid);

            // An unknown key returns false without starting anything.
            return process != null && process.Start();
        }

        public void Stop(TcIoTAlySPRecordData_Cmd cmd)
        {
            RecordDataProcess process = Find(cmd);
            // A command that matches no process does nothing.
            process?.Stop();
        }

        public void Stop(Guid recordDataKey)
        {
            RecordDataProcess process = Find(recordDataKey);
            process?.Stop();
        }

        private void RecordData_RecordingDone(object sender, EventArgs e)
        {
            if (sender is RecordDataProcess process)
            {
                // Handlers are detached before Close, so nothing Close raises reaches the list's
                // update events.
                process.RecordingDone   -= RecordData_RecordingDone;
                process.StatusUpdate    -= ItemStatusupdated;
                process.TimestampUpdate -= ItemTimestampUpdated;

                process.Close();

                if (RecorderList.Any(s => s.Key == process.RecordDataGuid))
                {
                    // Removed is raised only when this call itself takes the entry out of the map;
                    // a failed removal is only logged.
                    if (RecorderList.TryRemove(process.RecordDataGuid, out RecordDataProcess removedProcess))
                    {
                        OnListUpdateReceived(Enums.RecordDataUpdateType.Removed);
                        return;
                    }
                    else
                    {
                        ASP_Logging.LogStorageDebug("Could not remove RecordDataProcess.");
                    }
                }
            }
        }

        protected void OnListUpdateReceived(Enums.RecordDataUpdateType type)
        {
            // Every kind of update (created, removed, status, timestamp) goes through this one
            // locked call.
            lock (this.listUpdateLock)
            {
              this.ListUpdateReceived?.Invoke(this, new RecordDataItemUpdateEventArgs(type));
            }
        }

        private void ItemStatusupdated(object sender, RecordDataProcess.StatusUpdateEventArgs e)
        {
            OnListUpdateReceived(Enums.RecordDataUpdateType.StatusUpdate);
        }

        private void ItemTimestampUpdated(object sender, RecordDataProcess.TimeStampUpdateEventArgs e)
        {
            OnListUpdateReceived(Enums.RecordDataUpdateType.TimestampUpdate);
        }

        public class RecordDataItemUpdateEventArgs : EventArgs
        {
            public RecordDataItemUpdateEventArgs(Enums.RecordDataUpdateType type)
            {
                Type = type;
            }

            public Enums.RecordDataUpdateType Type { get; }
        }
    }
}
