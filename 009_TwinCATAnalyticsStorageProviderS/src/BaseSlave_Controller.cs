using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalComm.Communication_Base;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave
{
    public abstract class BaseSlave_Controller<TComm, TChannel> : IDisposable
        where TComm : InternalCommunication_ServerBase
        where TChannel : BaseCommandChannel<TComm>
    {
        private Process Process_;
        private volatile bool _internalCommLostWhileProcessActive;
        private CancellationTokenSource _reconnectCts;
        private Task _reconnectTask;
        private bool _disposed;

        protected abstract TChannel CreateChannel(TComm comm);

        public abstract string SlaveType { get; }

        protected abstract string SlaveExeName { get; }

        protected abstract AlySPSlave_DescBase BuildSlaveDesc();

        protected BaseSlave_Controller(Guid identificatorGuid, string slaveExePath, TComm internalComm,
            bool autoRestartOnExit = true, bool autoReconnectInternalComm = true, bool restartOnReconnectWithoutProcess = true)
        {
            IdentificatorGuid = identificatorGuid;
            // A null path becomes empty, which StartProcess treats as nothing to launch.
            SlaveExePath = slaveExePath ?? string.Empty;
            InternalComm = internalComm;
            // CreateChannel is an abstract call made from the base constructor. It runs before the
            // derived constructor body, so overrides must not rely on derived fields.
            Channel = CreateChannel(internalComm);
            if (Channel != null)
                Channel.SlaveDescReceived += OnChannelSlaveDescReceived;

            AutoRestartOnExit = autoRestartOnExit;
            AutoReconnectInternalComm = autoReconnectInternalComm;
            RestartOnReconnectWithoutProcess = restartOnReconnectWithoutProcess;

            // Starting in Offline lets the first Start call proceed.
            _slaveState= SlaveStatus.offline;
            _statusMessage = "offline";
            AdditionalInformation = new Dictionary<string, string>();
        }

        public Guid IdentificatorGuid { get; }

        protected string SlaveExePath { get; }

        protected TComm InternalComm { get; }

        protected TChannel Channel { get; }

        public bool AutoRestartOnExit { get; }

        public bool AutoReconnectInternalComm { get; }

        public bool RestartOnReconnectWithoutProcess { get; }

        private SlaveStatus _slaveState;
        public SlaveStatus SlaveState => _slaveState;

        private string _statusMessage;
        public string StatusMessage => _statusMessage;

        /// <summary>
        /// Requires both a live process and a state in which the worker runs. Starting, Crashed and
        /// Offline never count.
        /// </summary>
        public bool Online => ProcessActive 
                           && (SlaveState == SlaveStatus.online 
                            || SlaveState == SlaveStatus.shuttingDown
                            || SlaveState == SlaveStatus.shuttingDown
                            || SlaveState == SlaveStatus.starting);

        public void SetSlaveState(SlaveStatus state, string slaveMessage = null)
        {
            bool descChanged = false;
            bool deactivate = false;
            bool wasOnline = ( _slaveState == SlaveStatus.online );

            if (state != _slaveState)
            {
                _slaveState = state;
                descChanged = true;
            }

            if (slaveMessage != null && slaveMessage != _statusMessage)
            {
                // Computed only when the message changes too, and true when the Running boundary
                // is crossed in either direction. wasOnline looks at Running alone, unlike the
                // Online property.
                deactivate= !( wasOnline == ( state == SlaveStatus.online ) );
                _statusMessage = slaveMessage;
                descChanged = true;
            }

            if (state == SlaveStatus.online)
                _restartAttempts = 1;

            if (descChanged) OnSlaveStateChanged();
            // refreshDesc is false because descChanged is already set whenever deactivate is, so
            // the description went out through SlaveStateChanged above. The event reports whether
            // the state is Running now, so it also covers becoming Running.
            if (deactivate) OnOnlineChanged(false);
        }

        protected virtual void OnSlaveStateChanged()
        {
            var e = BuildSlaveDesc();
            // A missing description is only logged, and no event is raised.
            if (e != null)
                SlaveStateChanged?.Invoke(this, new SlaveStateChangedEventArgs(e));
            else
                ASP_Logging.LogStorageDebug($"Slave {IdentificatorGuid}: cannot raise state change, description not available (slave probably offline).");
        }

        private void OnChannelSlaveDescReceived(object sender, InternalCommunication.EvtArgs.SlaveDescEventArgs data)
        {
            if (data.IsEmpty)
            {
                // TryEnter instead of lock: while Start, Stop, Dispose or exit handling holds the
                // lock, an empty description is dropped rather than blocking the channel's thread.
                if (!Monitor.TryEnter(_lifecycleLock))
                    return;

                try
                {
                    if (_disposed)
                        return;

                    StopProcess(null);
                    if (SlaveState != SlaveStatus.offline)
                        SetSlaveState(SlaveStatus.offline, "Storage description cleared. Storage is offline.");
                }
                finally
                {
                    Monitor.Exit(_lifecycleLock);
                }
                return;
            }

            SetSlaveState(data.Status, data.StatusMessage);
        }

        public Dictionary<string, string> AdditionalInformation { get; private set; }

        /// <summary>
        /// Raised when a fresh slave description is available.
        /// </summary>
        public event EventHandler<UpdatedStorageEventArgs> DescUpdated;

        /// <summary>
        /// Raised when the slave's state (or its status message) changes.
        /// </summary>
        public event EventHandler<SlaveStateChangedEventArgs> SlaveStateChanged;

        /// <summary>
        /// Raised when the slave transitions from offline to online or back.
        /// </summary>
        public event EventHandler<SlaveOnlineChangedEventArgs> SlaveOnlineChanged;

        protected void OnSlaveDescChanged(object sender)
        {
            var e = BuildSlaveDesc();
            if (e != null)
                DescUpdated?.Invoke(sender, new UpdatedStorageEventArgs(e));
            else
                ASP_Logging.LogStorageDebug($"Slave {IdentificatorGuid}: cannot raise description update, description not available.");
        }

        /// <summary>
        /// Invoked when the <c>AdditionalInformation</c> entries have changed; raises
        /// <see cref="DescUpdated"/> when requested.
        /// </summary>
        protected void OnAdditionalInformationChanged(bool refreshDesc = true)
        {
            if (refreshDesc) OnSlaveDescChanged(this);
        }

        protected void OnOnlineChanged(bool refreshDesc = true)
        {
            SlaveOnlineChanged?.Invoke(this, new SlaveOnlineChangedEventArgs(IdentificatorGuid, (SlaveState == SlaveStatus.online)));
            if (refreshDesc) OnSlaveDescChanged(this);
        }

        public int ProcessID
        {
            // -1 whenever no live worker process exists.
            get => ProcessActive ? Process_?.Id ?? -1 : -1;
        }

        protected System.Diagnostics.Process CurrentProcess => Process_;

        protected virtual bool ProcessActive
        {
            get
            {
                try
                {
                    // Reading Id or HasExited on a disposed Process, or one with no associated
                    // process, throws. That counts as not active.
                    return (Process_ != null && Process_.Id > 0) ? !Process_.HasExited : false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        protected void StartProcess()
        {
            // Silent no-op when a process reference is still held, the GUID is empty, or no path
            // is configured.
            if (Process_ != null || IdentificatorGuid == Guid.Empty || string.IsNullOrEmpty(SlaveExePath))
                return;

            ASP_Logging.LogStorageDebug($"Starting {SlaveType} process for: {IdentificatorGuid}");

            var startInfo = new System.Diagnostics.ProcessStartInfo();
            // On FreeBSD and Linux the worker's dll is handed to the dotnet host at a fixed path.
            // On Windows the executable is started directly by name.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
            {
                startInfo.FileName = "/usr/local/bin/dotnet";
                startInfo.ArgumentList.Add(Path.Combine(SlaveExePath, SlaveExeName + ".dll"));
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                startInfo.FileName = "/usr/bin/dotnet";
                startInfo.ArgumentList.Add(Path.Combine(SlaveExePath, SlaveExeName + ".dll"));
            }
            else
            {
                // Windows
                startInfo.FileName = Path.Combine(SlaveExePath, SlaveExeName);
            }

            AddProcessArguments(startInfo);

            startInfo.UseShellExecute = false;
            // Both streams must be redirected for BeginOutputReadLine and BeginErrorReadLine
            // below. Their lines are forwarded to the log through the handlers.
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            // Process.Start returns null when no new process was started. The exception is caught
            // in Start, which sets Crashed.
            Process_ = System.Diagnostics.Process.Start(startInfo) ?? throw new Exception(SlaveType + " process could not be started.");

            Process_.Disposed += Process_Disposed;
            Process_.ErrorDataReceived += Process_ErrorDataReceived;
            Process_.Exited += Process_Exited;
            Process_.OutputDataReceived += Process_OutputDataReceived;

            // Mark the process as one whose Exited event should be handled.
            Process_.EnableRaisingEvents = true;
            // The signal starts set, so waiters return at once when no process exists. Clearing it
            // here makes StopAndWaitForShutdown wait for this process's Exited event.
            _processExitedSignal.Reset();

            Process_.BeginOutputReadLine();
            Process_.BeginErrorReadLine();

            OnProcessStarted();
            OnProcessIDChanged();
        }

        protected virtual void AddProcessArguments(ProcessStartInfo startInfo)
        {
            // Arguments ( IdVal , CommunicationType , CommunicationSettings )
            startInfo.ArgumentList.Add(IdentificatorGuid.ToString());
            // Without InternalComm the worker still gets three arguments: MessageQueue and an
            // empty settings string.
            startInfo.ArgumentList.Add((InternalComm?.communicationType ?? CommunicationType.InternalMQTTBroker).ToString());
            startInfo.ArgumentList.Add(InternalComm?.CommunicationSettings ?? string.Empty);
        }

        /// <summary>
        /// Waits up to exitWaitTimeout (one minute when null) for the worker to exit on its own,
        /// then kills it. Returns true only while a process reference is still held afterwards.
        /// Dispose calls this before setting _disposed, so the guard does not skip teardown.
        /// </summary>
        protected virtual bool StopProcess(TimeSpan? exitWaitTimeout = default)
        {
            if (_disposed) return false;
            try
            {
                if (Process_ != null)
                {
                    ASP_Logging.LogStorageInfo("Stopping " + SlaveType + " process: " + Process_.ProcessName);

                    // Be patient, the slave may need time for a clean shutdown.
                    Process_.WaitForExitAsync().Wait(exitWaitTimeout ?? TimeSpan.FromMinutes(1));

                    if (Process_ != null)
                    {
                        if ( !Process_.HasExited )
                        {
                            // Hard shutdown
                            // Cancel stream reads BEFORE killing so the stream reader threads exit cleanly.
                            Process_.CancelOutputRead();
                            Process_.CancelErrorRead();

                            if (Process_.Id > 0 && !Process_.HasExited)
                            {
                                ASP_Logging.LogStorageDebug($"{SlaveType} process [{IdentificatorGuid}] did not stop in time and will be killed.");
                                // Kill() without arguments ends only the worker itself. Child
                                // processes are handled through StopChildProcesses.
                                Process_.Kill();
                            }
                        }
                        // Detach & Release
                        Process_.Disposed -= Process_Disposed;
                        Process_.ErrorDataReceived -= Process_ErrorDataReceived;
                        Process_.Exited -= Process_Exited;
                        Process_.OutputDataReceived -= Process_OutputDataReceived;
                        Process_.Dispose();

                        if (Process_ != null && Process_.HasExited)
                            Process_ = null;
                    }
                }
            }
            catch (InvalidOperationException)
            {
                if (Process_ != null) Process_.Dispose();
                Process_ = null;
            }
            // Raised on every call, even when nothing was stopped.
            OnProcessIDChanged();
            return ( Process_ != null );
        }

        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
                OnProcessOutput(e.Data);
        }

        private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
                OnProcessError(e.Data);
        }

        /// <summary>
        /// Handles an unexpected slave process termination (crash or external kill) without
        /// performing expensive teardown work directly on the process' exit-notification thread.
        /// </summary>
        private void Process_Exited(object sender, EventArgs e)
        {
            // Signal any StopProcess() caller that is waiting for the process to exit.
            _processExitedSignal.Set();

            int exitCode;
            try
            {
                // ExitCode can throw once Process_ was released. -1 is used when the code cannot
                // be read.
                exitCode = Process_?.ExitCode ?? -1;
            }
            catch (Exception)
            {
                exitCode = -1;
            }

            ASP_Logging.LogStorageInfo(
                $"{SlaveType} process: {IdentificatorGuid} exited." + (exitCode != 0 ? $" Exit Code: {exitCode}" : ""));

            // Run cleanup and the potential restart decision on a thread-pool thread.
            Task.Run(() =>
            {
                try
                {
                    HandleProcessExited(exitCode);
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogStorageError(
                        $"Error handling {SlaveType} process exit ({IdentificatorGuid}): {ex.Message}");
                }
            });
        }

        private void Process_Disposed(object sender, EventArgs e)
        {
            // Process Handle was disposed
            if (Process_ != null)
            {
                // Clears the reference when the Process is disposed elsewhere, so StartProcess can
                // launch a new one.
                Process_ = null;
            }
            ASP_Logging.LogStorageInfo(SlaveType + " process disposed");
        }

        // Derived Classes might override this for additional operations
        protected virtual void OnProcessStarted()
        {
        }

        protected virtual void OnProcessOutput(string data)
        {
            ASP_Logging.LogStorageInfo(SlaveType + " process OutputDataReceived: " + data);
        }

        protected virtual void OnProcessError(string data)
        {
            ASP_Logging.LogStorageInfo(SlaveType + " process ErrorDataReceived: " + data);
        }


        // Process OnExit Operation
        private void HandleProcessExited(int exitCode)
        {
            lock (_lifecycleLock)
            {
                if (_disposed)
                    return;

                try
                {
                    // Only an exit while Running or Starting had no shutdown behind it. In
                    // Stopping, Activating or any other state the exit is taken as expected and
                    // ends in Offline below.
                    if (SlaveState == SlaveStatus.online || SlaveState == SlaveStatus.starting)
            SetSlaveState(SlaveStatus.error, SlaveType + " process exited while active. No shutdown received.");

                    // The handle is released and the reference cleared here, so a restart below
                    // can start a fresh process.
                    StopProcess(null);
                    OnStopCleanup();
                    OnProcessIDChanged();

                    if (SlaveState == SlaveStatus.error)
                    {
                        // The process died unexpectedly. Automatic restart is opt-in: when
                        // disabled the slave stays Crashed and a restart has to be initiated manually.
                        if (!AutoRestartOnExit)
                        {
                            ASP_Logging.LogStorageError(
                                $"{SlaveType} [{IdentificatorGuid}]: process exited unexpectedly. Automatic restart is disabled; restart manually.");
                            StopChildProcesses();
                            // Set again with a new message so observers see why no restart
                            // follows.
                            SetSlaveState(SlaveStatus.error, SlaveType + " process exited; automatic restart disabled.");
                        }
                        else if (_restartAttempts <= MaxRestartAttempts)
                        {
                            ASP_Logging.LogStorageWarning(
                                $"{SlaveType} [{IdentificatorGuid}]: process exited unexpectedly, restarting (attempt {_restartAttempts}/{MaxRestartAttempts}).");
                            _restartAttempts++;
                            // Start takes _lifecycleLock again on the same thread, which Monitor
                            // allows. It goes ahead because the state is Crashed here.
                            Start();
                        }
                        else
                        {
                            ASP_Logging.LogStorageError(
                                $"{SlaveType} [{IdentificatorGuid}]: process exited unexpectedly and the restart limit was reached. Restart manually.");
                            StopChildProcesses();
                            SetSlaveState(SlaveStatus.error, SlaveType + " process exited; restart limit reached.");
                        }
                    }
                    else if (StopChildProcesses())
                    {
                        SetSlaveState(SlaveStatus.offline, SlaveType + " process exited.");
                    }
                    else
                    {
                        SetSlaveState(SlaveStatus.error, SlaveType + " process exited but its child processes could not be stopped.");
                    }
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogStorageError(
                        $"{SlaveType} [{IdentificatorGuid}]: error handling process exit: {ex.Message}");
                    SetSlaveState(SlaveStatus.offline, SlaveType + " process exited with handling error.");
                }
            }
        }

        protected virtual void OnProcessIDChanged()
        {
            ProcessIDChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Raised when <see cref="ProcessID"/> may have changed during start/terminate
        /// sequences. Available in case the client wants to be notified.
        /// </summary>
        public event EventHandler ProcessIDChanged;

        /// <summary>
        /// Attach to internal communication connection lifecycle events.
        /// Idempotent.
        /// </summary>
        protected void AttachInternalComm()
        {
            if (InternalComm == null) return;

            // Removing before adding keeps one subscription per handler, since Start attaches on
            // every call.
            InternalComm.ConnectionClosed -= InternalCommConnectionClosed;
            InternalComm.ConnectionClosed += InternalCommConnectionClosed;
            InternalComm.ConnectionEstablished -= InternalCommConnectionEstablished;
            InternalComm.ConnectionEstablished += InternalCommConnectionEstablished;

            SubscribeInternalCommEvents();
        }

        /// <summary>
        /// Detach from internal communication connection lifecycle events.
        /// </summary>
        protected void DetachInternalComm()
        {
            if (InternalComm == null) return;

            InternalComm.ConnectionClosed -= InternalCommConnectionClosed;
            InternalComm.ConnectionEstablished -= InternalCommConnectionEstablished;
            UnsubscribeInternalCommEvents();
        }

        /// <summary>
        /// Hook called when attaching to internal communication. Subclasses can subscribe to
        /// internal-communication-specific events here.
        /// </summary>
        protected virtual void SubscribeInternalCommEvents()
        {
        }

        /// <summary>
        /// Hook called when detaching from internal communication. Subclasses can detach from internal-communication-specific events.
        /// </summary>
        protected virtual void UnsubscribeInternalCommEvents()
        {
        }

        private void InternalCommConnectionClosed(object sender, EventArgs e)
        {
            // A reconnect is tried only when the connection is lost while the worker runs and no
            // stop is underway. A closure during Stopping or Offline is expected.
            if (AutoReconnectInternalComm && ProcessActive
                && SlaveState != SlaveStatus.shuttingDown
                && SlaveState != SlaveStatus.offline)
            {
                // Volatile because it is written on the communication thread and read on the
                // reconnect task.
                _internalCommLostWhileProcessActive = true;

                ASP_Logging.LogStorageInfo(
                    $"{SlaveType} [{IdentificatorGuid}]: internal communication lost while process is active. Trying to reconnect.");

                StartInternalCommReconnect();
            }
        }

        private void InternalCommConnectionEstablished(object sender, EventArgs e)
        {
            // Connection is restored. Only relevant if there was a connection loss while the process was still active.
            CancelInternalCommReconnect();
            // The pending reconnect loop is cancelled because the connection is already back.
            HandleInternalCommReconnected();
        }

        private void StartInternalCommReconnect()
        {
            if (InternalComm == null)
                return;

            lock (_reconnectLock)
            {
                // Avoid multiple concurrent reconnect attempts
                if (_reconnectTask != null && !_reconnectTask.IsCompleted)
                    return;

                // Disposes the token source of the previous, finished task before a new one
                // replaces it.
                CancelInternalCommReconnect();

                _reconnectCts = new CancellationTokenSource();
                // The token is captured so that a later Exchange clearing _reconnectCts does not
                // affect the running task.
                var token = _reconnectCts.Token;

                _reconnectTask = Task.Run(async () =>
                {
                    try
                    {
                        var reconnected = await InternalComm.Reconnect(token);

                        // HandleInternalCommReconnected also runs from the ConnectionEstablished
                        // handler. The flag it clears makes a later call return early.
                        if (reconnected)
                            HandleInternalCommReconnected();
                    }
                    catch (OperationCanceledException)
                    {
                        // Reconnect was cancelled.
                    }
                    catch (Exception ex)
                    {
                        ASP_Logging.LogStorageError(
                            $"{SlaveType} [{IdentificatorGuid}]: internal communication reconnect failed: {ex.Message}");
                    }
                });
            }
        }

        private void HandleInternalCommReconnected()
        {
            // The flag is set only by a connection loss while the worker was active, so reconnects
            // after an ordinary stop do nothing here.
            if (!_internalCommLostWhileProcessActive)
                return;

            _internalCommLostWhileProcessActive = false;

            // A live worker re-registers over the restored connection, so nothing is restarted.
            if (ProcessActive)
            {
                ASP_Logging.LogStorageInfo(
                    $"{SlaveType} [{IdentificatorGuid}]: internal communication reconnected while process is active. Slave should re-register.");
                return;
            }

            // Special case: connection was restored, but the process is not active.
            OnInternalCommReconnectedWithoutProcess();
        }

        /// <summary>
        /// Called when internal communication was lost while the slave process was active and the
        /// reconnect has succeeded, but the process has since terminated. By default the slave
        /// is restarted; when <see cref="RestartOnReconnectWithoutProcess"/> is false the restart
        /// is suppressed and the slave is set offline instead.
        /// </summary>
        protected virtual void OnInternalCommReconnectedWithoutProcess()
        {
            // Stopping or Offline means a stop was requested in the meantime, so no restart
            // follows.
            if (SlaveState == SlaveStatus.shuttingDown || SlaveState == SlaveStatus.offline)
                return;

            if (!RestartOnReconnectWithoutProcess)
            {
                ASP_Logging.LogStorageWarning(
                    $"{SlaveType} [{IdentificatorGuid}]: internal communication reconnected but the process is no longer active. Automatic restart is disabled; setting offline.");
                SetSlaveState(SlaveStatus.offline,
                    "Internal communication reconnected but the slave process was lost; automatic restart disabled.");
                return;
            }

            ASP_Logging.LogStorageWarning(
                $"{SlaveType} [{IdentificatorGuid}]: internal communication reconnected but the process is no longer active. Restarting.");

            // Crashed is set before Start because Start does nothing unless the state is Offline
            // or Crashed. From Running or Activating it would return without launching the worker.
            SetSlaveState(SlaveStatus.error,
                "Internal communication reconnected but the slave process was lost.");

            Start();
        }

        protected void CancelInternalCommReconnect()
        {
            // Exchange lets only one caller cancel and dispose a given token source when cancels
            // overlap.
            var cts = System.Threading.Interlocked.Exchange(ref _reconnectCts, null);

            if (cts != null)
            {
                try
                {
                    cts.Cancel();
                    cts.Dispose();
                }
                catch
                {
                    // Ignore cleanup errors
                }
            }
        }

        /// <summary>
        /// Maximum number of automatic restarts after the slave process exited unexpectedly.
        /// </summary>
        protected virtual int MaxRestartAttempts => 5;

        /// <summary>
        /// Delay, in milliseconds, between establishing internal communication and starting the
        /// slave process during <see cref="Start"/>. Gives the communication side time to become
        /// ready before the process tries to connect.
        /// </summary>
        protected virtual int StartConnectDelayMs => 300;

        /// <summary>
        /// Hook invoked by <see cref="Start"/> before internal communication is connected.
        /// Override to log type-specific startup properties. The default does nothing.
        /// </summary>
        protected virtual void LogStartupParameters()
        {
        }

        public virtual void Start()
        {
            lock (_lifecycleLock)
            {
                if (_disposed)
                    return;

                try
                {
                    // No-op unless Offline or Crashed, so repeated calls while Starting or Running
                    // do nothing.
                    if (SlaveState != SlaveStatus.offline && SlaveState != SlaveStatus.error)
                        return;

                    SetSlaveState(SlaveStatus.starting, "Starting " + SlaveType);

                    LogStartupParameters();

                    if (InternalComm == null)
                    {
                        ASP_Logging.LogStorageError(
                            $"{SlaveType} [{IdentificatorGuid}]: cannot start, internal communication is not defined.");
                        SetSlaveState(SlaveStatus.error, "Internal communication is not defined.");
                        return;
                    }

                    AttachInternalComm();

                    // Connect is awaited synchronously while the lock is held. A failure surfaces
                    // as an exception and is caught below.
                    if (!InternalComm.Connected)
                        InternalComm.Connect().Wait();

                    if (StartConnectDelayMs > 0)
                        Task.Delay(StartConnectDelayMs).Wait();

                    // Connected is checked again after the delay. Only a connected state lets the
                    // worker start.
                    if (!InternalComm.Connected)
                    {
                        ASP_Logging.LogStorageError(
                            $"{SlaveType} [{IdentificatorGuid}]: cannot start, internal communication could not be established.");
                        SetSlaveState(SlaveStatus.error, "Error connecting to internal communication.");
                        return;
                    }

                    // The worker is started only once the connection exists, and children follow
                    // the worker.
                    StartProcess();
                    StartChildProcesses();
                }
                catch (Exception ex)
                {
                    ASP_Logging.LogStorageError(
                        $"{SlaveType} [{IdentificatorGuid}]: cannot start: {ex.Message}");
                    SetSlaveState(SlaveStatus.error, "Error starting " + SlaveType + ".");
                }
            }
        }

        /// <summary>
        /// Request communication shutdown and wait for process termination.
        /// Derived classes can override this to provide graceful shutdown commands.
        /// </summary>
        public virtual void Stop()
        {
            lock (_lifecycleLock)
            {
                if (_disposed)
                    return;

                ASP_Logging.LogStorageInfo(
                    $"Stopping {SlaveType} [{IdentificatorGuid}].");

                // Captured before the state changes to Stopping below, which would hide that a
                // start was interrupted.
                bool wasStarting = SlaveState == SlaveStatus.starting;

                // Children are stopped first, whichever way the worker is stopped. The result
                // decides between Offline and Crashed at the end.
                bool childrenStopped = StopChildProcesses();

                // Only request a graceful shutdown when the slave process is expected to be running or starting.
                if (SlaveState == SlaveStatus.online || SlaveState == SlaveStatus.starting
                    || SlaveState == SlaveStatus.shuttingDown || SlaveState == SlaveStatus.starting)
                {
                    SetSlaveState(SlaveStatus.shuttingDown, "Stopping " + SlaveType + ".");

                    // When a request was sent and no start was in progress, the state stays
                    // Stopping and the method returns. The process exit then runs
                    // HandleProcessExited, whose non-crash branch sets Offline. A stop that
                    // interrupts Starting falls through and forces the process down.
                    if (TryRequestGracefulShutdown() && !wasStarting)
                    {
                        // Graceful shutdown requested; wait for process termination.
                        return;
                    }

                    // No communication available, or we interrupted a still-running start: force stop.
                }

                if (ProcessActive)
                {
                    SetSlaveState(SlaveStatus.shuttingDown, "Stopping " + SlaveType + " process.");
                    // A stop during Starting waits at most StartingStopExitTimeout (10 seconds)
                    // instead of one minute.
                    StopProcess(wasStarting ? StartingStopExitTimeout : null);
                }

                OnStopCleanup();
                OnProcessIDChanged();

                // If children ran, the overall stop is clean only if they stopped too.
                if (childrenStopped)
                {
                    SetSlaveState(SlaveStatus.offline, SlaveType + " stopped.");
                }
                else
                {
                    SetSlaveState(SlaveStatus.error, SlaveType + " stopped but its child processes could not be stopped.");
                }
            }
        }

        /// <summary>
        /// Brings up any child processes owned by the slave after its own process has started.
        /// Default is a no-op.
        /// </summary>
        protected virtual void StartChildProcesses()
        {
        }

        /// <summary>
        /// Stops any child processes owned by the slave. Called during <see cref="Stop"/> and after
        /// the slave process exits unexpectedly.
        /// </summary>
        /// <returns><c>true</c> when all child processes are gone or were not running; otherwise <c>false</c>.</returns>
        protected virtual bool StopChildProcesses()
        {
            return true;
        }

        /// <summary>
        /// Requests a shutdown and waits up to <paramref name="timeout"/> for the slave process to exit.
        /// If the process does not exit in time, it is forcefully terminated.
        /// </summary>
        /// <remarks>
        /// Intended for host-shutdown scenarios (e.g. <c>CancelKeyPress</c>), where a graceful slave
        /// exit is preferred over an immediate kill but a single unanswered shutdown request must not
        /// be allowed to hang the host process indefinitely.
        /// </remarks>
        /// <returns><c>true</c> when the slave process is no longer running at the end of the wait; otherwise <c>false</c>.</returns>
        public bool StopAndWaitForShutdown(TimeSpan timeout)
        {
            Stop();

            // Stop can return right after sending a graceful request. The signal then covers the
            // wait for the actual exit.
            if (!ProcessActive)
                return true;

            // A set signal returns at once, including the initial one when no process was ever
            // started.
            if (_processExitedSignal.Wait(timeout))
            {
                return !ProcessActive;
            }

            lock (_lifecycleLock)
            {
                // The process may have exited between the wait timing out and the lock being
                // taken.
                if (_disposed || !ProcessActive)
                    return !ProcessActive;

                ASP_Logging.LogStorageWarning(
                    $"{SlaveType} [{IdentificatorGuid}]: did not shut down within {timeout.TotalSeconds:0.#}s, forcing stop.");

                StopProcess(null);
                OnStopCleanup();
                OnProcessIDChanged();

                if (this.StopChildProcesses())
                {
                    SetSlaveState(SlaveStatus.offline, SlaveType + " stopped.");
                }
                else
                {
                    SetSlaveState(SlaveStatus.error, SlaveType + " stopped but its child processes could not be stopped.");
                }
            }

            return !ProcessActive;
        }

        /// <summary>
        /// Attempts graceful shutdown via internal communication and returns whether a request was sent.
        /// </summary>
        protected virtual bool TryRequestGracefulShutdown()
        {
            if (InternalComm == null)
                return false;

            // Pings the slave process
            InternalComm.SendPing(false);
            // Counts as sent whenever InternalComm exists. Stop then leaves the exit to the
            // worker.
            return true;
        }

        /// <summary>
        /// Optional cleanup hook when the slave stop sequence finished.
        /// </summary>
        protected virtual void OnStopCleanup()
        {
        }

        #region Dispose
        /// <summary>Dispose</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                // Serialize with Start()/Stop() so teardown cannot race an in-flight start/stop sequence.
                lock (_lifecycleLock)
                {
                    // Checked again under the lock because a concurrent Dispose may have finished
                    // while this call waited.
                    if (_disposed)
                        return;

                    // The channel handler is removed first, so a description arriving during
                    // teardown cannot call StopProcess.
                    if (Channel != null)
                        Channel.SlaveDescReceived -= OnChannelSlaveDescReceived;
                    CancelInternalCommReconnect();
                    DetachInternalComm();
                    // Runs before _disposed is set, since StopProcess returns at once after that.
                    StopProcess();
                    Channel?.Dispose();
                    _processExitedSignal.Dispose();

                    _disposed = true;
                }
            }
            else
            {
                // The finalizer path only marks the object disposed. Managed members such as the
                // Process are not touched here.
                _disposed = true;
            }
        }
        #endregion

        #region Equality / Comparison
        /// <summary> Debug </summary>
        public override string ToString()
        {
            return $"{SlaveType} [{IdentificatorGuid}]";
        }

        ~BaseSlave_Controller()
        {
            Dispose(false);
        }
        #endregion

        // --- Process lifecycle ---
        private readonly ManualResetEventSlim _processExitedSignal = new ManualResetEventSlim(true);

        // --- Reconnect handling ---
        private readonly object _reconnectLock = new object();
        private int _restartAttempts = 1;

        // Serializes Start()/Stop()/Dispose() processing so they cannot run concurrently and observe
        // a half-initialized lifecycle.
        private readonly object _lifecycleLock = new object();

        // Exit wait timeout used when Stop() interrupts a still-running start.
        private static readonly TimeSpan StartingStopExitTimeout = TimeSpan.FromSeconds(10);
    }
}
