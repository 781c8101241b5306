/*
 * Runs a slave process that connects to an internal communication broker, can open a data storage,
 * and reports its status and message to the broker as an instance description. The public
 * constructor stores the communication settings and builds the communication and storage. RunAsync
 * then logs the startup details, calls Connect, and calls Start, which starts the message
 * provider, the storage and the derived start logic. RunAsync then waits on a task that only Stop
 * completes. Stop can be reached through the cancellation token, an error status or a broker
 * shutdown message, and tears everything down in a fixed order. A closed connection starts a
 * background reconnect loop, and interlocked flags make Stop and Disconnect each do their work
 * only once per instance.
 */
using Logging;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.InternalComm;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcess.Services;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.IoT.Definition.Interop.Enum;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave
{
    /// <summary>
    /// Represents a base Slave for Communication.
    /// </summary>
    /// <remarks>
    /// This class serves as a base Slave for the storage and subProcess slaves, providing common functionality for
    /// connecting to an internal broker, handling messages, and managing slave status. Subclasses should implement the
    /// InternalComm property and customize the behavior as needed.
    /// </remarks>
    public abstract class BaseSlave_Client : IDisposable
    {
        /// <summary>
        /// Creates a slave with a configured internal communication and an optional storage.
        /// </summary>
        /// <param name="communicationType">The Communication Type to use (enum)</param>
        /// <param name="commSettings">Communication settings for the type</param>
        /// <param name="logMode">The debug log mode.</param>
        /// <param name="storageGuid">The GUID associated with the storage provider instance.</param>
        /// <param name="withMessageProvide">Enables the message provider.</param>
        /// <param name="withPing">Enables the shutdown monitoring.</param>
        /// <param name="withReconnect">Enables reconnecting after a closed connection.</param>
        public BaseSlave_Client(CommunicationType communicationType, string commSettings, ProviderSetting.DebugLogmodes logMode, Guid storageGuid = default, bool withMessageProvide = true, bool withPing = true, bool withReconnect = true)
        {
            // Storage is created before the communication is configured. ReconfigureInternalComm
            // throws when the communication type is None or the settings are empty, so the
            // constructor fails in that case. The three feature flags are set only after
            // configuration succeeds.
            _LogMode = logMode;
            InternalLogger = new InternalListLogger(255, Array.Empty<string>());
            // A default GUID skips storage creation, which leaves Settings null, so StorageGuid
            // reports Guid.Empty.
            if (storageGuid != default(Guid))
            {
                AddStorage(storageGuid);
            }
            ReconfigureInternalComm(communicationType, commSettings);
            MessageProviderEnabled = withMessageProvide;
            PingEnabled = withPing;
            ReconnectEnabled = withReconnect;
        }

        /// <summary>
        /// This constructor stores no communication type or settings. ConnectInternalComm would
        /// therefore throw inside ConfigureInternalComm, and connecting would fail, unless the
        /// derived class makes InternalComm non-null itself. The message provider is off by default
        /// here.
        /// </summary>
        protected BaseSlave_Client(ProviderSetting.DebugLogmodes logMode, bool withMessageProvide = false, bool withPing = true, bool withReconnect = true)
        {
            _LogMode = logMode;
            InternalLogger = new InternalListLogger(255, Array.Empty<string>());
            MessageProviderEnabled = withMessageProvide;
            PingEnabled = withPing;
            ReconnectEnabled = withReconnect;
        }

        /// <summary>
        /// The base class reads this property on every use, so the derived class decides when it
        /// becomes non-null, typically inside ConfigureInternalComm_Specific.
        /// </summary>
        protected abstract InternalCommunication_ClientBase InternalComm { get; }
        /// <summary>
        /// Gates StartStorage, StopStorage and the check in Start that throws when Storage is
        /// missing.
        /// </summary>
        protected abstract bool _WithStorage { get; }

        #region Settings

        protected TwinCAT.Analytics.StorageProvider.Settings.SlaveSettings Settings { get; private set; }
        protected DataStore Storage { get; private set; }
        /// <summary>
        /// Guid.Empty whenever AddStorage has not run, since Settings is then null.
        /// </summary>
        public Guid StorageGuid => Settings?.StorageInfos.StorageGUID ?? Guid.Empty;
        CommunicationType _CommunicationType;
        string _CommSettings;
        protected ProviderSetting.DebugLogmodes _LogMode;
        protected InternalListLogger InternalLogger;

        /// <summary>
        /// Read only in Start. When false, MessageProvider and MessageFunction stay null and no
        /// MsgReceived handler is attached.
        /// </summary>
        bool MessageProviderEnabled = false;
        ProvideMessages MessageProvider;
        MessagesService MessageFunction;

        /// <summary>
        /// AddStorage calls this. The public constructor runs AddStorage before any derived
        /// constructor body, so an override cannot rely on fields the derived constructor sets.
        /// </summary>
        protected virtual StorageUpdates CreateStorageUpdates()
        {
            return new StorageUpdates();
        }

        /// <summary>
        /// Replaces both Settings and Storage. The storage type and GUID are taken from the
        /// settings built from the GUID string, not from the argument directly.
        /// </summary>
        protected void AddStorage(Guid storageGuid)
        {
            Settings = new SlaveSettings(storageGuid.ToString());
            Storage = DataStore.CreateStorage(Settings.StorageInfos.DataStorageType, Settings.StorageInfos.StorageGUID, CreateStorageUpdates());
        }
        #endregion

        #region Status
        public ASP_Enum.SlaveStatus Status { get; private set; } = SlaveStatus.offline;
        public string Message { get; private set; }
        /// <summary>
        /// Returns true when neither value changed; otherwise it returns whatever OnStatusChanged
        /// returns. Status and message are compared separately, so a change to either one triggers
        /// the send.
        /// </summary>
        protected bool SetStatusAndMessage(SlaveStatus status, string message)
        {
            bool changed = false;
            if (Message != message)
            {
                Message = message;
                changed = true;
            }
            if (Status != status)
            {
                Status = status;
                changed = true;
                // Stop is started but not awaited, so this method continues while teardown runs.
                // Stop skips its own status change when the status is error, so there is no
                // recursion back into here.
                if (Status == SlaveStatus.error)
                {
                    ASP_Logging.LogStorageError("Shut down " + SlaveTypeName + " because of Error: " + message);
                    Stop();
                }
            }
            // For example, going from starting to error with a new message sets changed, starts
            // Stop, and then sends the description. That send may find the communication already
            // disconnected and return false after logging a warning.
            return changed ? OnStatusChanged() : true;
        }
        /// <summary>
        /// Override point run after every effective change. The default result tells the caller
        /// whether the broker received the new status.
        /// </summary>
        protected virtual bool OnStatusChanged()
        {
            return SendSlaveDescription();
        }

        /// <summary>
        /// Any non-zero code from SendSlaveInstanceDescription counts as failure. A missing or
        /// disconnected communication returns false with a warning instead of throwing.
        /// </summary>
        protected bool SendSlaveDescription()
        {
            if (InternalComm != null && InternalComm.Connected)
            {
                var StorageMGR_success = InternalComm.SendSlaveInstanceDescription(DateTime.Now, Status, Message);
                if (StorageMGR_success != 0)
                {
                    ASP_Logging.LogStorageError($"Send {SlaveTypeName} instance description. Error Code: {StorageMGR_success}");
                    return false;
                }
                return true;
            }
            ASP_Logging.LogStorageWarning($"Can't send description of {SlaveTypeName}, internal comm is not available/connected.");
            return false;
        }
        /// <summary>
        /// Called from OnDisconnecting while the communication is still connected. Failures are
        /// only logged and never stop the disconnect.
        /// </summary>
        protected void DeleteSlaveDescription()
        {
            if (InternalComm != null && InternalComm.Connected)
            {
                var StorageMGR_success = InternalComm.DeleteSlaveInstanceDescription();
                if (StorageMGR_success != 0)
                {
                    ASP_Logging.LogStorageError($"Delete {SlaveTypeName} instance description. Error Code: {StorageMGR_success}");
                    return;
                }
            }
            else
            {
                ASP_Logging.LogStorageWarning($"Can't delete description of {SlaveTypeName}, internal comm is not connected.");
            }
        }
        #endregion

        #region Startup info
        /// <summary>
        /// Override to log the startup parameters of the slave.
        /// </summary>
        protected virtual void LogStartupParameters()
        {
        }

        /// <summary>
        /// Builds a line such as "storage of type 'X' (GUID=..., Name='...') with parameters: ....
        /// Process: PID=..., ...". Missing settings fall back to "unknown" for the type and to
        /// empty strings for the name and parameters.
        /// </summary>
        protected string BuildStartupInfo()
        {
            SlaveSettings settings = GetSettingsForStartupLog();
            string storageType = settings?.StorageInfos?.DataStorageType.ToString() ?? "unknown";
            string storageName = settings?.StorageInfos?.StorageName ?? string.Empty;
            string parameters = settings?.GetStartupParameterSummary() ?? string.Empty;
            return $"storage of type '{storageType}' (GUID={StorageGuid}, Name='{storageName}') " + $"with parameters: {parameters}. Process: {GetProcessInfoSummary()}";
        }

        /// <summary>
        /// Prefers type-specific settings read from file for the current storage GUID. It falls
        /// back to the generic Settings when there is no storage, when the read returns null, or
        /// when the read throws. Errors are logged at debug level only.
        /// </summary>
        private SlaveSettings GetSettingsForStartupLog()
        {
            try
            {
                if (StorageGuid != Guid.Empty)
                    return SlaveSettings.CreateTypespecificSlaveSettings_ReadFromFile(StorageGuid) ?? Settings;
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageDebug("Startup log: could not read type-specific settings (" + e.Message + "); using generic settings.");
            }
            return Settings;
        }

        /// <summary>
        /// Each group of values sits in its own try block, so a failure in process queries still
        /// leaves the runtime values, and the reverse. Sizes are converted by integer division, for
        /// example 157286400 bytes / 1048576 = 150 MB.
        /// </summary>
        private static string GetProcessInfoSummary()
        {
            var parts = new List<string>();
            try
            {
                // The using block disposes the Process handle once its values are read.
                using (var process = Process.GetCurrentProcess())
                {
                    parts.Add($"PID={process.Id}");
                    parts.Add("Name=" + process.ProcessName);
                    parts.Add($"WorkingSetMB={process.WorkingSet64 / (1024L * 1024L)}");
                    parts.Add($"PrivateMemMB={process.PrivateMemorySize64 / (1024L * 1024L)}");
                    parts.Add($"Threads={process.Threads.Count}");
                    parts.Add($"PriorityClass={process.PriorityClass}");
                    parts.Add($"StartTime={process.StartTime:yyyy-MM-dd HH:mm:ss}");
                }
            }
            catch (Exception e)
            {
                parts.Add("ProcessInfoError=" + e.Message);
            }
            try
            {
                parts.Add("Runtime=" + RuntimeInformation.FrameworkDescription);
                parts.Add("OS=" + RuntimeInformation.OSDescription);
                parts.Add($"ProcessArch={RuntimeInformation.ProcessArchitecture}");
                parts.Add("Machine=" + Environment.MachineName);
                parts.Add($"CPUs={Environment.ProcessorCount}");
                // Passing false reads the current managed heap estimate without forcing a garbage
                // collection first.
                parts.Add($"GCHeapMB={GC.GetTotalMemory(false) / (1024L * 1024L)}");
            }
            catch (Exception e)
            {
                parts.Add("RuntimeInfoError=" + e.Message);
            }
            return string.Join(", ", parts);
        }
        #endregion

        #region Start/Stop
        /// <summary>
        /// Kept so that the reconnect loop started in CommClient_ConnectionClosed can link to the
        /// same cancellation as the running process.
        /// </summary>
        private CancellationToken _processCt;
        /// <summary>
        /// Completed only by Stop through TrySetResult. RunAsync awaits its task to know when the
        /// process has ended.
        /// </summary>
        private TaskCompletionSource<bool> _completionSource;
        public async Task RunAsync(bool withPing, CancellationToken cancellationToken)
        {
            // Let the derived slave emit startup parameters BEFORE anything that may throw,
            // so a failed connection still shows which settings and process were in effect.
            LogStartupParameters();

            // Must happen before Connect, because SubscribeToInternalCommEvents_base reads
            // PingEnabled at subscription time to decide on shutdown monitoring.
            if (!withPing)
            {
                DisablePing();
            }

            // A failed connect goes straight to Disconnect without Stop, since nothing has been
            // started yet.
            if (await Connect())
            {
                (Task processTask, bool Started) startResult;
                // If Start throws, for example because storage is required but missing, the slave
                // is stopped before the exception propagates to the caller.
                try
                {
                    startResult = await Start(cancellationToken);
                }
                catch
                {
                    await Stop();
                    throw;
                }
                var (processTask, started) = startResult;
                if (started)
                {
                    ASP_Logging.LogStorageInfo($"{SlaveTypeName} Process ({StorageGuid}) started ");

                    try
                    {
                        // The task completes when Stop calls TrySetResult, so this line blocks
                        // until cancellation, an error status or a broker shutdown leads to Stop.
                        await processTask;
                    }
                    catch (System.OperationCanceledException)
                    {
                        ASP_Logging.LogStorageInfo($"{SlaveTypeName} {StorageGuid} Stopping");
                    }
                    catch (Exception e)
                    {
                        ASP_Logging.LogStorageError($"Error in {SlaveTypeName} Client ({StorageGuid}): {e.Message}");
                    }

                    ASP_Logging.LogStorageInfo($"{SlaveTypeName} {StorageGuid} Stopping");
                }
                else
                {
                    ASP_Logging.LogStorageError($"{SlaveTypeName} Client ({StorageGuid}) failed to start.");
                }
                // If Stop already ran through the token or a shutdown, its interlocked guard makes
                // this call return immediately.
                await Stop();
                ASP_Logging.LogStorageInfo($"{SlaveTypeName} {StorageGuid} stopped ");
            }
            else
            {
                ASP_Logging.LogStorageError($"{SlaveTypeName} Client ({StorageGuid}) could not connect to internal Communication");
                await Disconnect();
            }
        }

        /// <summary>
        /// Invoked when the Storage Client re-Starts for (re-)connection. (re-)connects to the internal broker and listens for messages.
        /// </summary>
        /// <remarks>This method sets up the internal broker client to listen for messages and processes them by writing status updates
        /// and receiving results asynchronously.</remarks>
        /// <returns>true if succeded.</returns>
        /// <exception cref="ObjectDisposedException"></exception>
        public async Task<(Task processTask,bool Started)> Start(CancellationToken token = default)
        {
            // A disposed slave cannot be restarted. A fresh completion source is created for every
            // Start, so RunAsync always waits on the current run.
            if (_disposed) throw new ObjectDisposedException(GetType().Name);
            _completionSource = new TaskCompletionSource<bool>();
            _processCt = token; 
            // The registered callback calls Stop without awaiting it. If the token is already
            // cancelled, Register runs the callback immediately, during this call.
            _processCt.Register(() => Stop());

            // Incoming MsgReceived commands go to MessageFunction.Execute, while ProvideMessages
            // uses the same communication and the internal logger's log list.
            if (MessageProviderEnabled)
            {
                MessageProvider = new ProvideMessages(InternalComm, InternalLogger.Logs);
                MessageProvider.ProviderError += OnProviderError;
                MessageProvider.Start();
                MessageFunction = new MessagesService(InternalComm, InternalLogger.Logs, 255);
                InternalComm.MsgReceived += OnMsgReceived;
            }

            if (_WithStorage)
            {
                if (Storage == null || Storage == null)
                    throw new Exception("Can not Start Storage, because Client to Storage Source is not initialised.");
            }

            // This holds for every status except error, so a slave already in error keeps its
            // error status and message instead of being set back to starting.
            if (Status != SlaveStatus.error || Status == SlaveStatus.starting_withError)
            {
                SetStatusAndMessage(SlaveStatus.starting, "Starting Storage Client");
            }

            // The order is storage first, then the derived start, whose result becomes the Started
            // flag, and then derived event subscriptions.
            StartStorage();
            bool result = await ProcessStartSpecific();
            SubscribeToInternalCommEvents_Specific();

            // The returned task stays pending after Start returns; it completes only when Stop
            // runs.
            return (_completionSource.Task,result);
        }

        /// <summary>
        /// Used in every log line and status message this class writes.
        /// </summary>
        protected abstract string SlaveTypeName { get; }
        public abstract Task<bool> ProcessStartSpecific();
        protected abstract void SubscribeToInternalCommEvents_Specific();
        protected abstract void UnsubscribeFromInternalCommEvents_Specific();
        #region Storage

        /// <summary>
        /// Handlers are attached before Connect so events raised during connecting are caught.
        /// Cancellation exceptions are ignored and other errors are logged. The final status check
        /// runs in every case, so OnStorageNotConnected fires after a logged failure too.
        /// </summary>
        private void StartStorage()
        {
            if (!_WithStorage || Storage == null) return;

            // Start storage
            Storage.ConnectionClosed += OnStorageConnectionClosed;
            Storage.ConnectionEstablished += OnStorageConnectionEstablished;

            try
            {
                Storage.Connect(true);
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                // Cancellation during shutdown - don't treat as error
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation during shutdown - don't treat as error
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageError($"Storage cannot connect. ({e.Message}) - [{e.StackTrace}]");
            }

            // React on connected storage
            if (Storage.StorageStatus != eStorageStatus.Connected)
                OnStorageNotConnected();
        }

        /// <summary>
        /// Method to handle the scenario where the storage provider is not connected.
        /// </summary>
        protected virtual void OnStorageNotConnected()
        {
            // do nothing
        }

        /// <summary>
        /// Handler for when the storage connection is established.
        /// </summary>
        protected virtual void OnStorageConnectionEstablished(object sender, EventArgs e)
        {
            // do nothing
        }

        /// <summary>
        /// Handler for when the storage connection is closed.
        /// </summary>
        protected virtual void OnStorageConnectionClosed(object sender, ConnectionClosed_EventArg e)
        {
            // do nothing
        }
        #endregion

        /// <summary>
        /// Invoked when the Storage Client Stops. Clean up processes.
        /// </summary>
        protected virtual Task ProcessStopSpecific() 
        {
            // Runs inside Stop after derived unsubscription and before the storage is
            // disconnected.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Set by the first Stop and never reset, so every later Stop call on this instance returns
        /// at once.
        /// </summary>
        private int _isStopping = 0;
        protected bool IsStopping => _isStopping != 0;

        public async Task Stop()
        {
            // CompareExchange returns the old value; 1 means another call has already claimed the
            // stop.
            if (Interlocked.CompareExchange(ref _isStopping, 1, 0) == 1)
            {
                ASP_Logging.LogStorageDebug("BaseSlave Stop already in progress, ignoring subsequent call.");
                return;
            }

            // The shuttingDown status is broadcast first, while the communication is still
            // connected. The derived cleanup, storage, disconnect (which deletes the description)
            // and message provider follow in that order.
            if (Status != SlaveStatus.error && Status != SlaveStatus.shuttingDown)
                SetStatusAndMessage(SlaveStatus.shuttingDown, "Stopping " + SlaveTypeName);
            UnsubscribeFromInternalCommEvents_Specific();
            await ProcessStopSpecific();
            StopStorage();
            await Disconnect();
            MessageProvider?.Stop();
            // Null when Start never ran. TrySetResult does not throw if the task is already
            // completed, and completing it lets RunAsync resume.
            _completionSource?.TrySetResult(true);
        }
        /// <summary>
        /// Mirrors StartStorage: it removes the same two handlers before disconnecting, so no
        /// storage events reach this slave afterwards.
        /// </summary>
        private void StopStorage()
        {
            if (!_WithStorage || Storage == null) return;

            // Stop storage
            Storage.ConnectionClosed -= OnStorageConnectionClosed;
            Storage.ConnectionEstablished -= OnStorageConnectionEstablished;
            Storage.Disconnect();
        }
        #endregion

        #region Connect / Disconnect
        /// <summary>
        /// Supplies the token for Connect. Disconnect and reconfiguration replace it with null,
        /// after which Connect uses CancellationToken.None.
        /// </summary>
        private CancellationTokenSource _connectionCts = new CancellationTokenSource();
        /// <summary>
        /// Set by the first Disconnect and never reset, so later calls do nothing.
        /// </summary>
        private int _isDisconnected = 0;
        private Task _reconnectTask;
        private CancellationTokenSource _reconnectCts;

        /// <summary>
        /// A cancelled token source is replaced with a fresh one, so a new connect attempt is not
        /// cancelled at once. Any exception is logged and reported as false.
        /// </summary>
        public async Task<bool> Connect()
        {
            try
            {
                if (_connectionCts?.IsCancellationRequested ?? false)
                {
                    _connectionCts?.Dispose();
                    _connectionCts = new CancellationTokenSource();
                }

                return await ConnectInternalComm(_connectionCts?.Token ?? CancellationToken.None);
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageError("Error connecting SubProcessSlave: " + e.ToString());
            }
            return false;
        }
        /// <summary>
        /// The reconnect loop is stopped first so it cannot reconnect during teardown.
        /// OnDisconnecting runs before the token is cancelled and the communication disposed, so it
        /// can still send. The logger is detached and closed even when there is no communication.
        /// </summary>
        public async Task Disconnect()
        {
            if (Interlocked.CompareExchange(ref _isDisconnected, 1, 0) == 1)
                return;

            await StopReconnect();
            if (InternalComm != null)
            {
                OnDisconnecting();
                try
                {
                    _connectionCts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    Interlocked.Exchange(ref _connectionCts, null)?.Dispose();
                }
                UnsubscribeFromInternalCommEvents_base();
                InternalComm.Dispose();
            }
            InternalLogger.Detach();
            InternalLogger.Close();
        }

        /// <summary>
        /// Invoked before the client is disconnected. Can be used to clean up before disconnecting.
        /// </summary>
        protected virtual void OnDisconnecting() 
        {
            // The default removes this slave's description from the broker; an override that skips
            // the base call leaves the description in place.
            DeleteSlaveDescription();
        }

        /// <summary>
        /// Creates the communication on demand and subscribes to connection events before
        /// connecting, so the ConnectionEstablished raised by this connect is seen. A missing
        /// configuration throws inside ConfigureInternalComm, which is logged here and returned as
        /// false.
        /// </summary>
        private async Task<bool> ConnectInternalComm(CancellationToken cancellationToken)
        {
            try
            {
                if (InternalComm == null)
                    ConfigureInternalComm();

                // subscribe for connection events
                SubscribeToInternalCommEvents_base();

                if (await InternalComm.Connect(cancellationToken))
                {
                    // This status change also sends the instance description, now that the
                    // communication is connected.
                    SetStatusAndMessage(SlaveStatus.starting, "Communication connected");
                    return true;
                }

                // Connect failed permanently: drop the connection subscribers before giving up,
                // so the internal communication no longer holds references to this slave.
                UnsubscribeFromInternalCommEvents_base();
                // Sending the description fails here because the connection is down, so it only
                // logs a warning.
                SetStatusAndMessage(SlaveStatus.starting_withError, "Communication failed");
                return false;
            }
            catch (Exception e)
            {
                ASP_Logging.LogStorageError("Error connecting to internal Broker: " + e.ToString());
            }
            return false;
        }

        /// <summary>
        /// When reconfiguring an existing communication, the pending connection token is cancelled
        /// and released, and the old communication is disposed before the derived class builds a
        /// new one.
        /// </summary>
        private void ConfigureInternalComm(bool reconfigure = false)
        {
            if (reconfigure && InternalComm != null)
            {
                try
                {
                    _connectionCts.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
                finally
                {
                    // Set the reference to null before disposing so that any concurrently running tasks see null and skip use.
                    Interlocked.Exchange(ref _connectionCts, null)?.Dispose();
                }
                InternalComm.Dispose();
            }

            // Both a real communication type and non-empty settings are required; otherwise the
            // method throws.
            if (_CommunicationType != CommunicationType.None && !String.IsNullOrEmpty(_CommSettings))
            {
                ConfigureInternalComm_Specific(this._CommunicationType, this._CommSettings, reconfigure);
            }
            else 
            {
                throw new Exception("Internal communication not configured due to missing or invalid settings.");
            }
        }

        /// <summary>
        /// Environment Variable for Internal Communication. Definition: [PROTOCOLTYPE] [PROTOCOL SETTINGS]
        /// </summary>
        /// <param name="communicationType">The Communication Type to use (enum)</param>
        /// <param name="commSettings">Communication settings for the type</param>
        private void ReconfigureInternalComm(CommunicationType communicationType, string commSettings)
        {
            // The values are stored before configuring because ConfigureInternalComm reads them
            // from these fields and not from parameters.
            this._CommunicationType = communicationType;
            this._CommSettings = commSettings;

            ConfigureInternalComm(reconfigure: true);
        }
        /// <summary>
        /// After this returns, the base class expects InternalComm to reflect the newly configured
        /// communication.
        /// </summary>
        protected abstract void ConfigureInternalComm_Specific(CommunicationType communicationType, string commSettings, bool reconfigure = false);


        /// <summary>
        /// Read only when subscribing, so changing it after connecting affects only the next
        /// subscription.
        /// </summary>
        public bool PingEnabled { get; private set; }
        public void DisablePing()
        {
            PingEnabled = false;
        }
        /// <summary>
        /// Read at each ConnectionClosed event to decide whether to start the reconnect loop.
        /// </summary>
        public bool ReconnectEnabled { get; private set; }
        public void DisableReconnect()
        {
            ReconnectEnabled = false;
        }
        private void SubscribeToInternalCommEvents_base()
        {
            // C# events accept the same handler more than once, so removing first keeps repeated
            // connects from registering duplicate handlers.
            UnsubscribeFromInternalCommEvents_base();
            if (InternalComm != null)
            {
                // subscribe for connection events
                InternalComm.ConnectionEstablished += CommClient_ConnectionEstablished;
                InternalComm.ConnectionClosed += CommClient_ConnectionClosed;

                if (!PingEnabled)
                    InternalComm.DisableShutdownMonitoring();
                InternalComm.ShutdownReceived += OnShutdownReceived;
            }
        }

        /// <summary>
        /// Also removes the MsgReceived handler that Start attached, so message forwarding ends
        /// together with the connection handlers.
        /// </summary>
        private void UnsubscribeFromInternalCommEvents_base()
        {
            if (InternalComm != null)
            {
                // unsubscribe from connection events
                InternalComm.ConnectionEstablished -= CommClient_ConnectionEstablished;
                InternalComm.ConnectionClosed -= CommClient_ConnectionClosed;
                InternalComm.MsgReceived -= OnMsgReceived;
                InternalComm.ShutdownReceived -= OnShutdownReceived;
            }
        }

        private void CommClient_ConnectionEstablished(object sender, EventArgs e)
        {
            ASP_Logging.LogStorageInfo("TwinCAT Analytics StorageProvider " + SlaveTypeName + ": Internal Comm connection established");
            OnConnectionEstablished();
        }
        protected virtual void OnConnectionEstablished() { }

        private void CommClient_ConnectionClosed(object sender, EventArgs e)
        {
            ASP_Logging.LogStorageInfo("TwinCAT Analytics StorageProvider " + SlaveTypeName + ": Internal Comm connection closed. " + ASP_Logging.GetThreadPoolStatus());

            // Only one reconnect loop runs at a time; a close event while a loop is still running
            // starts nothing new.
            if (ReconnectEnabled)
            {
                if (_reconnectTask == null || _reconnectTask.IsCompleted)
                {
                    // Link the reconnect token onto _processCt so external cancellation also
                    // tears the reconnect loop down.
                    _reconnectCts = _processCt == default
                        ? new CancellationTokenSource()
                        : CancellationTokenSource.CreateLinkedTokenSource(_processCt);
                    // Passing the token to Task.Run means the loop never starts if cancellation
                    // was already requested.
                    _reconnectTask = Task.Run(TryReconnect, _reconnectCts.Token);
                }
            }
        }
        /// <summary>
        /// Retries until success or cancellation. The delay doubles after each failure, capped at
        /// 60 s: 1000, 2000, 4000, 8000, 16000, 32000, then 60000 ms, since 64000 is capped.
        /// Success calls OnReconnected and leaves the loop.
        /// </summary>
        private async Task TryReconnect()
        {
            ASP_Logging.LogStorageInfo("TwinCAT Analytics StorageProvider " + SlaveTypeName + ": MAIN COM try reconnect");
            int retryDelay = 1000; // Start with 1 second

            while (_reconnectCts != null && !_reconnectCts.Token.IsCancellationRequested)
            {
                try
                {
                    // Wait until Broker is Ready
                    if (await InternalComm.Reconnect(_reconnectCts.Token))
                    {
                        // Reconnect successful
                        OnReconnected();
                        ASP_Logging.LogStorageInfo("Reconnect successful.");
                        break; // Exit the loop
                    }
                    else
                    {
                        // Reconnect failed
                        ASP_Logging.LogStorageError("Reconnect failed. Trying again.");
                    }

                    // Cancellation during this wait throws, which the catch below treats as a stop
                    // request and answers by leaving the loop.
                    await Task.Delay(retryDelay, _reconnectCts.Token);
                    retryDelay = Math.Min(retryDelay * 2, 60000); // Exponential backoff up to 60 seconds
                }
                catch (Exception e)
                {
                    // Check if cancellation is requested and the process is stopping
                    if (_reconnectCts != null && !_reconnectCts.Token.IsCancellationRequested)
                    {
                        ASP_Logging.LogStorageError("Error reconnecting to internal Broker: " + e.ToString() + " | Trying again.");
                        // A cancellation during this wait leaves the method, ending the task as
                        // cancelled; StopReconnect tolerates that.
                        await Task.Delay(retryDelay, _reconnectCts.Token);
                        retryDelay = Math.Min(retryDelay * 2, 60000);
                    }
                    else
                    {
                        ASP_Logging.LogStorageInfo("Cancellation requested. Stopping reconnect attempts.");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Re-sends the current status and message over the restored connection; a failure is only
        /// logged as a warning.
        /// </summary>
        protected virtual void OnReconnected()
        {
            if (!SendSlaveDescription())
            {
                ASP_Logging.LogStorageWarning($"Can't re-send {SlaveTypeName} instance description after reconnect.");
            }
        }

        /// <summary>
        /// Cancels the loop, clears and disposes its token source, then waits for the loop to
        /// finish while ignoring cancellation. This ensures no reconnect attempt overlaps the
        /// disconnect that follows.
        /// </summary>
        private async Task StopReconnect()
        {
            _reconnectCts?.Cancel();

            // Clear the reference so any concurrent code sees null, then dispose the captured instance.
            Interlocked.Exchange(ref _reconnectCts, null)?.Dispose();

            var task = Interlocked.Exchange(ref _reconnectTask, null);
            if (task != null && !task.IsCompleted)
            {
                try
                {
                    await task;
                }
                catch (System.OperationCanceledException)
                {
                }
            }
        }

        /// <summary>
        /// Attached only when the message provider is enabled, which is also the only case in which
        /// MessageFunction is created.
        /// </summary>
        private void OnMsgReceived(object sender, MsgEventArgs e)
        {
            MessageFunction.Execute(e.Cmd);
        }

        /// <summary>
        /// Event handler for ShutdownReceived: triggered when a shutdown command is received from the internal communication.
        /// Handles the shutdown asynchronously and stops the slave.
        /// </summary>
        private void OnShutdownReceived(object sender, ShutdownEventArgs e)
        {
            // Runs on the thread pool, so the communication's event dispatch is not blocked while
            // Stop disconnects and disposes that same communication. Errors are logged inside
            // HandleShutdownReceivedAsync.
            Task.Run(() => HandleShutdownReceivedAsync(e));
        }

        private async Task HandleShutdownReceivedAsync(ShutdownEventArgs e)
        {
            try
            {
                OnBeforeShutdown(e);
                // Falls back to "Shutdown received" when the event arguments or their reason are
                // null.
                ASP_Logging.LogStorageInfo(SlaveTypeName + " shutting down (" + (e?.Reason ?? "Shutdown received") + ")");
                await Stop();
            }
            catch (Exception ex)
            {
                // Errors from OnBeforeShutdown or Stop are logged here and never reach the thread
                // pool.
                ASP_Logging.LogStorageError("Shutdown Received Error: " + ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Called before the process is forced to stop during a shutdown. 
        /// Override in derived classes to implement custom shutdown behavior.
        /// </summary>
        protected virtual void OnBeforeShutdown(ShutdownEventArgs e)
        {
            // Default implementation does nothing.
        }

        /// <summary>
        /// Let this override for monitoring the provider error.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected virtual void OnProviderError(object sender, SlaveProviderErrorEventArgs e)
        { }

        #endregion connect / disconnect

        /// <summary>
        /// Implements IDisposable: Dispose.
        /// </summary>
        public void Dispose()
        {
            // Finalization is suppressed because the explicit path has already done the cleanup.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _disposed;

        /// <summary>
        /// Only an explicit Dispose runs Disconnect, and any error from it is swallowed; the
        /// finalizer path just sets the flag. Once disposed, Start throws ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                try
                {
                    Disconnect().GetAwaiter().GetResult(); // Synchronous-over-async wait, be aware of potential deadlocks.
                }
                catch { }
            }

            _disposed = true;
        }

        // Finalizer as a fallback if Dispose isn't called
        ~BaseSlave_Client()
        {
            // Passes false, so no disconnect runs from the finalizer thread.
            Dispose(false);
        }
    }
}
