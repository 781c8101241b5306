/*
 * Hosts the storage provider server. Connect brings up licensing, the broker manager, an MQTT
 * instance server, the internal broker connection, the storage handle, the recording and
 * historical-stream controllers, the rule engine, the description providers and the command
 * services. Incoming commands arrive through InstanceSrv.ServiceReceived and are dispatched by
 * type to one service object, but only while ValidLicense is true. The storage handle, controllers
 * and broker manager are shared by most providers and services, so they are built before those.
 * Disconnect tears everything down in stages and copes with fields that are still null after a
 * partial start.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using TwinCAT.IoT;
using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.MQTT;

using TwinCAT.Analytics.StorageProvider.Communication;
using TwinCAT.Analytics.StorageProvider.Communication.Client;
using TwinCAT.Analytics.StorageProvider.Communication.Server;
using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;
using TwinCAT.Analytics.StorageProvider.InternalCommunication;
using static TwinCAT.Analytics.StorageProvider.InternalComm.Helper.Enums;
using TwinCAT.Analytics.StorageProvider.Logger;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.RuleEngine;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.Analytics.StorageProvider.Services;
using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.StorageHandler;
using TwinCAT.Analytics.StorageProvider.StorageHandler.Helper;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;
using TwinCAT.Analytics.StorageProvider.StorageSlave.SubProcessSlave.Services.Provider;
using TwinCAT.Analytics.StorageProvider.Server.Services.Function;
using TwinCAT.Analytics.StorageProvider.Server.Services.Helper;
using TwinCAT.Analytics.StorageProvider.Server.Services.Provider;
using TwinCAT.Licenses;

namespace TwinCAT.Analytics.StorageProvider.Server
{
    /// <summary>
    /// Owns every component for one server lifetime. The fields start null and are filled in step
    /// by step by Connect, so any of them may still be null when Disconnect runs after a failed
    /// start.
    /// </summary>
    public class AnalyticsStorageProviderServer
    {
        //IStorageHandler
        private IStorageHandle StorageHdl = null;
        /// <summary>
        /// Started with Settings.DefaultBrokerGuid. Its MasterBroker supplies the MQTT connection
        /// settings, and it is also handed to the record, stream, target-info and rule-engine
        /// components.
        /// </summary>
        private IBrokerMan BrokerManager = null;
        /// <summary>
        /// Built from the storage handle and the record manager, which fills two constructor slots.
        /// It is shared by the auto-start provider and by the record, template, cleanup and
        /// auto-start services.
        /// </summary>
        private AutoStartRecordingHandler AutoStartHandler = null;
        /// <summary>
        /// Disconnect sets this back to null after Close and Dispose, and UpdateLicenseState checks
        /// it for null before cancelling recordings, so a license change after shutdown does
        /// nothing here.
        /// </summary>
        private RecordDataManager RecordDataCtrl = null;
        /// <summary>
        /// Controller for active historical streams. It is shared by the cancel, get-data and
        /// set-state services, the active-streams provider and the rule engine.
        /// </summary>
        private IHistoricalStreamMan HistoricalStreamCtrl = null;
        /// <summary>
        /// Its token is cached in cancellationToken and cancelled once by Disconnect. That
        /// cancellation ends the connect wait loop, the TryConnect delays and any running
        /// InternalReconnect loop.
        /// </summary>
        private CancellationTokenSource Cancellation = new CancellationTokenSource();
        //MQTT Communication
        private TcIoTCommunication_MQTT MqttClient = null;
        /// <summary>
        /// Instance server built on MqttClient. It raises ServiceReceived for incoming commands and
        /// is passed to nearly every provider and service.
        /// </summary>
        private ITcAlyStorageProviderInstanceServer InstanceSrv = null;
        /// <summary>
        /// Connection to the internal MQTT broker. Its ConnectionClosed event starts
        /// InternalReconnect, and the storage handle is built on top of it.
        /// </summary>
        private InternalCommunication_Master InternalComm = null;
        //Provider
        private ProvideMessagesService MessagesProvider = null;
        private ProvideStoragesService StoragesProvider = null;
        private ProvideBrokersService BrokerProvider = null;
        private ProvideAutoStartRecordings AutoStartProvider = null;
        private ProvideHistoricalStreamsService HistoricalStreamsProvider = null;
        private ProvideCleanupDescService CleanupDescProvider = null;
        private ProvideRecordingsService RecordingsProvider = null;
        private ProvideActiveHistoricalStreams ActiveHistoricaStreamsProvider = null;
        /// <summary>
        /// Created only after the rule engine exists, because it is constructed from
        /// InstanceRuleEngine and the shared pipeline list.
        /// </summary>
        private RuleEnginePipelineDescService RuleEnginePipelineDescProvider = null;
        private ProvideStatisticsService StatisticsProvider = null;
        private ProvideRecordingTemplatesService RecordingPipelineProvider = null;
        /// <summary>
        /// Started with StartAsync, which sends a description at once. Storage-description changes,
        /// rule-engine info changes and license updates all lead to it refreshing or storing new
        /// state.
        /// </summary>
        private ProvideInstanceDescService InstanceDescProvider = null;
        //Service
        private InfoService InfoFunction = null;
        private MessageService MessageFunction = null;
        private CancelService CancelFunction = null;
        private DeleteService DeleteFunction = null;
        private ReloadHistStreamService ReloadHistStreamFunction = null;
        private ReadStreamRecordsService ReadStreamRecordsFunction = null;
        private SetGetHistDataStateService SetGetHistDataStateFunction = null;
        private GetHistDataService GetHistoricalDataFunction = null;
        private RecordStreamService RecordStreamFunction = null;
        private BrokerInfoService BrokerInfoFunction = null;
        private RecordingTemplateService RecordingTemplateFunction = null;
        private AutoStartRecordingService AutoStartFunction = null;
        private GetTargetInfoService GetTargetInfoFunction = null;
        private SetHistoricalPropertiesService SetHistoricalPropertiesFunction = null;
        private ReconnectInternalCommService ReconnectInternalCommFunction = null;
        private SystemGuidHistoryService SystemGuidHistoryFunction = null;
        private DeleteSystemGuidHistoryService DeleteSystemGuidHistoryFunction = null;
        private CleanupControlService CleanupControlFunction = null;
        //RuleEngine
        private IRuleEngineInstance InstanceRuleEngine = null;
        private RuleEnginePipelineService RuleEnginePipelineFunction = null;
        /// <summary>
        /// A single list instance shared by the pipeline service, the pipeline description provider
        /// and the processed-data service, so all three see the same pipelines.
        /// </summary>
        private RuleEnginePipelineList RuleEnginePipelines = null;
        private GetProcessedDateService GetProcessedDataFunction = null;
        /// <summary>
        /// Validates the license once during Connect, then checks every hour and raises
        /// NewLicenseState on change.
        /// </summary>
        private CheckLicenseService CheckLicenseFunction = null;

        /// <summary>
        /// Its Logs collection is shared by MessagesProvider and MessageFunction, so both read the
        /// same in-memory log entries.
        /// </summary>
        private InternalListLogger internalLogger = null;
        private CancellationToken cancellationToken;

        /// <summary>
        /// Holds the running InternalReconnect task, so a second ConnectionClosed while it is still
        /// running does not start another reconnect loop.
        /// </summary>
        private Task internalReconnectTask = null;

        /// <summary>
        /// Only stores the settings and prepares cancellation. Nothing connects until Connect is
        /// called.
        /// </summary>
        public AnalyticsStorageProviderServer(AnalyticsStorageProviderSettings settings)
        {
            // Read throughout Connect for topics, GUIDs, update intervals and debug log flags.
            this.Settings = settings;
            Cancellation = new CancellationTokenSource();
            // Cached once, so every wait and loop in this class observes the same cancellation.
            cancellationToken = Cancellation.Token;
        }

        public AnalyticsStorageProviderSettings Settings { get; }
        /// <summary>
        /// Written by UpdateLicenseState. It gates every command in the service dispatcher and is
        /// mirrored onto the storage handle.
        /// </summary>
        public bool ValidLicense {get; set;}
        /// <summary>
        /// Set from the license level in UpdateLicenseState and pushed into InstanceDescProvider
        /// whenever it changes.
        /// </summary>
        public TcIoTAlySPLicense LicenseState { get; set; }

        public Version ServerVersion
        {
            // Reads the version of the assembly that contains this code each time the property is
            // accessed.
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// Re-raised with this server as sender when the storage handle reports a new default
        /// storage GUID.
        /// </summary>
        public event EventHandler<Guid> DefaultStorageChanged;
        /// <summary>
        /// Re-raised with this server as sender when the broker manager reports a new default
        /// broker GUID.
        /// </summary>
        public event EventHandler<Guid> DefaultBrokerChanged;

        /// <summary>
        /// Runs the whole startup on a thread-pool task. The task resolves to true only after the
        /// service dispatcher has been subscribed. False means startup stopped partway; when an
        /// exception caused the stop, Disconnect has already run before false is returned.
        /// </summary>
        public Task<bool> Connect()
        {
            ASP_Logging.LogServerInfo($"Connect AnalyticsStorageProvider Server in Version {ServerVersion}");

            // Raising the process priority is attempted only on Windows. Any exception, for
            // example from missing rights, is swallowed and startup continues at normal priority.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
                }
                catch { }
            }

            return Task.Run(async () =>
            {
                try
                {
                    // Licensing
                    CheckLicenseFunction = new CheckLicenseService();
                    // The handler is attached before the first validation so that changes reported
                    // by the cyclic check reach UpdateLicenseState. The first result is applied
                    // directly.
                    CheckLicenseFunction.NewLicenseState += CheckLicenseFunction_NewLicenseState;
                    var licenseState = await CheckLicenseFunction.ValidateLicenseAsync(cancellationToken);
                    UpdateLicenseState(licenseState);
                    // Hourly re-check. Disconnect stops it first, so no license change can arrive
                    // while components are being torn down.
                    await CheckLicenseFunction.StartCyclicCheckAsync(TimeSpan.FromHours(1));

                    //Broker Manager
                    BrokerManager = new ExternalBrokerManager();
                    BrokerManager.defaultBrokerChanged += OnDefaultBrokerChanged;
                    BrokerManager.Start(Settings.DefaultBrokerGuid);
                    // Without a master broker there are no MQTT connection settings. Startup
                    // aborts through the catch below, which runs Disconnect.
                    if (BrokerManager.MasterBroker == null) throw new Exception("Master Broker null.");

                    IMqttConnectionSettings settings = BrokerManager.MasterBroker.ConnSettings;
                    ASP_Logging.LogServerInfo($"Mqtt ConnectionSettings: {settings.Broker}:{settings.BrokerPort}");

                    MqttClient = new TcIoTCommunication_MQTT(settings);
                    MqttClient.Trace += new EventHandler<TcIoTTraceEventArgs>(Client_Trace);

                    // MQTT Communication
                    var instanceFactory = new TcIoTClientInstanceFactory();
                    InstanceSrv = new TcAlyStorageProviderInstanceServer(instanceFactory);
                    // TrimEnd removes every trailing slash before exactly one is appended. For
                    // example, "a/b//" becomes "a/b/" and "a" becomes "a/".
                    InstanceSrv.MainTopic = Settings.MainTopic.TrimEnd('/') + "/";
                    InstanceSrv.ProviderGuid = Settings.ProviderGuid;
                    // The flags are combined bitwise and read by the instance server's client
                    // logic.
                    InstanceSrv.Flags = IotClientFlags.ValidatedStatusByMessage |
                                        IotClientFlags.ServerAvailableByExtMessage |
                                        IotClientFlags.TopicRootless;

                    InstanceSrv.Init(MqttClient, "InstanceServerClient");

                    //Init Logger
                    internalLogger = new InternalListLogger(255);

                    ASP_Logging.LogServerInfo("TwinCAT Analytics StorageProvider: Connect TwinCAT Analytics Storage Provider");
                    // Start InstanceServer
                    int waitCounter = 0;
                    // Waits up to 30 × 100 ms, which is 3 s, for the first connection. A cancelled
                    // token makes Task.Delay throw, and the outer catch handles it.
                    while (!InstanceSrv.Communication.Connected && waitCounter < 30)
                    {
                        await Task.Delay(100, cancellationToken);
                        waitCounter++;
                    }
                    // If the wait runs out, TryConnect makes up to ten more attempts. This if has
                    // no braces, so the nested if is its whole body.
                    if (!InstanceSrv.Communication.Connected)

                        if (!await TryConnect(cancellationToken))
                        {
                            ASP_Logging.LogServerError("TwinCAT Analytics StorageProvider: Create communication client failed", "");
                            return false;
                        }

                    // Executed once, after the master broker connection is confirmed and before
                    // the internal broker is set up.
                    var cleanupExtBrokerService = new CleanupExternalBrokerService(InstanceSrv);
                    await cleanupExtBrokerService.Execute();

                    // GetCommunication can return null, which is why the next block checks for it
                    // before initializing.
                    InternalComm = InternalCommunication_Master.GetCommunication(CommunicationType.InternalMQTTBroker, Settings.DebugLogmode);
                    // initialize InternalBroker
                    if (InternalComm is not null)
                    {
                        InternalComm.InitInternalCommunication();
                        // Blocks until the internal broker reports online or the token is
                        // cancelled.
                        await InternalComm.WaitTillOnline(cancellationToken);
                    }
                    else
                    {
                        ASP_Logging.LogStorageWarning("Internal Connection is null. Cant Initialize it", "" );
                    }

                    // Both initialization and the client connect must succeed. Either failure
                    // throws into the catch, which runs Disconnect and returns false.
                    if (!InternalComm.CommunicationInitialized)
                    {
                        throw new Exception("InternalBroker could not be started.");
                    }
                    if (!await InternalComm.Connect())
                    {
                        throw new Exception("Client to internal Broker cannot connect.");
                    }
                    // Only ConnectionClosed events raised after this point trigger
                    // InternalReconnect.
                    InternalComm.ConnectionClosed += InternalCommClient_ConnetionClosed;

                    //Init StorageHandler
                    StorageHdl = new StorageHandle(InternalComm);
                    StorageHdl.DefaultStorageChanged += OnDefaultStorageChanged;
                    // Copies the license state already known from the first validation. Later
                    // changes are pushed by UpdateLicenseState.
                    StorageHdl.ValidLicense = ValidLicense;
                    // Init receives the configured default storage. The handle itself is started
                    // only after the providers below are running.
                    StorageHdl.Init(Settings.DefaultStorageGuid);

                    //Init RecordCtrl
                    RecordDataCtrl = new RecordDataManager(StorageHdl, BrokerManager, Settings.RecordDataDescUpdateIntervalMs);
                    RecordDataCtrl.Start();

                    // RecordDataCtrl fills two constructor slots of the handler.
                    AutoStartHandler = new AutoStartRecordingHandler(StorageHdl, RecordDataCtrl, RecordDataCtrl);
                    AutoStartHandler.Start();
                    // Removing a storage deletes its auto-start ringbuffer folder. Disconnect
                    // unsubscribes this before closing the handle.
                    StorageHdl.StorageRemoved += OnStorageRemoved_CleanupAutoStartRingbuffers;

                    //Init HistoricalStreamCtrl
                    HistoricalStreamCtrl = new ActiveHistoricalStreamsController(StorageHdl, BrokerManager);
                    HistoricalStreamCtrl.Start();

                    //Init InstanceDescProvider
                    Process currentProcess = Process.GetCurrentProcess();
                    // InstanceRuleEngine is still null at this point and is attached further down.
                    // LicenseState is the value computed from the first validation.
                    InstanceDescProvider = new ProvideInstanceDescService(InstanceSrv, Settings, StorageHdl, InstanceRuleEngine, LicenseState);
                    InstanceDescProvider.ProviderError += OnProvidingError;

                    // Start InstanceDescProvider AFTER it is ready to provide Data. Sends a description right away.
                    bool success = await InstanceDescProvider.StartAsync();
                    // A false result aborts startup without an exception, so the catch and its
                    // Disconnect call are not reached here.
                    if (!success)
                    {
                        ASP_Logging.LogServerError("Failed to start ProvideInstanceDescService - initial instance description could not be sent", "");
                        return false;
                    }

                    // Notification between client and server for receiving service Data
                    InstanceSrv.AddStorageProviderServiceNotification();

                    //Provider
                    MessagesProvider = new ProvideMessagesService(InstanceSrv, StorageHdl, internalLogger.Logs, 255);
                    // Each provider is wired to OnProvidingError and started immediately after
                    // construction.
                    MessagesProvider.ProviderError += OnProvidingError;
                    MessagesProvider.Start();

                    StoragesProvider = new ProvideStoragesService(InstanceSrv, StorageHdl);
                    StoragesProvider.StorageDescriptionChanged += StoragesProvider_StorageDescriptionChanged;
                    StoragesProvider.ProviderError += OnProvidingError;
                    StoragesProvider.Start();

                    BrokerProvider = new ProvideBrokersService(InstanceSrv, BrokerManager);
                    BrokerProvider.ProviderError += OnProvidingError;
                    BrokerProvider.Start();

                    AutoStartProvider = new ProvideAutoStartRecordings(InstanceSrv, AutoStartHandler);
                    AutoStartProvider.ProviderError += OnProvidingError;
                    AutoStartProvider.Start();

                    // The update interval and the per-client stream limit come from settings. Its
                    // Trace messages go through Client_Trace and are filtered the same way as MQTT
                    // traces.
                    HistoricalStreamsProvider = new ProvideHistoricalStreamsService(InstanceSrv, StorageHdl, Settings.HistStreamDescUpdateIntervalMs, Settings.MaxHistoricalStreamsPerClient);
                    HistoricalStreamsProvider.ProviderError += OnProvidingError;
                    HistoricalStreamsProvider.Trace += Client_Trace;
                    HistoricalStreamsProvider.Start();

                    CleanupDescProvider = new ProvideCleanupDescService(InstanceSrv, StorageHdl);
                    CleanupDescProvider.ProviderError += OnProvidingError;
                    CleanupDescProvider.Start();

                    RecordingsProvider = new ProvideRecordingsService(InstanceSrv, RecordDataCtrl);
                    RecordingsProvider.ProviderError += OnProvidingError;
                    RecordingsProvider.Start();

                    ActiveHistoricaStreamsProvider = new ProvideActiveHistoricalStreams(InstanceSrv, HistoricalStreamCtrl);
                    ActiveHistoricaStreamsProvider.ProviderError += OnProvidingError;
                    ActiveHistoricaStreamsProvider.Start();

                    // Receives the current process for statistics. The rule engine is attached
                    // only at the end of Connect, once it exists.
                    StatisticsProvider = new ProvideStatisticsService(InstanceSrv, StorageHdl, currentProcess, Settings.SlaveStatDescUpdateIntervalMs, Settings.ServiceStatUpdateIntervalMs);
                    StatisticsProvider.ProviderError += OnProvidingError;
                    StatisticsProvider.Start();

                    RecordingPipelineProvider = new ProvideRecordingTemplatesService(InstanceSrv, RecordDataCtrl);
                    RecordingPipelineProvider.ProviderError += OnProvidingError;
                    RecordingPipelineProvider.Start();

                    // The storage handle is started only after every provider that takes it has
                    // been constructed and started.
                    StorageHdl.Start();

                    //Init Service
                    InfoFunction = new InfoService(InstanceSrv, StorageHdl);
                    // Shares internalLogger.Logs with MessagesProvider, so both serve the same
                    // entries.
                    MessageFunction = new MessageService(InstanceSrv, internalLogger.Logs, 255);
                    CancelFunction = new CancelService(HistoricalStreamCtrl, RecordDataCtrl);
                    DeleteFunction = new DeleteService(StorageHdl);
                    ReloadHistStreamFunction = new ReloadHistStreamService(StorageHdl);
                    ReadStreamRecordsFunction = new ReadStreamRecordsService(InstanceSrv, StorageHdl);
                    SetGetHistDataStateFunction = new SetGetHistDataStateService(HistoricalStreamCtrl);
                    GetHistoricalDataFunction = new GetHistDataService(HistoricalStreamCtrl);
                    RecordStreamFunction = new RecordStreamService(RecordDataCtrl, AutoStartHandler);
                    BrokerInfoFunction = new BrokerInfoService(BrokerManager);
                    AutoStartFunction = new AutoStartRecordingService(AutoStartHandler);
                    GetTargetInfoFunction = new GetTargetInfoService(InstanceSrv, BrokerManager);

                    SetHistoricalPropertiesFunction = new SetHistoricalPropertiesService(StorageHdl);
                    // The `as` cast yields the concrete StorageHandle created above. If StorageHdl
                    // held another IStorageHandle type, these services would receive null.
                    ReconnectInternalCommFunction = new ReconnectInternalCommService(StorageHdl as StorageHandler.StorageHandle, cancellationToken);
                    SystemGuidHistoryFunction = new SystemGuidHistoryService(InstanceSrv, StorageHdl as StorageHandler.StorageHandle);
                    DeleteSystemGuidHistoryFunction = new DeleteSystemGuidHistoryService(InstanceSrv, StorageHdl as StorageHandler.StorageHandle);
                    CleanupControlFunction = new CleanupControlService(StorageHdl, RecordDataCtrl, AutoStartHandler, RecordDataCtrl);
                    RecordingTemplateFunction = new RecordingTemplateService(RecordDataCtrl, AutoStartHandler);

                    // Built only after the record and stream controllers exist. Its messages go to
                    // _InstanceRuleEngine_RuleEngineMessage for logging.
                    InstanceRuleEngine = new RuleEngineInstance(Settings.MainTopic, Settings.ProviderGuid,
                                                                              MqttClient.Settings, RecordDataCtrl,
                                                                              HistoricalStreamCtrl, _InstanceRuleEngine_RuleEngineMessage,
                                                                              StorageHdl, StorageHdl as StorageHandler.StorageHandle, BrokerManager);
                    InstanceRuleEngine.RuleEngineInfoChanged += RuleEngineInstance_RuleEngineInfoChanged;
                    InstanceDescProvider?.SetRuleEngineInstance(InstanceRuleEngine);
                    // An Init failure is only logged. Startup continues, and the pipeline services
                    // are still built around this instance.
                    if (!InstanceRuleEngine.Init())
                    {
                        ASP_Logging.LogRuleEngineError("Ran into Error while Init RuleEngine - Rule Engine not started.", "");
                    }

                    RuleEnginePipelines = new RuleEnginePipelineList();

                    RuleEnginePipelineFunction = new RuleEnginePipelineService(InstanceSrv, InstanceRuleEngine, RuleEnginePipelines);
                    RuleEnginePipelineDescProvider = new RuleEnginePipelineDescService(InstanceSrv, InstanceRuleEngine, RuleEnginePipelines);
                    // Templates are set up before the processed-data service is created and before
                    // the pipeline description provider starts publishing.
                    RuleEnginePipelineFunction.InitTemplates();
                    GetProcessedDataFunction = new GetProcessedDateService(InstanceSrv, InstanceRuleEngine, RuleEnginePipelines);
                    RuleEnginePipelineDescProvider.Start();

                    // Subscribed after the service fields above are assigned, so no command can reach
                    // a null field.
                    InstanceSrv.ServiceReceived += StorageProviderServerClient_ServiceReceived;

                    // Attaches the rule engine to the statistics provider, which has been running
                    // since before the rule engine existed.
                    StatisticsProvider?.SetRuleEngineInstance(InstanceRuleEngine);

                    return true;
                }
                catch (Exception e)
                {
                    // Any exception in the steps above ends here. Disconnect then cleans up
                    // whatever was already created, because it null-checks each field.
                    ASP_Logging.LogServerError($"Ran into Error while Connecting: \"{e.Message}\". Starting to disconnect Storage Provider Components.", "");
                    await Disconnect();
                    return false;
                }
            });
        }

        /// <summary>
        /// Never throws. Each teardown stage has its own try/catch that logs and moves on, so a
        /// failure in one stage does not skip the later ones. The returned task completes once
        /// every stage has been attempted.
        /// </summary>
        public Task Disconnect()
        {
            return Task.Run(async () =>
            {
                ASP_Logging.LogServerInfo("TwinCAT Analytics StorageProvider: Disconnect TwinCAT Analytics Storage Provider");
                try
                {
                    // Stop license handler first to prevent further state changes during shutdown
                    if (CheckLicenseFunction != null)
                    {
                        // Unsubscribing first means a late license result cannot call
                        // UpdateLicenseState on components being shut down.
                        CheckLicenseFunction.NewLicenseState -= CheckLicenseFunction_NewLicenseState;
                        await CheckLicenseFunction.StopCyclicCheckAsync();
                    }

                    // The three Stop calls are started without awaiting, so they run concurrently
                    // while the providers stop. A null field yields an already completed task.
                    Task storageHandleClose = StorageHdl?.Stop() ?? Task.CompletedTask;
                    Task recToDbClose = RecordDataCtrl?.Stop() ?? Task.CompletedTask;
                    Task histStreamClose = HistoricalStreamCtrl?.Stop() ?? Task.CompletedTask;

                    // These providers do not take the storage handle and are stopped before the
                    // wait on storages.
                    RecordingsProvider?.Stop();
                    RecordingsProvider?.Dispose();

                    AutoStartProvider?.Stop();
                    AutoStartProvider?.Dispose();

                    ActiveHistoricaStreamsProvider?.Stop();
                    ActiveHistoricaStreamsProvider?.Dispose();

                    StatisticsProvider?.Stop();
                    StatisticsProvider?.Dispose();

                    RecordingPipelineProvider?.Stop();
                    RecordingPipelineProvider?.Dispose();

                    // Wait for storages to stop before stopping storage controllers
                    ASP_Logging.LogServerInfo("Waiting for Storages to stop.");
                    // The storage-dependent providers below are stopped only after the storage
                    // handle has finished stopping.
                    await storageHandleClose;

                    // Stop these providers after storage handler has shut down
                    StoragesProvider?.Stop();
                    StoragesProvider?.Dispose();

                    if (HistoricalStreamsProvider != null)
                    {
                        HistoricalStreamsProvider.Stop();
                        HistoricalStreamsProvider.Trace -= Client_Trace;
                        HistoricalStreamsProvider.Dispose();
                    }

                    CleanupDescProvider?.Stop();
                    CleanupDescProvider?.Dispose();

                    ASP_Logging.LogServerInfo("Providers Stopped, waiting for remaining Controllers to stop.");

                    // Waits for the record and stream controllers that were started earlier. Their
                    // Close calls follow only after both have stopped.
                    await Task.WhenAll(recToDbClose, histStreamClose);

                    if (StorageHdl != null)
                    {
                        // Handlers are removed before Close, so a storage removal or default
                        // change during closing no longer reaches this server.
                        StorageHdl.DefaultStorageChanged -= OnDefaultStorageChanged;
                        StorageHdl.StorageRemoved -= OnStorageRemoved_CleanupAutoStartRingbuffers;
                        StorageHdl.Close();
                        StorageHdl = null;
                    }

                    // Only RecordDataCtrl is set to null here. AutoStartHandler and
                    // HistoricalStreamCtrl are closed but keep their references.
                    RecordDataCtrl?.Close();
                    RecordDataCtrl?.Dispose();
                    RecordDataCtrl = null;
                    AutoStartHandler?.Close();

                    HistoricalStreamCtrl?.Close();
                }
                catch (Exception e)
                {
                    ASP_Logging.LogServerError($"Main Provider Disposed: {e.Message}", e.StackTrace);
                }
                try
                {
                    // Runs even if the storage stage threw, because it is a separate try.
                    RuleEnginePipelineFunction?.Stop();

                    if (InstanceRuleEngine != null)
                    {
                        InstanceRuleEngine.RuleEngineInfoChanged -= RuleEngineInstance_RuleEngineInfoChanged;
                        InstanceRuleEngine.ShutDown();
                    }

                    RuleEnginePipelineDescProvider?.Stop();
                    RuleEnginePipelineDescProvider?.Dispose();

                    ASP_Logging.LogServerInfo("Rule Engine Instance Stopped.");
                }
                catch (Exception e)
                {
                    ASP_Logging.LogServerError($"Rule Engine Instance Stop: {e.Message}", e.StackTrace);
                }
                try
                {
                    MessagesProvider?.Stop();
                    MessagesProvider?.Dispose();
                    if ( MessagesProvider != null ) ASP_Logging.LogServerInfo("MessagesProvider Stopped.");
                    
                    
                    
                    //Stop Services
                    
                    if (BrokerManager != null) BrokerManager.defaultBrokerChanged -= OnDefaultBrokerChanged;
                    // The default-broker handler is removed first, so the Stop call cannot
                    // re-raise DefaultBrokerChanged from this server.
                    BrokerManager?.Stop();
                    
                    BrokerProvider?.Stop();
                    BrokerProvider?.Dispose();
                    // StoragesProvider was already stopped and disposed above. Only its event
                    // subscription is removed here.
                    if (StoragesProvider != null) StoragesProvider.StorageDescriptionChanged -= StoragesProvider_StorageDescriptionChanged;
                    // Cancelling here ends InternalReconnect and any pending delay using the
                    // shared token, before the internal connection is disconnected below.
                    Cancellation.Cancel();
                    
                    if (internalLogger != null )
                    {
                        // The logger is detached before it is closed. The providers that read its
                        // Logs have already been stopped.
                        internalLogger.Detach();
                        internalLogger.Close();
                        ASP_Logging.LogServerInfo("internalLogger closed.");
                    }
                    
                }
                catch (Exception e)
                {
                    ASP_Logging.LogServerError($"Message Provider Dispose: {e.Message}", e.StackTrace);
                }
                try
                {
                    if(InternalComm != null)
                    {
                        // The handler is removed before Disconnect, so this intentional disconnect
                        // does not start InternalReconnect.
                        InternalComm.ConnectionClosed -= InternalCommClient_ConnetionClosed;
                        await InternalComm.Disconnect();
                        InternalComm.Dispose();
                        ASP_Logging.LogServerInfo("Internal Communication Disposed.");
                    }
                }
                catch(Exception e )
                {
                    ASP_Logging.LogServerError(e.Message, e.StackTrace);
                }

                try
                {
                    // Stopped after the rule engine and storage stages, which would otherwise
                    // request description updates through it.
                    InstanceDescProvider?.Stop();
                    InstanceDescProvider?.Dispose();
                }
                catch (Exception e)
                {
                    ASP_Logging.LogServerError($"Instance Desc Provider Stop: {e.Message}", e.StackTrace);
                }
                try
                {
                    if(InstanceSrv != null)
                    {
                        // The dispatcher is removed before Dispose, so no command can reach
                        // services that are already stopped.
                        InstanceSrv.ServiceReceived -= StorageProviderServerClient_ServiceReceived;
                        InstanceSrv.Dispose();
                        ASP_Logging.LogServerInfo("Instance Server Disposed.");
                    }
                    
                }
                catch (Exception e)
                {
                    ASP_Logging.LogServerError($"Instance Server Disposed: {e.Message}", e.StackTrace);
                }

                try
                {
                    if (MqttClient != null)
                    {
                        // A new delegate for the same method and target removes the earlier
                        // subscription, because delegate equality compares the target and the
                        // method.
                        MqttClient.Trace -= new EventHandler<TcIoTTraceEventArgs>(Client_Trace);
                        MqttClient?.Dispose();
                        MqttClient = null;
                        ASP_Logging.LogServerInfo("MQTT Client Disposed.");
                    }
                }
                catch (Exception e)
                {
                    ASP_Logging.LogServerError($"MQTT Client Disposed: {e.Message}", e.StackTrace);
                }
            });
        }

        /// <summary>
        /// Ensure that communication with server works. After the First Connect Try is done. we cannot stay alive if we are offline. Should try for X Times to Reconnect, then return false.
        /// </summary>
        /// <param name="ct"></param>
        /// <returns></returns>
        private async Task<bool> TryConnect(CancellationToken ct)
        {
            // Each round checks Connected, asks for a reconnect and then waits 1 s, for up to ten
            // rounds. It returns true as soon as a check at the top of a round sees a connection.
            // Any exception, including cancellation during the delay, ends the attempts with
            // false.
            int tryCounter = 0;
            try
            {
                do
                {
                    if (InstanceSrv.Connected)
                        return true;

                    ASP_Logging.LogServerInfo("InstanceServer: Retry connect to master broker");
                    await InstanceSrv.Communication.ReConnectAsync();
                    await Task.Delay(1000, ct);
                    tryCounter++;
                } while (tryCounter < 10);
            }
            catch (Exception e)
            {
                ASP_Logging.LogServerError($"InstanceServer: TryConnect: {e.Message}", "");
            }
            return false;
        }

        /// <summary>
        /// Maps MQTT trace severities onto debug log entries. Errors and warnings are always
        /// logged; info messages may be dropped by the debug flags.
        /// </summary>
        private void Client_Trace(object sender, TcIoTTraceEventArgs e)
        {
            switch (e.TraceSeverity)
            {
                case TcIoTTraceEventArgs.Severity.Error:
                    ASP_Logging.LogServiceDebug($"MQTT Communication: [Error] {e.Message}", "");
                    break;
                case TcIoTTraceEventArgs.Severity.Warning:
                    ASP_Logging.LogServiceDebug($"MQTT Communication: [Warning] {e.Message}", "");
                    break;
                case TcIoTTraceEventArgs.Severity.Info:
                default:

                    // The comparison is case-insensitive through ToLower. For example, a message
                    // containing ") SendData: " is dropped unless SendDataMessagesToLogger is set.
                    if (e.Message.ToLower().Contains($") senddata: ") || e.Message.ToLower().Contains($") senddataasync: "))
                    {
                        if (!Settings.DebugLogmode.HasFlag(ProviderSetting.DebugLogmodes.SendDataMessagesToLogger))
                            return;
                    }

                    // Notification messages are logged only when ServicesToLogger is set in the
                    // debug mode.
                    if (e.Message.ToLower().Contains($") notification received: ") && !Settings.DebugLogmode.HasFlag(ProviderSetting.DebugLogmodes.ServicesToLogger))
                        return;

                    ASP_Logging.LogServiceDebug($"MQTT Communication: [Info] {e.Message}", "");
                    break;
            }
        }

        /// <summary>
        /// Starts a reconnect only if none is running or the last one has finished. Repeated close
        /// events while reconnecting are only logged.
        /// </summary>
        private void InternalCommClient_ConnetionClosed(object sender, EventArgs e)
        {
            ASP_Logging.LogStorageInfo($"TwinCAT Analytics StorageProvider StorageSlave: INTERNAL COM connection closed. {ASP_Logging.GetThreadPoolStatus()}", "");
            if (internalReconnectTask == null || internalReconnectTask.IsCompleted)
            {
                internalReconnectTask = Task.Run(InternalReconnect, cancellationToken);
            }
        }
        /// <summary>
        /// The inner loop retries once per second until Reconnect succeeds, then marks the
        /// connection healthy and returns. An exception restarts the loop unless cancellation was
        /// requested. For example, when Disconnect cancels during Task.Delay, the thrown exception
        /// is logged and the outer loop breaks.
        /// </summary>
        private async Task InternalReconnect()
        {
            ASP_Logging.LogStorageInfo("TwinCAT Analytics StorageProvider StorageSlave: INTERNAL COM trying to reconnect.", "");
            while (true)
            {
                try
                {
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        if (await InternalComm.Reconnect(cancellationToken))
                        {
                            InternalComm.NotifyHealthy();
                            return;
                        }
                        ASP_Logging.LogStorageError("Reconnect to internal comm failed. Trying again.", "", "");
                        // Each failed attempt is reported to the connection object before the 1 s
                        // pause.
                        InternalComm.NotifyReconnectFailed();
                        await Task.Delay(1000, cancellationToken);
                    }
                }
                catch (Exception e)
                {
                    ASP_Logging.LogStorageError($"Error reconnecting to internal Broker: {e.ToString()} | Trying again.", "", "");
                    if (!cancellationToken.IsCancellationRequested)
                        continue;
                }
                break;
            }
        }
        private void StoragesProvider_StorageDescriptionChanged(object sender, EventArgs e)
        {
            // A change in the storage descriptions makes the instance description get re-sent.
            InstanceDescProvider?.RequestDescriptionUpdate();
        }
        private void RuleEngineInstance_RuleEngineInfoChanged(object sender, EventArgs e)
        {
            // Rule-engine info changes trigger the same instance description refresh.
            InstanceDescProvider?.RequestDescriptionUpdate();
        }

        /// <summary>
        /// Runs synchronously on the thread that raises ServiceReceived. The whole dispatch is
        /// skipped while ValidLicense is false.
        /// </summary>
        private void StorageProviderServerClient_ServiceReceived(object sender, StorageProviderInstanceServiceEventArgs e)
        {
            if (ValidLicense)
            {
                switch (e.Type)
                {
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_Reset:
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_ReadHistoricalStreams:
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_Logger:
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_Configuration:
                    // The service types listed above fall through to default and are not handled
                    // here.
                    default:
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_Info:
                        InfoFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_Messages:
                        MessageFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_Delete:
                        DeleteFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_Cancel:
                        CancelFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_ReloadHistStreams:
                        ReloadHistStreamFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_ReadStreamRecords:
                        ReadStreamRecordsFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_SetGetHistoricalDataState:
                        SetGetHistDataStateFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_GetHistoricalData:
                        GetHistoricalDataFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_RecordData:
                        RecordStreamFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_StorageControlCmd:
                        // Storage control commands go straight to the storage handle rather than
                        // to a separate service object.
                        StorageHdl.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_BrokerInfoCmd:
                        BrokerInfoFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_RecordingTemplateCmd:
                        RecordingTemplateFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_AutoStartRecordingCmd:
                        AutoStartFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_GetTargetInfo:
                        GetTargetInfoFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_SetHistoricalProperties:
                        SetHistoricalPropertiesFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_ReconnectInternalComm:
                        ReconnectInternalCommFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_GetSystemGuidHistory:
                        SystemGuidHistoryFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_DeleteSystemGuidHistory:
                        DeleteSystemGuidHistoryFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_CleanupControlCmd:
                        CleanupControlFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_GetPreprocessedData:
                        GetProcessedDataFunction.Execute(e.Data);
                        break;
                    case StorageProviderInstanceServiceEventArgs.ServiceType.Service_RuleEnginePipelineCmd:
                        // The only dispatch that uses a null-conditional call.
                        RuleEnginePipelineFunction?.Execute(e.Data);
                        break;
                }
            }
            else
            {
                // With no valid license every command is dropped, and each dropped command writes
                // one error entry.
                ASP_Logging.LogServerError("TwinCAT Analytics StorageProvider: No valid License", "");
            }
        }

        /// <summary>
        /// Routes rule-engine messages to the log by type. Any other event type is ignored.
        /// </summary>
        private void _InstanceRuleEngine_RuleEngineMessage(object sender, RuleEngineMessageArgs e)
        {
            switch (e.EventType)
            {
                case RuleEngineMessageType.Error:
                    ASP_Logging.LogRuleEngineError(e.ToString(), "" );
                    break;
                case RuleEngineMessageType.Warning:
                    ASP_Logging.LogRuleEngineWarning(e.ToString());
                    break;
                case RuleEngineMessageType.Information:
                    ASP_Logging.LogRuleEngineInfo(e.ToString());
                    break;
            }
        }

        private void CheckLicenseFunction_NewLicenseState(object sender, EventArgs e)
        {
            // Reads the level from the license service instead of from the event args.
            UpdateLicenseState(CheckLicenseFunction.LicenseState);
        }

        private void UpdateLicenseState(LicenseLevel state)
        {
            // ValidLicense comes from this expression while LicenseState comes from the switch
            // below, so the two are computed separately. For example, Demo gives ValidLicense true
            // and LicenseState Demo, and any level not named in the switch gives Invalid.
            ValidLicense = ((state == LicenseLevel.Demo) || ((int)state == 596)); // 596 = NetPartner
            switch (state)
            {
                case LicenseLevel.Demo:
                    LicenseState = TcIoTAlySPLicense.Demo;
                    break;
                case LicenseLevel.Valid:
                    LicenseState = TcIoTAlySPLicense.Full;
                    break;
                default:
                    LicenseState = TcIoTAlySPLicense.Invalid;
                    break;
            }

            // Both pushes are guarded against null, because this also runs during Connect before
            // these objects exist.
            if (InstanceDescProvider != null)
            {
                InstanceDescProvider.LicenseState = LicenseState;
            }

            if(StorageHdl!=null)
            {
                StorageHdl.ValidLicense = ValidLicense;
            }
            // When the license becomes invalid, running recordings are cancelled and rule-engine
            // pipelines are stopped. A later valid state does not restart them here.
            if(!ValidLicense)
            {
                //Cancel All Tasks
                if (RecordDataCtrl != null)
                {
                    RecordDataCtrl.CancelAllRecordData();
                }
                if (RuleEnginePipelineFunction != null)
                {
                    RuleEnginePipelineFunction.Stop();
                }
            }
        }
        private void OnDefaultStorageChanged(object sender, Guid storageGuid)
        {
            DefaultStorageChanged?.Invoke(this, storageGuid);
        }
        private void OnStorageRemoved_CleanupAutoStartRingbuffers(object sender, StorageRemovedEventArgs e)
        {
            try
            {
                // The folder is named by the removed storage's GUID under the auto-start cleanup
                // path and is deleted recursively. Failures such as locked files are only logged
                // as a warning.
                string path = Path.Combine(ASPDefinitions.AutoStartCleanup_FolderPath, e.StorageInfo.StorageGUID.ToString());
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                }
            }
            catch (Exception ex)
            {
                ASP_Logging.LogServerWarning($"Could not clean up AutoStart ringbuffer folder for removed storage [{e.StorageInfo.StorageGUID}]: {ex.Message}");
            }
        }

        private void OnDefaultBrokerChanged(object sender, Guid brokerGuid)
        {
            DefaultBrokerChanged?.Invoke(this, brokerGuid);
        }

        private void OnProvidingError(object sender, ProviderErrorEventArgs e)
        {
            // Errors are logged only; the provider that reported them is not restarted here.
            ASP_Logging.LogServiceError($"Provider stopped: {e.Message}", "");
        }
    }
}
