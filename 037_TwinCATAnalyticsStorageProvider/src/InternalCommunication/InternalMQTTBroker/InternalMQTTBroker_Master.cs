using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider;
using TwinCAT.Analytics.StorageProvider.Distributor;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.InternalComm.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.InternalComm.Helper;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.Helper.CommandInputs;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Clients;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.CleanupCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Helper;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.MqttComm.Payload.Commandos;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker.StorageCommunication;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.IoT;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.Definition.Interop;
using TwinCAT.IoT.MQTT;

namespace TwinCAT.Analytics.StorageProvider.InternalCommunication.InternalMQTTBroker
{
    /// <summary>
    /// Declares the health thresholds and reporting surface used by the internal
    /// MQTT broker watchdog.
    /// </summary>
    /// <remarks>
    /// The watchdog observes two independent signals:
    /// <list type="bullet">
    ///   <item><description>Reconnects — consecutive failed reconnect attempts of the internal client to the
    ///   broker.</description></item>
    ///   <item><description>Echo loops — consecutive broadcast pings that were not echoed or could not be
    ///   sent.</description></item>
    /// </list>
    /// When one of the thresholds is reached, the watchdog resets its counters and requests a distributor
    /// host restart.
    /// </remarks>
    public class InternalCommWatchdog
    {
        /// <summary>
        /// Number of consecutive failed reconnects after which the distributor host is restarted.
        /// </summary>
        public const int ReconnectFailureThreshold = 10;

        /// <summary>
        /// Number of consecutive missed broadcast-ping echoes after which the distributor host is restarted.
        /// </summary>
        public const int PingFailureThreshold = 2;

        private int _reconnectFailures;
        private int _pingFailures;

        /// <summary>
        /// Raised when the watchdog decides the distributor host must be restarted.
        /// </summary>
        public event EventHandler<string> RestartRequested;

        /// <summary>
        /// Current number of consecutive reconnect failures.
        /// </summary>
        public int ReconnectFailures => Volatile.Read(ref _reconnectFailures);

        /// <summary>
        /// Current number of consecutive missed broadcast-ping echoes.
        /// </summary>
        public int PingFailures => Volatile.Read(ref _pingFailures);

        /// <summary>
        /// Registers one failed reconnect attempt to the internal broker and requests a host restart once the
        /// failure threshold is reached.
        /// </summary>
        public void NotifyReconnectFailed()
        {
            // Interlocked keeps the count exact when reconnect loops and ping checks report from
            // different threads at once.
            int failures = Interlocked.Increment(ref _reconnectFailures);
            // Equality rather than >= fires the restart exactly once per run of failures;
            // RequestRestart resets the counter to zero, so the next restart needs another ten
            // failures.
            if (failures == ReconnectFailureThreshold)
            {
                RequestRestart($"{failures} consecutive reconnect attempts to the internal broker failed.");
            }
        }

        /// <summary>
        /// Registers one missed broadcast-ping echo and requests a host restart once the failure threshold is
        /// reached.
        /// </summary>
        /// <param name="result">The native result code of the failed broadcast ping (for diagnostics only).</param>
        public void NotifyPingFailed(int result)
        {
            int failures = Interlocked.Increment(ref _pingFailures);
            // With a threshold of 2 and a 30 s ping interval, a dead broker triggers a restart
            // after roughly one to two minutes.
            if (failures == PingFailureThreshold)
            {
                RequestRestart($"{failures} consecutive broadcast pings failed (last result: {result}).");
            }
        }

        /// <summary>
        /// Notifies the watchdog that the distributor host process exited and requests a restart.
        /// </summary>
        public void NotifyProcessExited()
        {
            // Counters are cleared first so failures from before the process exit cannot trigger a
            // second restart right after this one.
            Reset();
            RequestRestart("Distributor host process terminated unexpectedly.");
        }

        /// <summary>
        /// Clears all failure counters after the internal comm was confirmed healthy again.
        /// </summary>
        public void NotifyHealthy()
        {
            Reset();
        }

        /// <summary>
        /// Clears all failure counters, e.g. after a restart or while the host is known to be busy.
        /// </summary>
        public void Reset()
        {
            Interlocked.Exchange(ref _reconnectFailures, 0);
            Interlocked.Exchange(ref _pingFailures, 0);
        }

        private void RequestRestart(string reason)
        {
            // The reset comes before the event is raised, so a handler that reports new failures
            // while restarting starts counting again from zero.
            Reset();
            RestartRequested?.Invoke(this, reason);
        }
    }

    /// <summary>
    /// Implementation of the MQTT based communication between Master and Storage/Cleanup Provider.
    /// It hosts the broker in a Distributor host process and initializes the internal communication of the Master.
    /// </summary>
    public class InternalMQTTBroker_Master : InternalCommunication_Master
    {

        /// <summary>
        /// Communication description for MQTT between Master and external server
        /// </summary>
        ASPConnParamSettings _connParams = new ASPConnParamSettings();

        /// <summary>
        /// Connection settings for MQTT communication between Master und Storage-Server
        /// </summary>
        ASPMqttConnectionSettings _connectionSettings;

        /// <summary>
        /// Distributor to host the broker
        /// </summary>
        DistributorHostHandler _distributorHost;

        /// <summary>
        /// Settings for the Distributor
        /// </summary>
        DistributorSettings _hostSettings;

        /// <summary>
        /// One watchdog lives for the whole lifetime of this instance; InitInternalCommunication
        /// resets it and re-subscribes instead of creating a new one.
        /// </summary>
        private readonly InternalCommWatchdog _watchdog = new InternalCommWatchdog();

        /// <summary>
        /// MQTT communication class between Distributor and Master
        /// </summary>
        AlySPInternal_MasterChannel _internalComm_Master;

        /// <summary>
        /// >MQTT communication class between Distributor and Master
        /// </summary>
        TcIoTCommunication_MQTT _communication;

        /// <summary>
        /// Interval of the application level broker liveness check (two consecutive misses trigger a distributor host restart).
        /// </summary>
        private const int BroadcastPingIntervalMs = 30000;

        /// <summary>
        /// Token controlling the periodic broadcast ping while the internal MQTT client is connected.
        /// </summary>
        CancellationTokenSource _broadcastPingCts;

        /// <summary>
        /// Background task running the periodic broadcast ping. Every liveness check runs as an awaited task
        /// which yields at its await points instead of pinning a thread-pool thread.
        /// </summary>
        Task _broadcastPingTask;

        /// <summary>
        /// Marks one broadcast ping as outstanding while the periodic liveness check waits for the echo on the
        /// internal MQTT broker.
        /// </summary>
        int _broadcastPingAwaitingEcho;

        /// <summary>
        /// Number of send attempts per broadcast ping.
        /// </summary>
        private const int BroadcastPingRetries = 3;

        /// <summary>
        /// Delay between broadcast ping send attempts.
        /// </summary>
        private const int BroadcastPingRetryDelayMs = 500;

        /// <summary>
        /// Tolerance a ping-wait delay may be overdue before it is reported as a process/system stall instead
        /// of normal Task.Delay scheduling jitter.
        /// </summary>
        private const int HeartbeatStallToleranceMs = 5000;

        /// <summary>
        /// Registers the master in the CommunicationRegistry, as the client transports do.
        /// </summary>
        static InternalMQTTBroker_Master()
        {
            try
            {
                InternalComm.CommunicationRegistry.Register<InternalCommunication_Master, InternalMQTTBroker_Master>(CommunicationType.InternalMQTTBroker);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerDebug("Failed to register InternalMQTTBroker_Master: " + ex.Message);
            }
        }

        /// <summary>
        /// Default constructor
        /// </summary>

        public InternalMQTTBroker_Master() : base()
        {
            
        }



        /// <summary>
        /// Getter for the connected state of the internal mqtt client
        /// </summary>
        public override bool Connected
        {
            get
            {
                if (_internalComm_Master == null)
                    return false;
                else
                    return _internalComm_Master.Connected;
            }
        }

        /// <summary>
        /// Getter for the ASPDistributorInitialized
        /// </summary>
        public override bool CommunicationInitialized
        {
            get 
            {
                // This throws a NullReferenceException if it is read before
                // InitInternalCommunication has created the host.
                return _distributorHost.IsActive;
            }
        }

        /// <summary>
        /// Type of communication
        /// </summary>
        public override CommunicationType communicationType
        {
            get { return CommunicationType.InternalMQTTBroker; }
        }

        /// <summary>
        /// Getter for the communication settings as a string
        /// </summary>
        public override string CommunicationSettings
        {
            get
            {
                string sSettings = string.Empty;
                _connectionSettings?.Write(out sSettings);
                return sSettings;
            }
        }

        /// <summary>
        /// Getter for the communication timeout
        /// </summary>
        public override long CommunicationTimeout
        {
            get
            {
                // Falls back to 60000 ms only while the connection settings are not yet built.
                return _connectionSettings?.CommunicationTimeout ?? 60000L;
            }
        }

        /// <summary>
        /// Coordinator of the distributor
        /// </summary>
        public DistributorStatus Status { get; private set; }

        /// <summary>
        /// Inits the internal communication and starts the distributor host
        /// </summary>

        #region Internal Server Methods
        public override void InitInternalCommunication()
        {
            _connParams.Read();
            //Generate a User Name
            _hostSettings = new DistributorSettings();
            _hostSettings.ServerName = _connParams.Internal_IP;
            _hostSettings.ServerPort = _connParams.Internal_Port;
            // A fresh random password is generated on every init. Clients must take it from
            // _connectionSettings after this point; a value cached earlier no longer matches the
            // broker.
            _hostSettings.User.Add(("ASPUser2", Guid.NewGuid().ToString().Replace("-", "")));
            _hostSettings.User.Add(("DebugUser", "DEBUG_USER_PASSWORD"));

            if (_distributorHost != null)
            {
                RemoveDistributorHostHandlers();
                _distributorHost.Close();
            }
            _distributorHost = new DistributorHostHandler();
            _distributorHost.StatusChanged += DistributorHost_StatusChanged;
            _distributorHost.ErrorOccured += DistributorHost_ErrorOccured;
            _distributorHost.MessageReceived += DistributorHost_MessageReceived;
            _distributorHost.ProcessErrorOccured += DistributorHost_ProcessErrorOccured;
            _distributorHost.ProcessExited += DistributorHost_ProcessExited;
            _watchdog.Reset();
            // Removing the handler before adding it keeps repeated init calls from attaching it
            // twice, which would launch two restarts per request.
            _watchdog.RestartRequested -= Watchdog_RestartRequested;
            _watchdog.RestartRequested += Watchdog_RestartRequested;
            // The watchdog is wired up before Start so that a process exit during startup still
            // reaches it.
            _distributorHost.Init(_hostSettings, Path.Combine(ASPDefinitions.sServiceFolder, "TwinCAT.Analytics.StorageProvider.DistributorHost.exe"));
            _distributorHost.Start(true);


            _connectionSettings = new ASPMqttConnectionSettings();
            _connectionSettings.Broker = _hostSettings.ServerName;
            _connectionSettings.BrokerPort = _hostSettings.ServerPort;
            // A configured value of zero means "use the standard value" for the buffer size, the
            // timeout and the keep-alive.
            _connectionSettings.TcpBufferSize = _connParams.TcpBuffSize_int == 0 ? ASPMqttConnectionSettings.nStandard_ASP_TcpBufferSize : _connParams.TcpBuffSize_int;
            _connectionSettings.CommunicationTimeout = _connParams.CommTimeout_int == 0 ? ASPMqttConnectionSettings.nStandard_ASP_CommunicationTimeOut : _connParams.CommTimeout_int;
            _connectionSettings.KeepAlivePeriod = _connParams.KeepAlive_int == 0 ? ASPMqttConnectionSettings.nStandard_ASP_KeepAlivePeriod : _connParams.KeepAlive_int;
            _connectionSettings.UserID = "ASPUser2";
            // This reads back the password that was generated above for the same user, so client
            // and broker credentials stay in sync.
            _connectionSettings.Password = _hostSettings.User.FirstOrDefault(u => u.Item1 == "ASPUser2").Item2;
            // Any previous channel and communication object is torn down before the new one
            // replaces it, so old event handlers are not left attached.
            DisposeInternalComm();
            _communication = new TcIoTCommunication_MQTT(_connectionSettings)
            {
                Identifier = nameof(InternalMQTTBroker_Master)
            };
            _communication.Trace += Communication_Trace;
        }

        public override InternalMQTTBroker_SlaveServer CreateSlaveCommunication(Guid storageGuid)
        {
            // Workers get the same settings object, including the generated credentials, so
            // InitInternalCommunication must run before this.
            return new InternalMQTTBroker_SlaveServer(_connectionSettings, storageGuid, base.Logmode);
        }

        public override InternalMQTTBroker_CleanupServer CreateCleanupCommunication(Guid storageGuid)
        {
            return new InternalMQTTBroker_CleanupServer( _connectionSettings, storageGuid, base.Logmode);
        }



        public override async Task WaitTillOnline(CancellationToken ct)
        {
            try
            {
                await Task.Run(async () =>
                {
                    // Polls every 100 ms until the host reports Online. Error or Cancel
                    // ends the wait by throwing, which is logged below and not rethrown.
                    while (Status != DistributorStatus.Online)
                {
                    await Task.Delay(100, ct);
                    if (Status == DistributorStatus.Error || Status == DistributorStatus.Cancel)
                        throw new Exception("MQTT Distributor couldn't be started.");
                }
                }, ct);
            }
            catch (TaskCanceledException)
            {
                // Cancellation simply ends the wait; the caller has to check Status itself.
                return;
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError(ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Connect MQTT client to the Broker of the Distributor in this Process
        /// </summary>

        public override async Task<bool> Connect(CancellationToken ct = default(CancellationToken))
        {
            if (_connParams != null)
            {
                _internalComm_Master = new AlySPInternal_MasterChannel();
                _internalComm_Master.Init(_communication);
                int waitCounter = 0;
                // Waits at most 30 × 100 ms = 3 s for the client to connect and does not fail if
                // it does not.
                while (!_internalComm_Master.Communication.Connected && waitCounter < 30)
                {
                    await Task.Delay(100);
                    waitCounter++;
                }
                // The handlers are attached after the wait, so the first connect during that loop
                // raises no ConnectionEstablished here.
                _internalComm_Master.Communication.ConnectionClosed += CommClient_ConnectionClosed;
                _internalComm_Master.Communication.ConnectionEstablished += CommClient_ConnectionEstablished;
                if (Connected)
                {
                    // Pinging starts only on a successful first connect; if that fails, pinging
                    // does not resume until something calls StartBroadcastPing again.
                    StartBroadcastPing();
                }
                return Connected;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reconnects the internal comm, retrying every second until the connection works or
        /// <paramref name="cancellationToken"/> is cancelled. Every failed attempt is reported to the watchdog.
        /// </summary>
        public override async Task<bool> Reconnect(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    // This dereferences _internalComm_Master without a null check, so Connect must
                    // have run before Reconnect.
                    if (_internalComm_Master.Communication == null)
                    {
                        Debug.WriteLine("No comm established...");
                        return false;
                    }
                    else if (_internalComm_Master.Connected)
                    {
                        Debug.WriteLine("already connected...");
                        _internalComm_Master.AddMasterNotifications();
                        return true;
                    }

                    try
                    {
                        int result = await _internalComm_Master.ReconnectAsync(cancellationToken);
                        if (result == 0)
                        {
                            _internalComm_Master.AddMasterNotifications();
                            // Clearing the outstanding-ping flag keeps a ping lost during the
                            // outage from being counted as a missed echo after reconnecting.
                            Volatile.Write(ref _broadcastPingAwaitingEcho, 0);
                            return true;
                        }
                        ASP_Logging.LogServerDebug($"Reconnect failed (Result:{result}). Retrying...");
                        // Each failure waits 1 s before the next try, so ten failures, and with
                        // them a host restart, take at least about ten seconds.
                        _watchdog.NotifyReconnectFailed();
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        ASP_Logging.LogServerDebug("Reconnect exception: " + ex.Message + ". Retrying...");
                        _watchdog.NotifyReconnectFailed();
                    }

                    // Cancellation during this delay throws, lands in the outer catch, and the
                    // method returns false.
                    await Task.Delay(1000, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
            return false;
        }

        /// <summary>
        /// Sends a final broadcast confirmation, stops the broadcast ping and the distributor host
        /// </summary>
        /// <returns></returns>
        public override Task Disconnect()
        {
            // The distributor host is stopped below on purpose; the watchdog must not restart it from the stop event.
            _watchdog.RestartRequested -= Watchdog_RestartRequested;
            // Sends a single confirmation without retries so shutdown is not held up by retry
            // delays; the call still blocks until that one send returns.
            SendBroadcastPing(false, false);
            StopBroadcastPing();

            if (_distributorHost != null)
            {
                // The handler removal below comes after Cancel, so status and exit events raised
                // during the stop are still logged. The restart handler was already removed, so
                // these events cannot trigger a restart.
                _distributorHost.Cancel();
                RemoveDistributorHostHandlers();
            }
            _internalComm_Master?.DeleteNotification();
            return Task.CompletedTask;
        }

        private void RemoveDistributorHostHandlers()
        {
            _distributorHost.StatusChanged -= DistributorHost_StatusChanged;
            _distributorHost.ErrorOccured -= DistributorHost_ErrorOccured;
            _distributorHost.MessageReceived -= DistributorHost_MessageReceived;
            _distributorHost.ProcessErrorOccured -= DistributorHost_ProcessErrorOccured;
            _distributorHost.ProcessExited -= DistributorHost_ProcessExited;
        }

        private void DistributorHost_ProcessErrorOccured(object sender, DataReceivedEventArgs e)
        {
            ASP_Logging.LogServerError("Distributor ProcessError: " + e.Data);
        }

        private void DistributorHost_ErrorOccured(object sender, DistributorErrorEventArgs e)
        {
            ASP_Logging.LogDistributorError(e.ErrorMessage);
        }

        private void DistributorHost_MessageReceived(object sender, DistributorMessageEventArgs e)
        {
            ASP_Logging.LogDistributorInfo(e.Message);
        }

        private void DistributorHost_StatusChanged(object sender, DistributorStatusEventArgs e)
        {
            this.Status = e.Status;
            ASP_Logging.LogDistributorInfo("Distributor: " + e.ToString());
        }

        private void Watchdog_RestartRequested(object sender, string reason)
        {
            ASP_Logging.LogServerWarning($"Internal broker watchdog: {reason} Restarting distributor host.");
            // The flag is cleared so the first ping after the restart is not counted as a miss.
            Interlocked.Exchange(ref _broadcastPingAwaitingEcho, 0);
            // The field is copied to a local so that Dispose setting it to null cannot affect the
            // restart that is already queued.
            DistributorHostHandler host = _distributorHost;
            if (host == null)
                return;
            // The restart runs on the thread pool because this handler can be called from inside
            // the ping loop or the reconnect loop.
            Task.Run(() => host.Restart());
        }

        private void DistributorHost_ProcessExited(object sender, EventArgs e)
        {
            _watchdog.NotifyProcessExited();
        }

        /// <summary>
        /// Registers one failed reconnect attempt to the internal broker with the watchdog.
        /// </summary>
        public override void NotifyReconnectFailed()
        {
            _watchdog.NotifyReconnectFailed();
        }

        /// <summary>
        /// Clears the watchdog failure counters after the internal broker path recovered.
        /// </summary>
        public override void NotifyHealthy()
        {
            _watchdog.NotifyHealthy();
        }

#endregion

        private void Communication_Trace(object sender, TcIoTTraceEventArgs e)
        {
           HandleCommunicationTrace(e.ToInternalTraceEventArgs());
        }

        private void DisposeInternalComm()
        {
            try
            {
                if (_internalComm_Master != null)
                {
                    if (_internalComm_Master.Communication != null)
                    {
                        _internalComm_Master.Communication.ConnectionClosed -= CommClient_ConnectionClosed;
                        _internalComm_Master.Communication.ConnectionEstablished -= CommClient_ConnectionEstablished;
                    }
                    _internalComm_Master.Dispose();
                    _internalComm_Master = null;
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("InternalComm Master Disposed: " + ex.Message, ex.StackTrace);
            }

            try
            {
                if (_communication != null)
                {
                    _communication.Trace -= Communication_Trace;
                    _communication.Dispose();
                    _communication = null;
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerError("Internal MQTT Communication Disposed: " + ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Starts the periodic broadcast ping. Every 30 seconds a broadcast ping is sent to the internal
        /// clients. If the previous ping was not echoed in the meantime, the watchdog counts a failure; after
        /// two consecutive misses it requests a distributor host restart.
        /// </summary>
        private void StartBroadcastPing()
        {
            // Any earlier loop is stopped first, so only one ping loop runs at a time.
            StopBroadcastPing();
            Volatile.Write(ref _broadcastPingAwaitingEcho, 0);
            if (_internalComm_Master != null)
            {
                _internalComm_Master.BroadcastPingEchoed -= InternalCommMaster_BroadcastPingEchoed;
                _internalComm_Master.BroadcastPingEchoed += InternalCommMaster_BroadcastPingEchoed;
            }
            _broadcastPingCts = new CancellationTokenSource();
            CancellationToken ct = _broadcastPingCts.Token;
            // Each cycle sends a ping, which also checks whether the previous one was echoed, and
            // then waits 30 s. This means a missed echo is noticed only at the next send.
            _broadcastPingTask = Task.Run(async () =>
            {
                // The check runs as an awaited task: it yields at SendBroadcastPingAsync's / Task.Delay's await
                // points instead of pinning a thread-pool thread.
                try
                {
                    while (!ct.IsCancellationRequested)
                    {
                        await SendBroadcastPingAsync(ping: true, ct);
                        long delayStart = Environment.TickCount64;
                        await Task.Delay(BroadcastPingIntervalMs, ct);
                        // The measured time includes scheduling delay; for example, 37000 ms
                        // elapsed means 7000 ms late, which is over the 5000 ms tolerance and gets
                        // logged.
                        ReportHeartbeatGapIfStalled(Environment.TickCount64 - delayStart);
                    }
                }
                catch (TaskCanceledException)
                {
                    // Disconnected: stop pinging.
                }
                catch (OperationCanceledException)
                {
                    // Disconnected: stop pinging.
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogServerError("Broadcast ping: " + ex.Message);
                }
            }, ct);
        }

        /// <summary>
        /// Logs a warning if the ping-wait delay took considerably longer than requested. A barely overdue
        /// Task.Delay is normal scheduler latency and not reported — only gaps of several seconds indicate an
        /// actual stall (GC pause, thread-pool starvation, overloaded host/VM) that can explain connection drops
        /// happening concurrently.
        /// </summary>
        private void ReportHeartbeatGapIfStalled(long actualDelayMs)
        {
            long lateByMs = actualDelayMs - BroadcastPingIntervalMs;
            // Example: 34000 ms elapsed is 4000 ms late, within tolerance, so nothing is logged.
            if (lateByMs <= HeartbeatStallToleranceMs)
                return;

            ASP_Logging.LogServerWarning(
                $"Heartbeat gap detected: expected ~{BroadcastPingIntervalMs}ms between broadcast pings, " +
                $"actual {actualDelayMs}ms (+{lateByMs}ms late). This process was not scheduled in time " +
                "(GC pause/thread-pool starvation/system hang) - treat any connection drops around this " +
                "timestamp as a consequence of this stall, not a genuine network/broker failure. " +
                ASP_Logging.GetThreadPoolStatus());
        }

        /// <summary>
        /// Stops the periodic broadcast ping.
        /// </summary>
        private void StopBroadcastPing()
        {
            if (_internalComm_Master != null)
            {
                _internalComm_Master.BroadcastPingEchoed -= InternalCommMaster_BroadcastPingEchoed;
            }
            try
            {
                _broadcastPingCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            // Exchange ensures the token source is disposed only once, even if Stop is called from
            // Dispose and Disconnect at the same time.
            Interlocked.Exchange(ref _broadcastPingCts, null)?.Dispose();
            // The loop task is not awaited; it ends when it next observes the cancelled token.
            _broadcastPingTask = null;
        }

        /// <summary>
        /// Handles the echo of a broadcast ping and lets the watchdog reset its consecutive
        /// broadcast ping failure counter after a successful internal loop communication.
        /// </summary>
        private void InternalCommMaster_BroadcastPingEchoed(object sender, EventArgs e)
        {
            Volatile.Write(ref _broadcastPingAwaitingEcho, 0);
            if (_watchdog.PingFailures > 0)
            {
                ASP_Logging.LogServerInfo("Broadcast ping is echoed by the internal broker again.");
            }
            // Any echo resets both counters, including the reconnect count.
            _watchdog.NotifyHealthy();
        }

        /// <summary>
        /// Sends one broadcast ping and reports the result to the watchdog. On failure it is retried for
        /// <see cref="BroadcastPingRetries"/> attempts with a short delay; the watchdog counts the ping as
        /// failed only when every attempt failed.
        /// </summary>
        /// <param name="ping">True to mark the broadcast ping as a ping, false as a confirmation.</param>
        /// <param name="retryOnFailure">
        /// False performs exactly one attempt without any retry, which avoids blocking the calling thread
        /// for the retry delays.
        /// </param>
        private void SendBroadcastPing(bool ping, bool retryOnFailure = true)
        {
            // Sync-over-async: this blocks the calling thread until the send, and any retries, are
            // finished.
            SendBroadcastPingAsync(ping, CancellationToken.None, retryOnFailure).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sends one broadcast ping; the retry delays are awaited instead of blocking a thread.
        /// Used by the periodic liveness check.
        /// </summary>
        private async Task SendBroadcastPingAsync(bool ping, CancellationToken cancellationToken, bool retryOnFailure = true)
        {
            if (_internalComm_Master == null)
                return;
            // Exchange reads and clears the flag in one step, so each unanswered ping is counted
            // exactly once.
            if (Interlocked.Exchange(ref _broadcastPingAwaitingEcho, 0) != 0)
            {
                // The "+1" shows the count that this miss is about to reach.
                ASP_Logging.LogServerWarning($"Broadcast ping was not echoed by the internal broker within one ping interval ({_watchdog.PingFailures + 1}/{InternalCommWatchdog.PingFailureThreshold} before restart). {ASP_Logging.GetThreadPoolStatus()}");
                _watchdog.NotifyPingFailed(0);
            }

            int attempts = retryOnFailure ? BroadcastPingRetries : 1;
            int result = 0;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                // The field is read again on each attempt because it may be set to null while the
                // retry delay is running; a null channel counts as result -1.
                result = _internalComm_Master?.SendBroadcastPing(ping) ?? -1;
                if (result == 0)
                {
                    // Only a sent ping is marked as awaiting an echo; a failed send is counted
                    // separately below, so one interval can count two failures.
                    Volatile.Write(ref _broadcastPingAwaitingEcho, 1);
                    return;
                }
                if (attempt < attempts)
                {
                    ASP_Logging.LogServerDebug($"Broadcast ping attempt {attempt}/{attempts} failed (Result:{result}). Retrying...");
                    await Task.Delay(BroadcastPingRetryDelayMs, cancellationToken).ConfigureAwait(false);
                }
            }

            ASP_Logging.LogServerWarning($"Broadcast ping failed after {attempts} attempts (Result:{result}). {ASP_Logging.GetThreadPoolStatus()}");
            // A miss and an exhausted send can both be counted in one call, which with a threshold
            // of 2 is enough for an immediate restart request.
            _watchdog.NotifyPingFailed(result);
        }

        /// <summary>
        /// Creates a JSON payload from input struct and the activeStreamGuid
        /// </summary>
        /// <param name="input">The GetHistoricalStreamInput struct</param>
        /// <param name="globalActiveHistStreamGuid">The globalActiveHistStreamGuid</param>
        /// <returns>Returns a json payload</returns>
        public override string CreateStartHistoricalDataPayload(GetHistoricalStreamInput input, Guid globalActiveHistStreamGuid)
        {
            TcIoTAlySPInternal_GetHistorical_Cmd getCmd = new TcIoTAlySPInternal_GetHistorical_Cmd();
            getCmd.GetHistoricalInput = input;
            getCmd.GlobalActiveHistStreamGuid = globalActiveHistStreamGuid;
            return getCmd.ToString();
        }

        private void CommClient_ConnectionClosed(object sender, EventArgs e)
        {
            OnCommClientConnectionClosed(sender, e);
        }

        private void CommClient_ConnectionEstablished(object sender, EventArgs e)
        {
            OnCommClientConnectionEstablished(sender, e);
        }

        protected override void Dispose(bool disposing)
        {
            // The restart handler is removed before the host is closed, so closing it cannot start
            // a restart.
            _watchdog.RestartRequested -= Watchdog_RestartRequested;
            StopBroadcastPing();
            if (_distributorHost != null)
            {
                // Only the exit handler is removed here; the other host handlers stay attached
                // until Close.
                _distributorHost.ProcessExited -= DistributorHost_ProcessExited;
                _distributorHost.Close();
                _distributorHost = null;
            }
            DisposeInternalComm();
            base.Dispose(disposing);
        }
    }
}
