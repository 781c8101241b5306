/*
 * Publishes the set of ongoing recordings over the internal slave connection. Change events from
 * the recording list only set pending flags under a lock. The background loop started by Start
 * wakes when the update interval elapses or an urgent signal arrives, takes the highest-priority
 * pending flag, and sends one of two things: the full current list, or a status or timestamp
 * update built from the last list it sent. Stop cancels and disposes what Start creates, and Start
 * recreates the token source and semaphores, so the pair can run again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Process;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Provider
{
    internal class ProvideOnGoingRecordings : IProviderService
    {
        private readonly object _flagLock = new object();
        /// <summary>
        /// Snapshot of the last list sent in full, keyed by RecordDataGuid. Status and timestamp
        /// sends reuse its entries rather than the current RecordingList, so they never add or drop
        /// recordings.
        /// </summary>
        private ConcurrentDictionary<Guid, RecordDataProcess> LastRecordDataProcessList;
        private CancellationTokenSource cancelTokenSource;
        private CancellationToken cancelToken;
        /// <summary>
        /// Loop period in milliseconds, never below MinRecordDataDescUpdateIntervalMs; e.g. asking
        /// for 0 yields that minimum.
        /// </summary>
        private long _recordDataDesc_UpdateInterval;
        private SemaphoreSlim _LastRecordDataProcessList_Lock;

        /// <summary>
        /// Pending-work flags set by the event handler and Reload and consumed by the loop; every
        /// read-and-clear that must agree happens under _flagLock.
        /// </summary>
        private volatile bool _hasPendingTimestampUpdate;
        private volatile bool _hasPendingStatusUpdate;
        private volatile bool _hasPendingListUpdate;
        private volatile Enums.RecordDataUpdateType _pendingListUpdateType = Enums.RecordDataUpdateType.unspecified;

        private Task _updateTask;
        /// <summary>
        /// Maximum count of 1, so several urgent requests before the loop wakes collapse into one
        /// extra cycle.
        /// </summary>
        private SemaphoreSlim _urgentSignal;

        public ProvideOnGoingRecordings(    SlaveComm_Client internalComm, 
                                            RecordDataProcessList recordDataProcesses,
                                            long recordDataDesc_UpdateInterval = Settings.ASPConfigSettings_V2.DefaultRecordDataDescUpdateIntervalMs)
        {
            InternalComm                 = internalComm;
            RecordingList                = recordDataProcesses;
            _recordDataDesc_UpdateInterval = Math.Max(recordDataDesc_UpdateInterval, Settings.ASPConfigSettings_V2.MinRecordDataDescUpdateIntervalMs);
        }
        private SlaveComm_Client InternalComm { get; }
        public RecordDataProcessList RecordingList { get; }

        public event EventHandler<SlaveProviderErrorEventArgs> ProviderError;

        public void Start()
        {
            InternalComm.ConnectionEstablished += Communication_ConnectionEstablished;
            InternalComm.ConnectionClosed += Communication_ConnectionClosed;

            // Kept across Stop and Start, so status and timestamp sends after a restart still have
            // the last sent list.
            if (LastRecordDataProcessList == null)
            {
                LastRecordDataProcessList = new ConcurrentDictionary<Guid, RecordDataProcess>();
            }

            RecordingList.ListUpdateReceived += RecordDataUpdate;

            cancelTokenSource?.Dispose();
            cancelTokenSource = new CancellationTokenSource();
            cancelToken       = cancelTokenSource.Token;

            _LastRecordDataProcessList_Lock = new SemaphoreSlim(1, 1);
            _urgentSignal                    = new SemaphoreSlim(0, 1);

            // The loop uses cancelToken and both semaphores, so it starts only after they exist.
            _updateTask = Task.Run(ProcessUpdatesAsync, cancelToken);
        }

        public void Stop()
        {
            InternalComm.ConnectionEstablished -= Communication_ConnectionEstablished;
            InternalComm.ConnectionClosed -= Communication_ConnectionClosed;

            RecordingList.ListUpdateReceived -= RecordDataUpdate;

            // Cancelling also aborts a pending WaitAsync; the extra release covers a loop that is
            // not currently waiting, so its next wait returns at once.
            cancelTokenSource.Cancel();
            TrySignalUrgent();

            // Waits without a timeout so the semaphores are not disposed while the loop uses them;
            // a faulted or cancelled task surfaces as AggregateException and is ignored.
            try { _updateTask?.Wait(); }
            catch (AggregateException) { }

            _LastRecordDataProcessList_Lock?.Dispose();
            _urgentSignal?.Dispose();
            cancelTokenSource?.Dispose();
        }

        private async Task ProcessUpdatesAsync()
        {
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    // Returns after the interval or an urgent signal, whichever comes first; it
                    // throws only on cancellation, which ends the loop below.
                    await WaitForNextCycleAsync();

                    bool sendList          = false;
                    bool sendStatusUpdate  = false;
                    bool sendTimestampOnly = false;
                    Enums.RecordDataUpdateType listUpdateType = Enums.RecordDataUpdateType.unspecified;

                    // One send per cycle, chosen by priority. A full list also clears the status
                    // and timestamp flags, since its records carry both; a status send clears the
                    // timestamp flag. E.g. status and timestamp both pending gives one
                    // statusUpdate send and nothing left.
                    lock (_flagLock)
                    {
                        if (_hasPendingListUpdate)
                        {
                            sendList       = true;
                            listUpdateType = _pendingListUpdateType;
                            _hasPendingListUpdate = false;
                            _hasPendingStatusUpdate = false;
                            _hasPendingTimestampUpdate = false;
                            _pendingListUpdateType = Enums.RecordDataUpdateType.unspecified;
                        }
                        else if (_hasPendingStatusUpdate)
                        {
                            sendStatusUpdate = true;
                            _hasPendingStatusUpdate = false;
                            _hasPendingTimestampUpdate = false;
                        }
                        else if (_hasPendingTimestampUpdate)
                        {
                            sendTimestampOnly = true;
                            _hasPendingTimestampUpdate = false;
                        }
                    }

                    // Sending happens outside _flagLock, so event handlers are not held up by
                    // communication; flags set meanwhile are taken next cycle.
                    if (sendList)
                    {
                        await SendNewRecordDataListAsync(listUpdateType);
                    }
                    else if (sendStatusUpdate)
                    {
                        SendRecordList(LastRecordDataProcessList.Values.ToList(), Enums.RecordDataUpdateType.statusUpdate);
                    }
                    else if (sendTimestampOnly)
                    {
                        SendRecordList(LastRecordDataProcessList.Values.ToList(), Enums.RecordDataUpdateType.timestampUpdate);
                    }
                }
                catch (TaskCanceledException) { break; }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    ASP_Logging.LogStorageWarning($"ProvideOnGoingRecordings update error: {ex.Message}", "");
                }
            }
        }

        private async Task WaitForNextCycleAsync()
        {
            try
            {
                // A false result (timeout) and a true result (signal) both just continue; only
                // cancellation escapes, rethrown below.
                await _urgentSignal.WaitAsync((int)_recordDataDesc_UpdateInterval, cancelToken);
            }
            catch (OperationCanceledException) when (cancelToken.IsCancellationRequested)
            {
                throw;
            }
        }

        private void TrySignalUrgent()
        {
            try { _urgentSignal.Release(); }
            catch (SemaphoreFullException) { /* signal already pending */ }
            catch (ObjectDisposedException) { /* shutting down */ }
        }

        public void Reload()
        {
            lock (_flagLock)
            {
                _pendingListUpdateType = Enums.RecordDataUpdateType.unspecified;
                _hasPendingListUpdate  = true;
            }
            TrySignalUrgent();
        }

        private async Task<bool> SendNewRecordDataListAsync(Enums.RecordDataUpdateType updateType = Enums.RecordDataUpdateType.unspecified)
        {
            // The wait sits before try, so a cancelled wait never reaches the finally and never
            // releases a lock it did not take.
            await _LastRecordDataProcessList_Lock.WaitAsync(cancelToken);
            try
            {
                List<RecordDataProcess> recordDataList = RecordingList.Items.ToList();
                if (SendRecordList(recordDataList, updateType))
                {
                    // The snapshot is replaced only after a zero send result; otherwise the
                    // previous one stays. Two items with the same RecordDataGuid make ToDictionary
                    // throw after the send, and the catch logs it with the old snapshot kept.
                    LastRecordDataProcessList = new ConcurrentDictionary<Guid, RecordDataProcess>(recordDataList.ToDictionary(r => r.RecordDataGuid, r => r));
                    return true;
                }
                else
                {
                    ASP_Logging.LogStorageError($"ProvideOnGoingRecords: Could not send Record List", "", "");
                }
            }
            catch (Exception slvEx)
            {
                ASP_Logging.LogStorageError($"ProvideOnGoingRecords: " + slvEx.Message, slvEx.StackTrace, "");
            }
            finally
            {
                _LastRecordDataProcessList_Lock.Release();
            }
            return false;
        }

        /// <summary>
        /// Only added or removed recordings wake the loop at once. Status and timestamp changes
        /// wait for the next interval, so several within one interval produce one send.
        /// </summary>
        public void RecordDataUpdate(object sender, RecordDataProcessList.RecordDataItemUpdateEventArgs e)
        {
            lock (_flagLock)
            {
                switch (e.Type)
                {
                    case Enums.RecordDataUpdateType.statusUpdate:
                        _hasPendingStatusUpdate = true;
                        break;
                    case Enums.RecordDataUpdateType.timestampUpdate:
                        _hasPendingTimestampUpdate = true;
                        break;
                    case Enums.RecordDataUpdateType.Changed_addedOrRemoved:
                        _pendingListUpdateType = e.Type;
                        _hasPendingListUpdate  = true;
                        break;
                    // Any other type counts as a full list change with unspecified type, but
                    // without an urgent wake-up.
                    default:
                        _pendingListUpdateType = Enums.RecordDataUpdateType.unspecified;
                        _hasPendingListUpdate = true;
                        break;
                }
            }

            if (e.Type == Enums.RecordDataUpdateType.Changed_addedOrRemoved)
            {
                TrySignalUrgent();
            }
        }

        /// <summary>
        /// Maps each process to a Record and sends them all in one call. Returns true only when
        /// SendRecordDataDescription returns 0; a nonzero code or any exception, including one
        /// while building the list, is logged and gives false.
        /// </summary>
        private bool SendRecordList(List<RecordDataProcess> recodDataProcessList, Enums.RecordDataUpdateType updateType = Enums.RecordDataUpdateType.unspecified)
        {
            var recordList = new List<TcIoTAlySPRecordData_Desc.Record>();
            try
            {
                foreach (RecordDataProcess record in recodDataProcessList)
                {
                    recordList.Add(new TcIoTAlySPRecordData_Desc.Record(record.InitialStartTimestamp,
                                                                        record.Received_EndTimestamp,
                                                                        record.Command,
                                                                        record.RecordDataGuid,
                                                                        record.Status,
                                                                        record.RecordID,
                                                                        record.RecordName,
                                                                        record.SymbolLayout));
                }

                int res = InternalComm.SendRecordDataDescription(recordList, updateType);
                if (res == 0)
                {
                    return true;
                }
                else
                {
                    ASP_Logging.LogStorageError($"Send active RecordList, Error Code: " + res, "", "");
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError($"Error Sending active RecordList: " + ex.Message, "", "");
            }
            return false;
        }

        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogStorageInfo($"TwinCAT Analytics StorageProvider: Provide OnGoing Recordings => Connection Established", "");
        }

        private void Communication_ConnectionClosed(object sender, EventArgs e)
        {
            ASP_Logging.LogStorageInfo($"TwinCAT Analytics StorageProvider: Provide OnGoing Recordings => Connection Closed. {ASP_Logging.GetThreadPoolStatus()}", "");
            // Raised as non-fatal; the loop is not stopped here.
            OnProviderError("CommunicationClosed", false);
        }

        private void OnProviderError(string msg, bool fatal)
        {
            ProviderError?.Invoke(this, new SlaveProviderErrorEventArgs("ProvideOngoingRecordings", msg, fatal));
        }
    }
}
