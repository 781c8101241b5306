/*
 * Publishes runtime statistics for the provider process, its recordings, historical streams,
 * storages and rule engine. A background loop rebuilds a snapshot every service interval and sends
 * it only when its text differs from the last sent statistic, or when a refresh was requested.
 * Per-storage statistics arrive as events from StorageHandler and are throttled per storage GUID,
 * each with its own one-shot timer. Start and Stop switch the event subscriptions and the loop
 * together. Dispose stops the service and then frees the timers, the client and the cancellation
 * source.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;
using TwinCAT.IoT.Definition;

namespace TwinCAT.Analytics.StorageProvider.Services
{
    internal class ProvideStatisticsService : IProviderService, IDisposable
    {
        /// <summary>
        /// Throttling state for a single storage. It holds the newest statistic not yet sent, the
        /// tick count of its last send, and a timer that sends the pending value once the interval
        /// has passed.
        /// </summary>
        private sealed class SlaveStatThrottleState
        {
            public AlySPStorageSlaveStatisticInfo PendingDesc;
            public long LastSendTimestamp;
            public System.Timers.Timer Timer;
        }

        #region Fields and Properties

        private IStorageHandle StorageHandler;

        private ITcAlyStorageProviderInstanceServer InstanceServer { get; }
        private Process CurrentProcess { get; }

        private ITcAlyStorageProviderStatisticClient StatisticClient;

        private CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
        private CancellationToken cancelToken;

        private Task RunTask;

        /// <summary>
        /// Set by Reload and by a reconnect, and cleared after the loop sends. It forces one send
        /// even when the snapshot text has not changed.
        /// </summary>
        private bool SendRefresh = false;

        private readonly int _serviceStatUpdateIntervalMs;
        private readonly int _slaveStatDescUpdateIntervalMs;

        private IRuleEngineInstance _RuleEngineInstance;

        private readonly object _slaveStatPendingLock = new object();
        /// <summary>
        /// Maps each storage GUID to its throttle state. Entries are added on the first event for a
        /// GUID and removed only in Dispose. It is guarded by _slaveStatPendingLock.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Guid, SlaveStatThrottleState> _slaveStatStates = new System.Collections.Generic.Dictionary<Guid, SlaveStatThrottleState>();

        /// <summary>
        /// Guarded by _stopLock. It makes Stop run only once per Start and keeps timers that fire
        /// after Stop from sending.
        /// </summary>
        private bool _stopped;
        private bool _disposed;
        private readonly object _stopLock = new object();

        #endregion Fields and Properties

        #region Events

        public event EventHandler<ProviderErrorEventArgs> ProviderError;

        #endregion Events

        #region C'tor

        internal ProvideStatisticsService(ITcAlyStorageProviderInstanceServer instanceServer, IStorageHandle storageHandler, Process currentProcess,
            int slaveStatDescUpdateIntervalMs = Settings.ASPConfigSettings_V2.DefaultSlaveStatDescUpdateIntervalMs, int serviceStatUpdateIntervalMs = Settings.ASPConfigSettings_V2.DefaultServiceStatUpdateIntervalMs)
        {
            InstanceServer = instanceServer;
            StorageHandler = storageHandler;
            CurrentProcess = currentProcess;
            // Both intervals are raised to the configured minimums. For example, a requested value
            // below the minimum becomes the minimum, while larger values are kept.
            _serviceStatUpdateIntervalMs = Math.Max(serviceStatUpdateIntervalMs, Settings.ASPConfigSettings_V2.MinServiceStatUpdateIntervalMs);
            _slaveStatDescUpdateIntervalMs = Math.Max(slaveStatDescUpdateIntervalMs, Settings.ASPConfigSettings_V2.MinSlaveStatDescUpdateIntervalMs);

            // setup communication
            StatisticClient = new TcAlyStorageProviderStatisticClient(InstanceServer.ClientFactory)
            {
                MainTopic = InstanceServer.MainTopic,
                ProviderGuid = InstanceServer.ProviderGuid,
                ReceiveStatistics = false
            };

            // The client is created with ReceiveStatistics false, so it is used here for sending.
            // Its Statistic property is what the loop compares each new snapshot against.
            StatisticClient.Init(InstanceServer.Communication, "ProvideStatisticsClient");
        }

        #endregion C'tor

        public void Start()
        {
            if (InstanceServer.Connected)
            {
                // Clearing the flag re-arms Stop and lets the throttle timers send again after a
                // restart.
                lock (_stopLock)
                {
                    _stopped = false;
                }

                // add event handler
                InstanceServer.Communication.ConnectionEstablished += Communication_ConnectionEstablished;
                InstanceServer.Communication.ConnectionClosed += Communication_ConnectionClosed;

                // A cancelled CancellationTokenSource cannot be reset. A restart after Stop
                // therefore needs a new one, or else Run would exit at once.
                if (cancelTokenSource.IsCancellationRequested)
                {
                    cancelTokenSource.Dispose();
                    cancelTokenSource = new CancellationTokenSource();
                }
                cancelToken = cancelTokenSource.Token;
                RunTask = Task.Run(Run, cancelToken);

                // Slave statistics are handled only after the loop has been started. Each event
                // goes to NewSlaveStat.
                StorageHandler.NewSlaveStatisticDesc += NewSlaveStat;

                ASP_Logging.LogServerDebug("Provide Statistics Service started.", "");
            }
            else
            {
                ASP_Logging.LogServerError("Cannot start Statistics-Provider, Client could not be connected.", "");
            }
        }

        /// <summary>
        /// Stop ProvideStatisticsService
        /// </summary>
        public void Stop()
        {
            // Check and set happen under one lock, so concurrent or repeated Stop calls, including
            // the one made from Dispose, run the rest of the body only once.
            lock (_stopLock)
            {
                if (_stopped)
                    return;
                _stopped = true;
            }

            // Remove handlers first to prevent new messages
            if (StorageHandler != null)
            {
                StorageHandler.NewSlaveStatisticDesc -= NewSlaveStat;
            }

            // Stopping the timers and dropping pending values means no throttled statistic is sent
            // after Stop. SlaveStatTimerElapsed also checks _stopped for a timer that is already
            // firing.
            lock (_slaveStatPendingLock)
            {
                foreach (var state in _slaveStatStates.Values)
                {
                    state.Timer.Stop();
                    state.PendingDesc = null;
                }
            }

            // Cancelling ends the loop's delay early. The wait that follows gives the task up to
            // 12 seconds before the connection handlers are removed.
            cancelTokenSource?.Cancel();

            // Wait for task with timeout
            RunTask?.Wait(12000);

            // Client cleanup last
            if (StatisticClient?.Communication != null)
            {
                StatisticClient.Communication.ConnectionClosed -= Communication_ConnectionClosed;
                StatisticClient.Communication.ConnectionEstablished -= Communication_ConnectionEstablished;
            }

            ASP_Logging.LogServerInfo("Provide Statistics stopped.");
        }

        /// <summary>
        /// Send the statistics again in the next cycle
        /// </summary>
        public void Reload()
        {
            SendRefresh = true;
        }

        /// <summary>
        /// Each pass refreshes process data, builds a complete statistic from StorageHandler and
        /// the rule engine, and sends it if needed. It then waits one service interval.
        /// Cancellation during the delay ends the loop through its condition.
        /// </summary>
        private async void Run()
        {
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    using (TcIoTAlySPStatistic_Desc spTempStatistic = new TcIoTAlySPStatistic_Desc(false))
                    {
                        // Process values are cached by Process until Refresh is called. Without
                        // it, threads and memory would keep their first values.
                        CurrentProcess.Refresh();
                        string processName = CurrentProcess.ProcessName;

                        spTempStatistic.Provider = new ProviderStatisticInfo();
                        spTempStatistic.Provider.Threads = CurrentProcess.Threads.Count;

                        try
                        {
                            // Converts bytes to megabytes rounded to three decimals. For example,
                            // 52428800 bytes becomes 50.0. If reading the value throws, Memory_MB
                            // keeps its default.
                            spTempStatistic.Provider.Memory_MB = Math.Round((CurrentProcess.PrivateMemorySize64 / (1024.0 * 1024.0)), 3);
                        }
                        catch
                        {
                        }

                        spTempStatistic.Provider.StoredStreams = StorageHandler.AllRecordingsCount;

                        spTempStatistic.Recordings.Clear();

                        foreach (RecordingStatisticInfo info in StorageHandler.GetRecordDataStats())
                        {
                            spTempStatistic.Recordings.Add(info);
                        }

                        spTempStatistic.HistoricalStreams.Clear();

                        foreach (HistoricalStreamStatisticInfo info in StorageHandler.GetActiveHistStreamStats())
                        {
                            spTempStatistic.HistoricalStreams.Add(info);
                        }

                        // A null default storage statistic is replaced by an empty one, so the
                        // description always has a Storage object.
                        spTempStatistic.Storage = StorageHandler.DefaultStorageStatistics != null ? StorageHandler.DefaultStorageStatistics : new StorageStatisticInfo();

                        spTempStatistic.RuleEngine = GetRuleEngineStatistics();
                        spTempStatistic.Storages = StorageHandler.GetSlaveStats();

                        if (StatisticClient.Connected)
                        {
                            // Change detection compares the ToString output of the last sent
                            // statistic with the new snapshot. The first send happens when nothing
                            // has been sent yet, and later sends happen only on a change or a
                            // forced refresh.
                            if (StatisticClient.Statistic == null || StatisticClient.Statistic.ToString() != spTempStatistic.ToString() || SendRefresh)
                            {
                                int result = StatisticClient.SendStatistic(spTempStatistic);
                                if (result != 0)
                                {
                                    ASP_Logging.LogServerError($"{nameof(ProvideStatisticsService)}: SendStatistic failed with result={result}", "");
                                }
                                // The refresh flag is cleared even when the send returned an
                                // error, so a failed forced send is not repeated unless the
                                // snapshot changes.
                                SendRefresh = false;
                            }
                        }

                        //update after the configured interval or earlier, if cancellation is requested
                        await Task.Delay(_serviceStatUpdateIntervalMs, cancelToken);
                    }
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception e)
                {
                    // After an unexpected error, the loop waits the normal interval before the
                    // next attempt, so a repeating failure does not spin.
                    ASP_Logging.LogServerError("ProvideStatistic Error: " + e.Message, e.StackTrace);
                    try
                    {
                        await Task.Delay(_serviceStatUpdateIntervalMs, cancelToken);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }
            }
        }

        private void NewSlaveStat(object sender, StorageStatisticDescriptionEventArgs slaveStatDesc)
        {
            if (!StatisticClient.Connected)
            {
                ASP_Logging.LogServerDebug($"{nameof(ProvideStatisticsService)}: Skipping {nameof(StatisticClient.SendSlaveStatistics)} (event) - not connected. StorageGuid={slaveStatDesc.StatisticInfo.GUID}", "");
                return;
            }

            // Throttling is keyed by the storage GUID, so each storage has its own send budget.
            Guid slaveGuid = slaveStatDesc.StatisticInfo.GUID;
            AlySPStorageSlaveStatisticInfo toSend = null;

            lock (_slaveStatPendingLock)
            {
                if (!_slaveStatStates.TryGetValue(slaveGuid, out SlaveStatThrottleState state))
                {
                    state = new SlaveStatThrottleState
                    {
                        LastSendTimestamp = 0,
                        PendingDesc = null,
                        Timer = new System.Timers.Timer(_slaveStatDescUpdateIntervalMs) { AutoReset = false }
                    };
                    // The timer fires once per Start, because AutoReset is false. The lambda
                    // captures only the GUID and looks the state up again when the timer fires.
                    state.Timer.Elapsed += (s, e) => SlaveStatTimerElapsed(slaveGuid);
                    _slaveStatStates[slaveGuid] = state;
                }

                long now = Environment.TickCount64;
                // LastSendTimestamp starts at 0, so the first event for a storage is normally sent
                // at once. TickCount64 is in milliseconds, the same unit as the interval.
                bool canSend = (now - state.LastSendTimestamp) >= _slaveStatDescUpdateIntervalMs;

                if (canSend)
                {
                    state.PendingDesc = null;
                    state.LastSendTimestamp = now;
                    state.Timer.Stop();
                    toSend = slaveStatDesc.StatisticInfo;
                }
                else
                {
                    // Only the newest value is kept. With an interval of 1000 ms and a send at
                    // t=5000, an event at 5300 arms the timer for 700 ms. An event at 5600
                    // replaces the pending value without rearming, and the 5600 value is sent at
                    // 6000.
                    state.PendingDesc = slaveStatDesc.StatisticInfo;
                    if (!state.Timer.Enabled)
                    {
                        // The remaining time is at least 1 ms, because a Timer interval must be
                        // positive.
                        long remainingMs = (_slaveStatDescUpdateIntervalMs - (now - state.LastSendTimestamp));
                        state.Timer.Interval = Math.Max(remainingMs, 1);
                        state.Timer.Start();
                    }
                }
            }

            if (toSend != null)
            {
                // Sending happens outside the lock, so slow network I/O does not block other
                // storages' events.
                SendSingleSlaveStat(slaveGuid, toSend);
            }
        }

        private void SlaveStatTimerElapsed(Guid slaveGuid)
        {
            lock (_stopLock)
            {
                if (_stopped)
                    return;
            }

            AlySPStorageSlaveStatisticInfo toSend = null;

            lock (_slaveStatPendingLock)
            {
                // The pending value may have been cleared by an immediate send or by Stop since
                // the timer was armed. In that case nothing is sent.
                if (_slaveStatStates.TryGetValue(slaveGuid, out SlaveStatThrottleState state) && state.PendingDesc != null)
                {
                    toSend = state.PendingDesc;
                    state.PendingDesc = null;
                    // The send time is recorded here, so the next event counts its interval from
                    // this send.
                    state.LastSendTimestamp = Environment.TickCount64;
                }
            }

            if (toSend != null)
            {
                SendSingleSlaveStat(slaveGuid, toSend);
            }
        }

        private void SendSingleSlaveStat(Guid slaveGuid, AlySPStorageSlaveStatisticInfo stat)
        {
            // Used both by throttled sends and by the reconnect flush. A nonzero result is only
            // logged.
            int result = StatisticClient.SendSlaveStatistics(stat);
            if (result != 0)
            {
                ASP_Logging.LogServerError($"{nameof(ProvideStatisticsService)}: {nameof(StatisticClient.SendSlaveStatistics)} failed with result={result}, StorageGuid={slaveGuid}", "");
            }
        }

        #region Events

        private void Communication_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogServerInfo("Provide Statistic: Connection Established");
            // Forces the next loop pass to resend the full statistic, even when it has not
            // changed.
            SendRefresh = true;

            try
            {
                // Every storage statistic is sent at once after reconnecting. This bypasses the
                // throttle and does not update LastSendTimestamp.
                foreach (var stat in StorageHandler.GetSlaveStats())
                {
                    SendSingleSlaveStat(stat.GUID, stat);
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError($"{nameof(ProvideStatisticsService)}: Failed to flush slave stats on reconnect: {ex.Message}", ex.StackTrace);
            }
        }

        private void Communication_ConnectionClosed(object sender, EventArgs eventArgs)
        {
            ASP_Logging.LogServerWarning("Provide Statistics: Connection closed. " + ASP_Logging.GetThreadPoolStatus());
        }

        public void SetRuleEngineInstance(IRuleEngineInstance ruleEngineInstance)
        {
            _RuleEngineInstance = ruleEngineInstance;
        }

        private RuleEngineStatisticInfo GetRuleEngineStatistics()
        {
            RuleEngineStatisticInfo info = null;

            if (_RuleEngineInstance != null)
            {
                // Never returns null. A missing rule engine or a null result gives an empty
                // statistic object.
                info = _RuleEngineInstance.GetRuleEngineInfo() ?? new RuleEngineStatisticInfo();
            }
            else
            {
                info = new RuleEngineStatisticInfo();
            }

            return info;
        }

        protected void OnProviderError(ProviderErrorEventArgs e)
        {
            ProviderError?.Invoke(this, e);
        }

        #endregion Events

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            // Stop runs first, so the loop and the timers are halted before their resources are
            // disposed.
            Stop();

            // Timers are disposed under the same lock that NewSlaveStat uses. Clearing the map
            // keeps any later event from finding a disposed timer.
            lock (_slaveStatPendingLock)
            {
                foreach (var state in _slaveStatStates.Values)
                {
                    state.Timer.Dispose();
                }
                _slaveStatStates.Clear();
            }

            (StatisticClient as IDisposable)?.Dispose();
            // The cancellation source is disposed last, after Stop has cancelled it and waited for
            // the loop.
            cancelTokenSource?.Dispose();
        }
    }
}
