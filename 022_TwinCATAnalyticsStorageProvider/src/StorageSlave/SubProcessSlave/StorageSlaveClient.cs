/*
 * Runs the storage side of a worker process: it connects to the main process through an internal
 * communication client, routes each incoming command to a matching service, and publishes state
 * through a set of providers. ConfigureInternalComm_Specific has to create the client before
 * SubscribeToInternalCommEvents_Specific can attach the twelve command handlers.
 * ProcessStartSpecific starts the cleanup sub-process first, then builds the services, and finally
 * starts the providers. ProcessStopSpecific takes them down in roughly the reverse order. The
 * record process list and the historical-stream process dictionary are shared by several services
 * and providers. Slave status comes from storage connection events and initial-providing updates,
 * and these are serialized by one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.Info;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using TwinCAT.Analytics.StorageProvider.InternalCommunication.EvtArgs;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Storage;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Process;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Function;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Provider;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Cleanup;
using TwinCAT.Analytics.StorageProvider.StorageSlave.Services.Helper;

namespace TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave
{
    /// <summary>
    /// Holds one service per command kind and one provider per published description. The command
    /// handlers below only forward event arguments to these objects.
    /// </summary>
    public class StorageSlaveClient : BaseSlave_Client
    {
        // Communication with main
        private SlaveComm_Client _internalComm;

        // Slave services which provide (P) or react to a function (F)
        private InfoService InfoServiceFunction;
        private RecordStreamService RecordStreamFunction;
        /// <summary>
        /// Built with accessors rather than the objects themselves, because HistStreamService is
        /// created later in start and the cleanup controller can be replaced by stop and start.
        /// </summary>
        private DeleteRecordsService DeleteRecordsServiceFuntcion;
        private ControlRecordsService ControleRecordsFunction;
        private GetHistStreamService GetHistoricalStreamFunction;
        private ChangeHistoricalStreamStateService ChangeHistoricalStreamStateFunction;
        private CancelHistStreamService CancelHistStreamFunction;
        private RestartHistStreamService RestartHistStreamFunction;
        private ChangeHistStreamService ChangeHistStreamFunction;
        private SetHistoricalPropertiesService SetHistoricalPropertiesServiceFunction;
        private DeleteHistoricalStreamsService DeleteHistoricalRecordingsFuntcion;

        /// <summary>
        /// Each of these four providers is created only while its field is null, so a repeated
        /// start reuses the running instance instead of building a second one.
        /// </summary>
        private ProvideStatistics StatisticsProvider;
        private ProvideHistoricalStreamService HistStreamService;
        private ProvideOnGoingRecordings OnGoingRecordingsProvider;
        private ProvideActiveHistStreams ActiveHistoricalStreamProvider;
        /// <summary>
        /// Set by StartCleanupProcess and cleared by StopCleanupProcess. It stays null when no
        /// cleanup communication could be created, which is why most uses go through the
        /// null-conditional operator.
        /// </summary>
        private CleanupSlave_Controller _cleanupController;

        /// <summary>
        /// Shared list of running record processes. The record, control and historical-stream
        /// services read it, as do the ongoing-recordings provider and the cleanup notifications.
        /// </summary>
        private RecordDataProcessList RecordProcessList = new RecordDataProcessList();
        /// <summary>
        /// Shared dictionary of running historical-stream processes. The get, change-state, cancel,
        /// restart and change services use it, along with the active-streams provider.
        /// </summary>
        private GetHistDataProcessDictionary GetHistDataProcessDict = new GetHistDataProcessDictionary();
        /// <summary>
        /// Guards _initialProvidingState and the status writes that depend on it. Without it,
        /// connection and providing events arriving on different tasks could overwrite each other's
        /// status.
        /// </summary>
        private readonly object _initialProvidingStateLock = new object();
        /// <summary>
        /// Last initial-providing state reported by the historical-stream provider. It starts at
        /// Update, so a connected storage shows the starting status until the provider reports
        /// progress.
        /// </summary>
        private HistoricalStreamProvidingUpdateState _initialProvidingState = HistoricalStreamProvidingUpdateState.Update;

        /// <summary>
        /// Maps a cleanup key to the historical ID it last resolved to. A later description whose
        /// target record can no longer be looked up still maps to that ID.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, long> _cleanupHistoricalIDCache = new ConcurrentDictionary<Guid, long>();

        /// <summary>
        /// Guid.Parse throws a FormatException when storageGuid is not a valid GUID string, so an
        /// invalid value fails at construction.
        /// </summary>
        public StorageSlaveClient(string storageGuid, CommunicationType communicationType, string communicationSettings, ProviderSetting.DebugLogmodes logMode)
            : base(communicationType, communicationSettings, logMode, Guid.Parse(storageGuid))
        {
        }

        /// <summary>
        /// Test only constructor for unit-testing the storage slave helper path without heavy startup.
        /// </summary>
        internal StorageSlaveClient(
            SlaveComm_Client mockComm,
            ProviderSetting.DebugLogmodes logMode = ProviderSetting.DebugLogmodes.All)
            : base(logMode, withMessageProvide: true)
        {
            // Injects the communication client directly. ConfigureInternalComm_Specific then keeps
            // it unless it is called with reconfigure set.
            _internalComm = mockComm;
        }

        protected override bool _WithStorage => true;
        protected override string SlaveTypeName => "StorageSlave";
        /// <summary>
        /// The base class reaches the communication client only through this property, so it sees
        /// whatever the field holds at the time of access.
        /// </summary>
        protected override InternalComm.InternalCommunication_ClientBase InternalComm => _internalComm;

        protected override void ConfigureInternalComm_Specific(CommunicationType communicationType, string commSettings, bool reconfigure = false)
        {
            // An existing client is kept as is unless a reconfigure is requested. In that case it
            // is disposed and cleared before a new one is created.
            if (_internalComm != null)
            {
                if (reconfigure)
                {
                    _internalComm.Dispose();
                    _internalComm = null;
                }
                else
                {
                    return;
                }
            }

            // A storage without a GUID cannot get a communication client, so setup stops here with
            // an exception.
            if (StorageGuid == default)
            {
                throw new Exception("StorageGuid is default, skipping internal communication setup.");
            }

            // A null factory result becomes an InvalidOperationException. A client is initialized
            // with the settings only after it has been created.
            _internalComm = SlaveComm_Client.GetCommunication(StorageGuid, _LogMode, communicationType)
                ?? throw new InvalidOperationException("Failed to create internal communication.");
            _internalComm.InitializeCommunication(commSettings);
        }

        protected override void SubscribeToInternalCommEvents_Specific()
        {
            // Without a client there is nothing to attach to, so the call silently does nothing.
            if (_internalComm == null) return;

            _internalComm.InfoReceived += OnInfoReceived;
            _internalComm.RecordStreamCmdReceived += OnRecordStreamCmdReceived;
            _internalComm.DeleteRecordsCmdReceived += OnDeleteRecordsCmdReceived;
            _internalComm.ControlRecordsCmdReceived += OnControlRecordsCmdReceived;
            _internalComm.GetHistStreamCmdReceived += OnGetHistStreamCmdReceived;
            _internalComm.ChangeHistStreamStateCmdReceived += OnChangeHistStreamStateCmdReceived;
            _internalComm.CancelHistStreamCmdReceived += OnCancelHistStreamCmdReceived;
            _internalComm.RestartHistStreamCmdReceived += OnRestartHistStreamCmdReceived;
            _internalComm.ChangeHistStreamCmdReceived += OnChangeHistStreamCmdReceived;
            _internalComm.DeleteHistoricalRecordingCmdReceived += OnDeleteHistoricalRecordingCmdReceived;
            _internalComm.SetHistoricalPropertiesCmdReceived += OnSetHistoricalPropertiesCmdReceived;
            _internalComm.ReloadHistStreamsCmdReceived += OnReloadHistStreamsCmdReceived;
        }

        protected override void UnsubscribeFromInternalCommEvents_Specific()
        {
            // Detaches exactly the handlers attached by SubscribeToInternalCommEvents_Specific, so
            // a later subscribe does not register any handler twice.
            if (_internalComm == null) return;

			_internalComm.InfoReceived -= OnInfoReceived;
			_internalComm.RecordStreamCmdReceived -= OnRecordStreamCmdReceived;
			_internalComm.DeleteRecordsCmdReceived -= OnDeleteRecordsCmdReceived;
			_internalComm.ControlRecordsCmdReceived -= OnControlRecordsCmdReceived;
            _internalComm.GetHistStreamCmdReceived -= OnGetHistStreamCmdReceived;
            _internalComm.ChangeHistStreamStateCmdReceived -= OnChangeHistStreamStateCmdReceived;
            _internalComm.CancelHistStreamCmdReceived -= OnCancelHistStreamCmdReceived;
            _internalComm.RestartHistStreamCmdReceived -= OnRestartHistStreamCmdReceived;
            _internalComm.ChangeHistStreamCmdReceived -= OnChangeHistStreamCmdReceived;
            _internalComm.DeleteHistoricalRecordingCmdReceived -= OnDeleteHistoricalRecordingCmdReceived;
            _internalComm.SetHistoricalPropertiesCmdReceived -= OnSetHistoricalPropertiesCmdReceived;
            _internalComm.ReloadHistStreamsCmdReceived -= OnReloadHistStreamsCmdReceived;
        }

        /// <summary>
        /// Callers must hold _initialProvidingStateLock. It does nothing unless the storage is
        /// connected, so connection-loss statuses are not overwritten.
        /// </summary>
        private void SetStateFromInitialProvidingLocked(string providingMessage = null)
        {
            if (Storage?.StorageStatus != eStorageStatus.Connected) return;

            switch (_initialProvidingState)
            {
                // Update and InitialReady both keep the slave in starting. Only Cleaned switches
                // it to online with the message "Running". A state not listed here leaves the
                // status unchanged.
                case HistoricalStreamProvidingUpdateState.Update:
                    SetStatusAndMessage( SlaveStatus.starting, "Providing initial historical streams...");
                    break;

                case HistoricalStreamProvidingUpdateState.InitialReady:
                    // For example, InitialReady with the message "12 streams" sets starting with
                    // "12 streams", while a blank or whitespace message falls back to the default
                    // text.
                    var completedMessage = !string.IsNullOrWhiteSpace(providingMessage)
                        ? providingMessage
                        : "Providing initial historical streams...";

                    SetStatusAndMessage( SlaveStatus.starting, completedMessage);
                    break;

                case HistoricalStreamProvidingUpdateState.Cleaned:
                    SetStatusAndMessage( SlaveStatus.online, "Running");
                    break;
            }
        }

        protected override void LogStartupParameters()
        {
            ASP_Logging.LogStorageDebug($"Starting " + BuildStartupInfo());
        }

        /// <summary>
        /// Runs on a pool task and reports success as a bool. Any exception thrown while building
        /// services or providers is caught, sets the error status and returns false rather than
        /// faulting the task.
        /// </summary>
        public override Task<bool> ProcessStartSpecific()
        {
            return Task.Run(() =>
            {
                try
                {
                    // Cleanup must exist before the service stack so Record/Delete hooks and
                    // stat providers see a non-null controller.
                    StartCleanupProcess();

                    InfoServiceFunction = new InfoService(_internalComm, Storage);

                    // Receives the controller as it is at this moment, which is why
                    // StartCleanupProcess has to run first.
                    RecordStreamFunction = new RecordStreamService(_internalComm, Storage, RecordProcessList, _cleanupController, _LogMode);

                    DeleteRecordsServiceFuntcion = new DeleteRecordsService(
                        Storage,
                        histStreamServiceAccessor: () => HistStreamService,
                        cleanupControllerAccessor: () => _cleanupController);

                    ControleRecordsFunction = new ControlRecordsService(RecordProcessList);

					// Notify cleanup about active records on startup
					RecordProcessList.ListUpdateReceived += OnRecordListUpdated;
					// The handler is attached before the first snapshot is sent. Changes that
					// happen after the snapshot therefore trigger another send instead of being
					// lost.
					_cleanupController?.SendActiveRecords(RecordProcessList.ActiveRecordIDs);

					GetHistoricalStreamFunction = new GetHistStreamService(_internalComm, Storage, GetHistDataProcessDict, RecordProcessList);

                    ChangeHistoricalStreamStateFunction = new ChangeHistoricalStreamStateService(GetHistDataProcessDict);

                    CancelHistStreamFunction = new CancelHistStreamService(GetHistDataProcessDict);

                    RestartHistStreamFunction = new RestartHistStreamService(GetHistDataProcessDict);

                    ChangeHistStreamFunction = new ChangeHistStreamService(GetHistDataProcessDict);

                    DeleteHistoricalRecordingsFuntcion = new DeleteHistoricalStreamsService(Storage);

                    SetHistoricalPropertiesServiceFunction = new SetHistoricalPropertiesService(Storage);

                    // Starting Providers; their publish intervals are the service settings (defaults when unreadable)
                    var serviceSettings = new ASPConfigSettings_V2();
                    // The descriptor publish intervals read below come from these settings.
                    serviceSettings.Read();
                    if (HistStreamService == null)
                    {
                        HistStreamService = new ProvideHistoricalStreamService(_internalComm, Storage, serviceSettings.HistStreamDescUpdateIntervalMs);
                        // Handlers are attached before Start, so events raised during the first
                        // providing run already reach this class.
                        HistStreamService.ProviderError += OnProviderError;
                        HistStreamService.InitialProvidingUpdate += OnInitialProvidingUpdate;
                        HistStreamService.RecordingSetChanged += OnRecordingSetChanged;
                        HistStreamService.Start();

                        // Seed cleanup with the startup-known recording set.
                        _cleanupController?.SendAvailableRecordings(HistStreamService.KnownRecordingIDs);
                    }

                    if (OnGoingRecordingsProvider == null)
                    {
                        OnGoingRecordingsProvider = new ProvideOnGoingRecordings(_internalComm, RecordProcessList, serviceSettings.RecordDataDescUpdateIntervalMs);
                        OnGoingRecordingsProvider.ProviderError += OnProviderError;
                        OnGoingRecordingsProvider.Start();
                    }

                    if (ActiveHistoricalStreamProvider == null)
                    {
                        ActiveHistoricalStreamProvider = new ProvideActiveHistStreams(_internalComm, GetHistDataProcessDict);
                        ActiveHistoricalStreamProvider.ProviderError += OnProviderError;
                        ActiveHistoricalStreamProvider.Start();
                    }

                    if (StatisticsProvider == null)
                    {
                        // Built last because it reads from the other three providers. Cleanup
                        // statistics are fetched through an accessor each time, so a missing or
                        // replaced controller is handled at read time.
                        StatisticsProvider = new ProvideStatistics(
                            _internalComm,
                            OnGoingRecordingsProvider,
                            ActiveHistoricalStreamProvider,
                            HistStreamService,
                            Storage,
                            Settings.StorageInfos.StorageGUID,
                            serviceSettings.SlaveStatDescUpdateIntervalMs,
                            cleanupStatisticsAccessor: () => _cleanupController?.Statistics);
                        StatisticsProvider.ProviderError += OnProviderError;
                        StatisticsProvider.Start();
                    }

                    return true;
                }
                catch (Exception e)
                {
                    // The error status and message tell the main process why start failed. The
                    // stack trace goes only to the debug log.
                    SetStatusAndMessage( SlaveStatus.error, $"Error Starting: {e.Message}");
                    ASP_Logging.LogStorageDebug($"Error while starting StorageSlave: {e.Message}; Stack Trace: {e.StackTrace}");
                    return false;
                }
            });
        }

        /// <summary>
        /// Maps the storage connection state onto a slave status. WaitingForConnection becomes
        /// starting_withError, WaitingForReconnection becomes Slavereconnecting, and Disconnected
        /// becomes error. Connected and unknown states change nothing.
        /// </summary>
        protected override void OnStorageNotConnected()
        {
            switch (Storage.StorageStatus)
            {
                case eStorageStatus.WaitingForConnection:
                    ASP_Logging.LogStorageError($"Error while connecting to Storage-Source. Trying to reconnect. Shutdown Storage to stop reconnecting.");
                    SetStatusAndMessage( SlaveStatus.starting_withError, $"Waiting for Startup of Storage {Storage.StorageGuid}");
                    break;

                case eStorageStatus.WaitingForReconnection:
                    ASP_Logging.LogStorageError($"Error with connection to Storage-Source. Trying to reconnect. Shutdown Storage to stop reconnecting.");
                    SetStatusAndMessage( SlaveStatus.Slavereconnecting, $"Waiting for reconnection of Storage {Storage.StorageGuid}");
                    break;

                case eStorageStatus.Disconnected:
                    SetStatusAndMessage( SlaveStatus.error, $"Storage [{Storage.StorageGuid}] cannot start because it cannot connect to Source");
                    break;

                case eStorageStatus.Connected:
                default:
                    break;
            }
        }

        /// <summary>
        /// Blocks a pool thread while it waits for running processes. Record processes are
        /// cancelled first, then historical-stream processes, then providers, and the cleanup
        /// sub-process last.
        /// </summary>
        protected override Task ProcessStopSpecific()
        {
            return Task.Run(() =>
            {
                // Detached first so record cancellations below no longer push active-record
                // updates to a cleanup process that is about to stop.
                RecordProcessList.ListUpdateReceived -= OnRecordListUpdated;

                // Stop short-lived processes and wait for them to finish.
                RecordProcessList?.CancelAll(30000).Wait();
                GetHistDataProcessDict?.CancelAll().Wait();

                // Stop providers
                if (HistStreamService != null)
                {
                    // Detached before Stop so a final recording-set change is not forwarded to
                    // cleanup during shutdown.
                    HistStreamService.RecordingSetChanged -= OnRecordingSetChanged;
                }
                HistStreamService?.Stop();
                OnGoingRecordingsProvider?.Stop();
                ActiveHistoricalStreamProvider?.Stop();
                StatisticsProvider?.Stop();
                StopCleanupProcess();

                // Set state
                if (Status != SlaveStatus.error)
                {
                    SetStatusAndMessage( SlaveStatus.offline, "All processes shut down");
                }
                else
                {
                    SetStatusAndMessage( SlaveStatus.error, "All processes shut down");
                }

                ASP_Logging.LogStorageInfo("All Storage Services stopped and shut down");
            });
        }

        protected override void OnBeforeShutdown(ShutdownEventArgs e)
        {
            SetStatusAndMessage( SlaveStatus.shuttingDown, $"Shutdown received ({e?.Reason ?? "Shutdown"})");
        }

        /// <summary>
        /// Only fatal provider errors act here: they set shuttingDown and stop the whole slave.
        /// Non-fatal errors are ignored.
        /// </summary>
        protected override void OnProviderError(object sender, SlaveProviderErrorEventArgs e)
        {
            if (e.FatalError)
            {
                SetStatusAndMessage( SlaveStatus.shuttingDown, $"Shutdown because fatal Error in {e.ProviderName}-Provider: {e.Message}");
                ASP_Logging.LogStorageWarning($"Shutdown - {e.ProviderName}-Provider went into fatal error: {e.Message}");

                Stop();
            }
        }

        protected override void OnDisconnecting()
        {
            base.OnDisconnecting();

            if (_internalComm == null)
            {
                ASP_Logging.LogStorageWarning("Cant send Description of Slave, Internal Comm is not available");
            }
        }

        /// <summary>
        /// When disposing, cleanup is stopped and the record service disposed before the base class
        /// releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopCleanupProcess();

                // Dispose Record Services
                RecordStreamFunction?.Dispose();
            }

            base.Dispose(disposing);
        }

        #region InternalCommEvents

        /// <summary>
        /// Hands the request data to the info service, which sends the reply.
        /// </summary>
        private void OnInfoReceived(object sender, InfoEventArgs e)
        {
            // Respond with InfoDescription
            InfoServiceFunction.Execute(e.Data);
        }

        /// <summary>
        /// Updates status only when the state actually changes, so repeated close events while
        /// reconnecting or offline do not log or set status again.
        /// </summary>
        protected override void OnStorageConnectionClosed(object sender, ConnectionClosed_EventArg e)
        {
            ASP_Logging.LogStorageDebug($"Storage connection closed detected for [{Settings.StorageInfos.StorageGUID}]. HistStream cached streams: {HistStreamService?.StreamCount ?? 0}. Storage status: {Storage.StorageStatus}.");

            switch (Storage.StorageStatus)
            {
                case eStorageStatus.WaitingForConnection:
                    break;

                case eStorageStatus.WaitingForReconnection:
                    if (Status != SlaveStatus.Slavereconnecting)
                    {
                        // An empty message adds nothing. A message such as "timeout" becomes ":
                        // timeout" at the end of the log line.
                        var errorMsg = e.Message != "" ? ": " + e.Message : "";
                        ASP_Logging.LogStorageError($"Trying to reconnect to Storage Source because of connection Error{errorMsg}. Shutdown Storage to stop reconnecting.");
                        SetStatusAndMessage( SlaveStatus.Slavereconnecting, $"Connection to Storage interrupted, trying to reconnect");
                    }
                    break;

                case eStorageStatus.Disconnected:
                    if (Status != SlaveStatus.offline)
                    {
                        ASP_Logging.LogStorageInfo($"Storage disconnected because of error in connection to Storage Source({e.Message})");
                        SetStatusAndMessage( SlaveStatus.offline, $"Connection to Storage interrupted :{e.Message}");
                    }
                    break;

                case eStorageStatus.Connected:
                default:
                    break;
            }
        }

        /// <summary>
        /// Every non-online status becomes starting, and then the stored providing state is
        /// applied. For example, if providing already reported Cleaned, the status passes through
        /// starting and ends as online "Running" in the same locked block.
        /// </summary>
        protected override void OnStorageConnectionEstablished(object sender, EventArgs e)
        {
            // A connection that arrives during stop must not move the slave back to starting.
            if (IsStopping)
            {
                ASP_Logging.LogStorageDebug($"Ignoring Storage ConnectionEstablished for [{Settings.StorageInfos.StorageGUID}], slave is stopping.");
                return;
            }

            // This event can come back on a provider task.
            // Keep all status updates serialized so a late InProgress transition cannot race and
            // overwrite the Completed state with stale Running while providing is already done.
            lock (_initialProvidingStateLock)
            {
                ASP_Logging.LogStorageDebug($"Storage connection established for [{Settings.StorageInfos.StorageGUID}]. HistStream cached streams before provider update: {HistStreamService?.StreamCount ?? 0}. Current slave status: {Status}.");

                switch (Status)
                {
                    case SlaveStatus.starting:
                        ASP_Logging.LogStorageInfo($"StorageSlave {Settings.StorageInfos.StorageName} connected to storage.");
                        SetStatusAndMessage( SlaveStatus.starting, "Providing initial historical streams...");
                        break;

                    case SlaveStatus.starting_withError:
                        ASP_Logging.LogStorageInfo($"Connection of StorageSlave {Settings.StorageInfos.StorageName} could be established.");
                        SetStatusAndMessage( SlaveStatus.starting, "Providing initial historical streams...");
                        break;

                    case SlaveStatus.Slavereconnecting:
                        ASP_Logging.LogStorageInfo($"StorageSlave {Settings.StorageInfos.StorageName} reconnected.");
                        SetStatusAndMessage( SlaveStatus.starting, "Providing initial historical streams...");
                        break;

                    case SlaveStatus.error:
                    case SlaveStatus.offline:
                        ASP_Logging.LogStorageDebug($"Storage Connection Established, even though slave was offline ({Storage.StorageGuid}).");
                        SetStatusAndMessage( SlaveStatus.starting, "Providing initial historical streams...");
                        break;

                    case SlaveStatus.unknown:
                    default:
                        // Status is never online inside these two cases, so this check matters
                        // only for a status not listed in the switch. An online slave is left
                        // untouched there.
                        if (Status != SlaveStatus.online)
                        {
                            ASP_Logging.LogStorageInfo($"StorageSlave {Settings.StorageInfos.StorageName} connected to storage.");
                            SetStatusAndMessage( SlaveStatus.starting, "Providing initial historical streams...");
                        }
                        break;
                }

                // Apply last known initial providing progress under the same lock.
                // Avoids the race where ProvideHistoricalStreamService's ProviderOwnTask
                // sends InProgress milliseconds after this handler runs the status overwrite above.
                SetStateFromInitialProvidingLocked();
            }
        }

        /// <summary>
        /// Stores the newest providing state and applies it under the lock. A later
        /// connection-established event then reapplies the same state rather than an older one.
        /// </summary>
        private void OnInitialProvidingUpdate(object sender, HistoricalStreamProvidingUpdateEventArgs e)
        {
            if (e == null) return;
            // After stop begins, providing updates no longer change the status.
            if (IsStopping) return;

            lock (_initialProvidingStateLock)
            {
                _initialProvidingState = e.State;
                SetStateFromInitialProvidingLocked(e.Message);
            }
        }

        private void OnRecordStreamCmdReceived(object sender, RecordingCmdEventArgs e)
        {
            // Blocks the event thread for at most two seconds. The task keeps running afterwards,
            // and its result is not checked here.
            RecordStreamFunction.Execute(e.Cmd, e.CommSettings, e.RecordDataGuid, e.SourceMetadata).Wait(2000);
        }

        private void OnDeleteRecordsCmdReceived(object sender, DeleteRecordsEventArgs e)
        {
            // Deletes only while the storage is connected. Otherwise the requested IDs are only
            // logged as a warning.
            if (Storage.StorageStatus == eStorageStatus.Connected)
            {
                DeleteRecordsServiceFuntcion.Execute(e.RecordIDs);
            }
            else
            {
                ASP_Logging.LogStorageWarning($"Cannot delete Records [{string.Join(", ", e.RecordIDs)}], because Storage is not connected.");
            }
        }

        private void OnControlRecordsCmdReceived(object sender, ControlRecordingCmdEventArgs e)
        {
            ControleRecordsFunction.Execute(e.Type);
        }

        private void OnGetHistStreamCmdReceived(object sender, GetHistoricalStreamEventArgs e)
        {
            GetHistoricalStreamFunction.Execute(e.HistStreamInput, e.GlobalActiveHistStreamGuid);
        }

        private void OnChangeHistStreamStateCmdReceived(object sender, ChangeHistoricalStreamStateEventArgs e)
        {
            ChangeHistoricalStreamStateFunction.Execute(e.State, e.ResultTopic);
        }

        private void OnCancelHistStreamCmdReceived(object sender, CancelHistoricalStreamEventArgs e)
        {
            CancelHistStreamFunction.Execute(e.Type, e.ResultTopic);
        }

        private void OnRestartHistStreamCmdReceived(object sender, RestartHistoricalStreamEventArgs e)
        {
            RestartHistStreamFunction.Execute(e.ResultTopic, e.RestartTimeStamp, e.UserSampleTime);
        }

        private void OnChangeHistStreamCmdReceived(object sender, ChangeHistoricalStreamEventArgs e)
        {
            ChangeHistStreamFunction.Execute(e.Topic, e.MaxPkgSize_kb, e.MaxSmplCnt, e.SendDur_ms);
        }

        private void OnDeleteHistoricalRecordingCmdReceived(object sender, DeleteHistoricalRecordingEventArgs e)
        {
            if (Storage.StorageStatus == eStorageStatus.Connected)
            {
                DeleteHistoricalRecordingsFuntcion.Execute(e.HistoricalRecordingID_Storage);
            }
            else
            {
                ASP_Logging.LogStorageWarning($"Historical Stream {e.HistoricalRecordingID_Storage} cannot be deleted, because Storage is not connected.");
            }
        }

        /// <summary>
        /// Reloads everything when All is set, or a single recording when its ID is positive. A
        /// non-positive ID without All does nothing.
        /// </summary>
        private void OnReloadHistStreamsCmdReceived(object sender, ReloadHistoricalStreamsEventArgs e)
        {
            if (Storage.StorageStatus == eStorageStatus.Connected)
            {
                if (e.All)
                {
                    HistStreamService.Reload();
                }
                else if (e.HistoricalRecordingID_Storage > 0)
                {
                    HistStreamService.Reload(e.HistoricalRecordingID_Storage);
                }
            }
            else
            {
                ASP_Logging.LogStorageWarning($"Historical Stream {e.HistoricalRecordingID_Storage} cannot be reloaded, because Storage is not connected.");
            }
        }

        private void OnSetHistoricalPropertiesCmdReceived(object sender, SetHistoricalPropertiesEventArgs e)
        {
            // Waits up to two seconds for the property change. The task is neither cancelled nor
            // checked after that.
            SetHistoricalPropertiesServiceFunction.Execute(e.Cmd).Wait(2000);
        }

        #endregion

        #region Cleanup Process Management

        /// <summary>
        /// How long stop waits for the cleanup sub-process before disposing its controller anyway.
        /// </summary>
        private static readonly TimeSpan CleanupShutdownTimeout = TimeSpan.FromMinutes(1);

        /// <summary>
        /// A missing communication client or failed cleanup communication only logs an error. Start
        /// then continues without cleanup, and the controller stays null.
        /// </summary>
        private void StartCleanupProcess()
        {
            // Idempotent: a second call without an intervening StopCleanupProcess must not
            // orphan the previous controller.
            if (_cleanupController != null)
            {
                return;
            }

            var cleanupComm = _internalComm?.CreateCleanupCommunication(StorageGuid);
            if (cleanupComm == null)
            {
                ASP_Logging.LogStorageError("Cannot start Cleanup sub-process: failed to create the cleanup communication.");
                return;
            }

            _cleanupController = new CleanupSlave_Controller(StorageGuid, AppContext.BaseDirectory, cleanupComm);
            // The description handler is attached before Start, so descriptions sent right after
            // start are not missed.
            _cleanupController.ReceivedCleanupDesc += OnCleanupDescChangedLocally;
            _cleanupController.Start();
        }

        /// <summary>
        /// Does nothing without a controller. The controller is disposed and cleared even after a
        /// timeout, so the next start creates a fresh one.
        /// </summary>
        private void StopCleanupProcess()
        {
            if (_cleanupController == null)
            {
                return;
            }

            _cleanupController.ReceivedCleanupDesc -= OnCleanupDescChangedLocally;
            if (!_cleanupController.StopAndWaitForShutdown(CleanupShutdownTimeout))
            {
                ASP_Logging.LogStorageWarning("Cleanup sub-process did not shut down within the expected time.");
            }
            _cleanupController.Dispose();
            _cleanupController = null;
        }

        /// <summary>
        /// Sends the full current set of known recording IDs each time, not a difference.
        /// </summary>
        private void OnRecordingSetChanged(object sender, EventArgs e)
        {
            // Non-blocking: must not stall the providing task.
            _cleanupController?.SendAvailableRecordings(HistStreamService.KnownRecordingIDs);
        }

        private void OnRecordListUpdated(object sender, RecordDataProcessList.RecordDataItemUpdateEventArgs e)
        {
            // Only additions and removals change the active set. Other list updates send nothing.
            if (e.Type == RecordDataUpdateType.Changed_addedOrRemoved)
            {
                // Non-blocking: must not stall the record list lock.
                _cleanupController?.SendActiveRecords(RecordProcessList.ActiveRecordIDs);
            }
        }

        /// <summary>
        /// Turns a cleanup description into notifications for the historical-stream side. Any
        /// exception is logged and swallowed so it does not propagate into the cleanup controller's
        /// event raise.
        /// </summary>
        private void OnCleanupDescChangedLocally(object sender, CleanupDescEventArgs e)
        {
            try
            {
                var desc = e.Desc;
                if (desc == null)
                {
                    return;
                }

                // Resolved before the DataChanged check, so the cache is refreshed even by
                // descriptions that report no data change.
                var resolvedHistoricalID = ResolveHistoricalID(desc);
               
                if (e.InternalInfo?.DataChanged != true)
                {
                    return;
                }

                // A non-positive result means the description's target could not be matched to a
                // historical recording, so there is nothing to notify.
                if (resolvedHistoricalID <= 0)
                {
                    return;
                }

                NotifyHistStreamOfChange(e.InternalInfo, resolvedHistoricalID);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageWarning($"Failed to notify HistStreamDesc of a local cleanup description change: {ex.Message}");
                ASP_Logging.LogStorageDebug($"Err_NotifyHistStreamDesc: {ex.Message}; Stack Trace: {ex.StackTrace}");
            }
        }

        /// <summary>
        /// With Recording scope, TargetID already is the historical ID. Otherwise it is a record ID
        /// that is looked up in storage. For example, key K with target record 17 in historical
        /// recording 5 caches K→5 and returns 5; once record 17 is gone it still returns 5; an
        /// unseen key returns 0.
        /// </summary>
        private long ResolveHistoricalID(TcIoTAlySPCleanup_Desc desc)
        {
            if (desc.Scope == CleanupScope.Recording)
            {
                _cleanupHistoricalIDCache[desc.CleanupKey] = desc.TargetID;
                return desc.TargetID;
            }

            var recordInfo = Storage?.GetRecordInfo(desc.TargetID)?.HistoricalRecordingInfo;
            if (recordInfo != null)
            {
                _cleanupHistoricalIDCache[desc.CleanupKey] = recordInfo.HistoricalID;
                return recordInfo.HistoricalID;
            }

            return _cleanupHistoricalIDCache.TryGetValue(desc.CleanupKey, out var cachedHistoricalID)
                ? cachedHistoricalID
                : 0;
        }

        /// <summary>
        /// For example, deleted {3} and changed {4, 5}, where record 5 is no longer found, give
        /// deleted placeholders for 3 and 5 and a change for 4.
        /// </summary>
        private void NotifyHistStreamOfChange(
            InternalComm.CleanupCommunication.CleanupInternalDescInfo internalInfo,
            long historicalID)
        {
            var deleted = internalInfo?.DeletedRecordIDs;
            var changed = internalInfo?.ChangedRecordIDs;
            // Without per-record lists, the recording's stream description is rebuilt completely.
            if ((deleted == null || deleted.Count == 0)
                && (changed == null || changed.Count == 0))
            {
                HistStreamService?.Reload(historicalID, full: true);
                return;
            }

            var recordingInfo = Storage?.GetHistoricalRecordingInfo(historicalID);
            // If the historical recording itself is unknown, per-record updates cannot be built,
            // so a full reload is done instead.
            if (recordingInfo == null)
            {
                HistStreamService?.Reload(historicalID, full: true);
                return;
            }

            if (deleted != null)
            {
                foreach (var recordId in deleted)
                {
                    SafeNotifyRecordDeleted(recordId, recordingInfo);
                }
            }

            if (changed != null)
            {
                foreach (var recordId in changed)
                {
                    // A changed record that cannot be found, or whose notification throws, is
                    // reported as deleted.
                    if (!SafeNotifyRecordChanged(recordId, recordingInfo))
                    {
                        SafeNotifyRecordDeleted(recordId, recordingInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Catches per-record failures so one record cannot stop the loop over the rest.
        /// </summary>
        private void SafeNotifyRecordDeleted(long recordId, HistoricalRecordingInfo recordingInfo)
        {
            try
            {
                NotifyRecordDeleted(recordId, recordingInfo);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageWarning($"Failed to notify HistStreamDesc that record {recordId} was deleted: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns false on an exception, and the caller then treats the record as deleted.
        /// </summary>
        private bool SafeNotifyRecordChanged(long recordId, HistoricalRecordingInfo recordingInfo)
        {
            try
            {
                return NotifyRecordChanged(recordId, recordingInfo);
            }
            catch (Exception ex)
            {
                ASP_Logging.LogStorageWarning($"Failed to notify HistStreamDesc that record {recordId} was changed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns false only when storage has no info for the record. A record that is still being
        /// recorded gets its start trimmed to the new start timestamp, and any other record gets a
        /// Changed storage update.
        /// </summary>
        private bool NotifyRecordChanged(long recordID, HistoricalRecordingInfo recordingInfo = null)
        {
            var recordInfo = Storage?.GetRecordInfo(recordID, recordingInfo);
            if (recordInfo == null)
            {
                return false;
            }

            var activeRecord = RecordProcessList.Find(recordID);
            if (activeRecord != null)
            {
                activeRecord.ApplyCleanupStartTrim(recordInfo.StartTimestampTicks);
                return true;
            }

            // Returns true even when no storage update object exists, so the caller does not fall
            // back to a delete.
            Storage.StorageUpdate?.AddStorageUpdate(recordInfo, RecordStatus.Changed);
            return true;
        }

        /// <summary>
        /// Adds a deleted placeholder for the record to the storage update without reading the
        /// record itself.
        /// </summary>
        private void NotifyRecordDeleted(long recordID, HistoricalRecordingInfo recordingInfo)
        {
            // Only push the deleted marker.
            Storage.StorageUpdate?.AddDeletedRecordPlaceholder(recordID, recordingInfo);
        }

        #endregion
    }
}
