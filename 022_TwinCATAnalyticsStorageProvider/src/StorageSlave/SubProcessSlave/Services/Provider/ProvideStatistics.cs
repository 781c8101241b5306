/*
 * Periodically gathers the storage status and info, per-recording and per-historical-stream
 * statistics, and cleanup figures into one statistic object. It sends that object over the
 * internal connection only when its text differs from the last one kept. Start connects a separate
 * storage instance; the background loop starts only from that instance's ConnectionEstablished
 * event after a fresh connection check. The loop is cancelled from the instance's ConnectionClosed
 * event or from Stop. Each cycle reads the recording list of ProvideOnGoingRecordings and the
 * stream list of ProvideActiveHistStreams.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Process;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Provider;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Provider
{
    internal class ProvideStatistics : IProviderService
    {
        /// <summary>
        /// Last statistic, kept for comparison and as the stored-stream count source when it can't
        /// be read; created in Start, disposed in Stop.
        /// </summary>
        private TwinCAT.Analytics.StorageProvider.Info.Statistics.SlaveStatisticInfo CurrentStatistic;
        private readonly int _publishIntervalMs;
        private readonly Func<CleanupStatisticInfo> _cleanupStatisticsAccessor;

        public ProvideStatistics(SlaveComm_Client   internalComm, 
                                 ProvideOnGoingRecordings activeRecordings,
                                 ProvideActiveHistStreams activeHistStreams,
                                 ProvideHistoricalStreamService historicalStreams,
                                 DataStore          storage,
                                 Guid               storageGuid,
                                 int                slaveStatPublishIntervalMs = 10000,
                                 Func<CleanupStatisticInfo> cleanupStatisticsAccessor = null)
        {
            StorageGuid  = storageGuid;
            InternalComm = internalComm;
            
            // All storage events, Connect and Disconnect below go to this new instance, not to the
            // passed storage.
            Storage = (DataStore)storage.CreateNewInstance($"Statistics Provider: {storageGuid}", true);
            ActiveRecordings = activeRecordings;
            ActiveHistStreams = activeHistStreams;
            HistoricalStreams = historicalStreams;
            _cleanupStatisticsAccessor = cleanupStatisticsAccessor;

            // Publish period in milliseconds, never below MinSlaveStatDescUpdateIntervalMs.
            _publishIntervalMs = Math.Max(slaveStatPublishIntervalMs, Settings.ASPConfigSettings_V2.MinSlaveStatDescUpdateIntervalMs);
        }

        public Guid StorageGuid { get; }
        private SlaveComm_Client InternalComm { get; }
        private DataStore Storage { get; }
        private ProvideOnGoingRecordings ActiveRecordings { get; }
        private ProvideActiveHistStreams ActiveHistStreams { get; }
        private ProvideHistoricalStreamService HistoricalStreams { get; }

        public event EventHandler<SlaveProviderErrorEventArgs> ProviderError;

        /// <summary>
        /// Replaced each time the loop is started from Storage_ConnectionEstablished; Start only
        /// copies the token of the current source.
        /// </summary>
        CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
        private CancellationToken cancelToken;
        private Task RunTask;

        public void Start()
        {
            CurrentStatistic = new SlaveStatisticInfo(StorageGuid);

            InternalComm.ConnectionEstablished += Communication_ConnectionEstablished;
            InternalComm.ConnectionClosed += Communication_ConnectionClosed;
            cancelToken = cancelTokenSource.Token;
            
            Storage.ConnectionClosed += Storage_ConnectionClosed;
            Storage.ConnectionEstablished += Storage_ConnectionEstablished;
            // The loop is not started here; it starts from Storage_ConnectionEstablished.
            Storage.Connect();
        }

        public void Stop()
        {
            if (InternalComm != null)
            {
                InternalComm.ConnectionEstablished -= Communication_ConnectionEstablished;
                InternalComm.ConnectionClosed -= Communication_ConnectionClosed;
            }

            // Cancels the current loop source and waits at most 12 s for the loop before
            // CurrentStatistic is disposed.
            cancelTokenSource.Cancel();
            if (RunTask != null)
            {
                RunTask.Wait(12000);
            }

            CurrentStatistic.Dispose();
            CurrentStatistic = null;

            if (Storage != null)
            { 
                Storage.Disconnect();
            }
        }

        private async Task Run()
        {
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    // A fresh statistic is built each cycle and compared with CurrentStatistic
                    // rather than editing the stored one.
                    var rawInfo = new SlaveStatisticInfo(StorageGuid);
                    rawInfo.Status = Storage.StorageStatus.ToString();
                    
                    // Stored-stream count is read live when connected, falling back to the
                    // previous value if the read throws. It is kept from the previous statistic
                    // while waiting for a connection, and left at the new object's initial value
                    // when disconnected.
                    switch (Storage.StorageStatus)
                    {
                        case eStorageStatus.Connected:
                            try
                            {
                                rawInfo.StoredStreamsCnt = HistoricalStreams.StreamCount;
                            }
                            catch (Exception)
                            {
                                rawInfo.StoredStreamsCnt = CurrentStatistic.StoredStreamsCnt;
                            }
                            break;
                        case eStorageStatus.WaitingForConnection:
                        case eStorageStatus.WaitingForReconnection:
                            rawInfo.StoredStreamsCnt = CurrentStatistic.StoredStreamsCnt;
                            break;
                        case eStorageStatus.Disconnected:
                            break;
                    }

                    rawInfo.Recordings.Clear();
                    // Both lists are read fresh each cycle, each entry taken through Copy().
                    foreach (RecordDataProcess record in ActiveRecordings.RecordingList.Items)
                    {
                        rawInfo.Recordings.Add(record.StatisticInfo.Copy());
                    }

                    rawInfo.HistoricalStreams.Clear();
                    foreach (GetHistoricalDataProcess histRecord in ActiveHistStreams.ActiveHistStreamList.Items)
                    {
                        rawInfo.HistoricalStreams.Add(histRecord.StatisticInfo.Copy());
                    }

                    // A missing accessor or a null result both yield a new CleanupStatisticInfo.
                    rawInfo.Cleanup = _cleanupStatisticsAccessor?.Invoke() ?? new CleanupStatisticInfo();

                    rawInfo.StorageStatistics = Storage.GetInfo();

                    // Unchanged cycles send nothing. CurrentStatistic is replaced before the send,
                    // so a failed send is only logged and is repeated only once the statistic text
                    // changes.
                    if (rawInfo != null && (CurrentStatistic == null || CurrentStatistic.ToString() != rawInfo.ToString()))
                    {
                        CurrentStatistic = rawInfo;

                        int result = InternalComm.SendStatistic(CurrentStatistic);
                        if (result != 0)
                        {
                            ASP_Logging.LogStorageError($"ProvideStatistics: SendStatistic failed with result={result}, StorageGuid={StorageGuid}", "", "");
                        }
                    }
                }
                catch (Exception ex) when (ex is not TaskCanceledException)
                {
                    // Reached for any error except TaskCanceledException, which leaves Run; after
                    // logging, the loop still waits its interval before the next try.
                    ASP_Logging.LogStorageError($"ProvideStatistic: {ex.Message}", ex.StackTrace, "");
                }

                try
                {
                    // Cancellation during the delay ends the loop at once instead of after a full
                    // interval.
                    await Task.Delay(_publishIntervalMs, cancelToken);
                }
                catch (TaskCanceledException)
                {
                    // Graceful exit when cancelled during delay
                    break;
                }
            }
        }

        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerDebug($"TwinCAT Analytics StorageProvider: Provide Statistic => Connection Established", "");
        }

        private void Communication_ConnectionClosed(object sender, EventArgs e)
        {
            OnProviderError("CommunicationClosed", false);
        }

        private void OnProviderError(string msg, bool fatal)
        {
            ProviderError?.Invoke(this, new SlaveProviderErrorEventArgs(nameof(ProvideStatistics), msg, fatal));
        }

        public void Storage_ConnectionEstablished(object sender, EventArgs e)
        {
            try
            {
                // Only one loop is started, because RunTask must be null or ended (a loop still
                // ending at the close keeps RunTask). The connection is checked again before starting.
                if (Storage.CheckConnection().Result == true)
                {
                    if (RunTask == null || RunTask.IsCompleted)
                    {
                        // A new source is needed because the earlier one may already be cancelled
                        // by Storage_ConnectionClosed or Stop.
                        cancelTokenSource = new CancellationTokenSource();
                        cancelToken = cancelTokenSource.Token;
                        RunTask = Task.Run(Run, cancelToken);
                    }
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageError("Error after Connection established (Statistics Providing): " + ex.Message, "", "");
            }
        }

        public void Storage_ConnectionClosed(object sender, EventArgs e)
        {
            try
            {
                // Acts only if the storage reports no connection; a close event while still
                // connected leaves the loop running.
                if (Storage.CheckConnection().Result == false)
                {
                    if (RunTask != null)
                    {
                        cancelTokenSource.Cancel();
                        if (!RunTask.IsCompleted)
                        {
                            // Waits at most 2 s for the loop, then clears RunTask so the next
                            // connection can start a new loop.
                            RunTask.Wait(2000);
                        }
                        RunTask.Dispose();
                        RunTask = null;
                    }
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageWarning("Error stopping Statistics Providing: " + ex.Message, "");
            }
        }
    }
}
