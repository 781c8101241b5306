/*
 * Starts a measurement server process, builds a measurement engine on top of it and keeps a
 * lock-guarded list of MeasurementRule objects. Callers create, activate, trigger, update, modify,
 * restart and delete these rules by pipeline id and rule id. Each rule is wired to handlers here
 * that answer its requests: storage status and start, recording start and stop with polling, live
 * broker clients and historical stream inputs. Engine messages, engine log lines, server process
 * exit and storage online changes flow back as RuleEngineMessage events, per-rule error states and
 * changes of RuleEngineInfo. CreateRule hands each rule the environment that Init builds, and
 * ShutDown disposes the rules, the engine and the server process.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Newtonsoft.Json;

using Privalix.TwinCAT.TypeSystem;

using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Analytics.StorageProvider.Info;
using TwinCAT.Analytics.StorageProvider.Info.Statistics;
using TwinCAT.Analytics.StorageProvider.ASP_Enum;
using TwinCAT.Analytics.StorageProvider.RuleEngine.RuleMember;
using TwinCAT.Analytics.StorageProvider.RuleEngine.Helper;
using TwinCAT.Analytics.StorageProvider.Payload.Cmd;
using TwinCAT.Analytics.StorageProvider.Payload.Desc;
using TwinCAT.Analytics.StorageProvider.Payload.RuleEnginePipeline;

using TwinCAT.Analytics.StorageProvider.Helper;
using TwinCAT.Analytics.StorageProvider.Helper.Interfaces;

using TwinCAT.Analytics.StorageProvider.Settings;
using TwinCAT.Analytics.StorageProvider.Helper.Definitions;


using TwinCAT.SystemService;

using TwinCAT.Measurement.Engine;
using TwinCAT.Measurement.Engine.Definition;


using TwinCAT.IoT.Communication;
using TwinCAT.IoT.Definition;
using TwinCAT.IoT.MQTT;
using TwinCAT.IoT.Communication.Client;
using TwinCAT.Analytics.StorageProvider.StorageSlave.EvtArgs;

namespace TwinCAT.Analytics.StorageProvider.RuleEngine
{
    /// <summary>
    /// Class for handling the Privalix measurement sever and creating,deleting,activating,deactivating measurement rule instances.
    /// </summary>
    public class RuleEngineInstance : IRuleEngineInstance, IDisposable   // NOT threadsafe
    {
        #region Setting

        /// <summary>
        /// Gets or Sets the RuleEngine environment Settings.
        /// </summary>
        private IRuleEngineEnvironment _Env;
        /// <summary>
        /// Gets or Sets the Manager for recordings.
        /// </summary>
        private IRecordDataMan _RecordDataMan;
        /// <summary>
        /// Gets or Sets the Manager for Historical streams.
        /// </summary>
        private IHistoricalStreamMan _HistoricalStreamMan;
        /// <summary>
        /// Gets or sets the InstanceID of this Instance
        /// </summary>
        private string _InstanceID;
        /// <summary>
        /// Gets or sets the Main Provider topic for rules.
        /// </summary>
        private string _ProviderMainTopic;
        /// <summary>
        /// Gets or sets the StorageGuid of the Rule.
        /// </summary>
        private Guid _ProviderGuid;
        /// <summary>
        /// Handler for managing the MeaSvrProcess of this Rule Engine instance.
        /// </summary>
        private MeaSrvProcessHandler _MeaSrvProcessHandler;
        /// <summary>
        /// Gets or sets the connectionconfig for the brokers of this ruyleengine.
        /// </summary>
        private IMqttConnectionSettings _MqttConnectionSettings;
        /// <summary>
        /// Gets or sets the Factory to generate new TcIoTClients.
        /// </summary>
        private ITcIoTClientInstanceFactory _ClientFactory;
        /// <summary>
        /// Gets or sets the StorageHandle this RuyleEngine is running on to query information.
        /// </summary>
        private IStorageHandle _StorageHandle;
        /// <summary>
        /// Gets the Storage controller to control storages.
        /// </summary>
        private IStorageController _StorageController;
        /// <summary>
        /// Gets the brokermanager to allow the combination of embedded and local broker.
        /// </summary>
        private IBrokerMan _BrokerMan;

        /// <summary>
        /// Indicates whether an error while reading the statistics was already reported.
        /// </summary>
        private bool _HasLoggedStatisticsError;

        /// <summary>
        /// Settings the engine was initialized with.
        /// </summary>
        private RuleEngineSettings _RuleEngineSettings;

        /// <summary>
        /// Local MQTT Brokers Connection Settings used to request the TwinCAT Measurement Content Histrocial data for Preview mode.
        /// </summary>
        protected Measurement.Server.Client.Mqtt LocalMqttConfig
        {
            // Each read builds a new settings object with a fresh random ClientId, so a caller
            // that changes Topic on it (as the historical input lookup does) never alters an
            // instance shared with other callers.
            get
            {
                // The settings point at a broker on the loopback address; the historical input
                // lookup sets Topic to the storage communication topic before passing the object
                // into its input config.
                return new Measurement.Server.Client.Mqtt()
                {
                    Host = "127.0.0.1",
                    TcpPort = 3520,
                    ClientId = Guid.NewGuid().ToString(),
                    UserName = "DebugUser",
                    UserPwd = "<password>",
                 };
            }
        }

        /// <summary>
        /// Gets or sets the config folder for the RuleEngine.
        /// </summary>
        private string RuleEngineWorkDir { get => Path.Combine(ASPDefinitions.sRuleEngineConfigFolderPath, "RuleEngineWorkDir"); }

        /// <summary>
        /// Gets the config folder for the Local RuleEngine.
        /// </summary>
        private string LocalRuleEngineConfigFolderPath { get => Path.Combine(ASPDefinitions.sConfigFolderPath, "RuleEngine", "RuleEngineSettings"); }

        /// <summary>
        /// Gets the config folder for the Local RuleEngine.
        /// </summary>
        private string LocalRuleEngineConfigFilePath { get => Path.Combine(LocalRuleEngineConfigFolderPath, "RuleEngineSettings.json"); }

        /// <summary>
        /// Gets or sets the List of MeasurementRule to hold a referenece to all alive rules.
        /// </summary>
        internal List<MeasurementRule> InternalRules { get; private set; }

        /// <summary>
        /// Lock object to protect _InternalRules and InternalRules.
        /// </summary>
        private readonly object _InternalRulesLock = new object();

        /// <summary>
        /// Gets a snapshot of the current rules list. Safe to iterate without holding the lock.
        /// </summary>
        private List<MeasurementRule> RulesSnapshot()
        {
            // The list is copied while the lock is held, so callers can enumerate, filter or call
            // into rules without holding the lock and without the list changing under them;
            // additions, removals and Clear take the same lock.
            lock (_InternalRulesLock)
            {
                // A null list yields an empty list rather than null, so _GetRule and the event
                // handlers can enumerate the result without null checks.
                return InternalRules?.ToList() ?? new List<MeasurementRule>();
            }
        }

        /// <summary>
        /// Gets a readonly collection of the current rules.
        /// </summary>
        public ReadOnlyCollection<IRuleBase> Rules
        {
            get
            {
                // InternalRules is only assigned in the constructor, so this null branch applies
                // to no constructed instance, and callers such as GetRuleEngineInfo read Count
                // without a check.
                if (InternalRules == null)
                {
                    return null;
                }
                // Every read takes the lock, copies the list and wraps the copy, so the returned
                // collection does not follow later additions or removals, and repeated reads
                // (GetRuleEngineInfo reads it four times) each see their own snapshot.
                return new ReadOnlyCollection<IRuleBase>(RulesSnapshot().Cast<IRuleBase>().ToList());
            }
        }

        /// <summary>
        /// Current state of the rule engine.
        /// </summary>
        private TcIoTAlySPRuleEngineInfo _RuleEngineInfo;
        /// <summary>
        /// Gets or sets the current state of the rule engine.
        /// </summary>
        public TcIoTAlySPRuleEngineInfo RuleEngineInfo
        {
            get { return _RuleEngineInfo; }
            set
            {
                // Listeners are notified only on an actual change; setting Error twice in a row,
                // for example from a process exit and then a dead-engine message, raises
                // RuleEngineInfoChanged once.
                if (_RuleEngineInfo != value)
                {
                    _RuleEngineInfo = value;
                    OnRuleEngineInfoChanged();
                }
            }
        }

        private void OnRuleEngineInfoChanged()
        {
            // The event is raised synchronously on whichever thread set RuleEngineInfo, which can
            // be Init, ShutDown, an engine message callback or the server process exit handler.
            RuleEngineInfoChanged?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Rule Engine error stream.
        /// </summary>
        public event EventHandler<RuleEngineMessageArgs> RuleEngineMessage;

        /// <summary>
        /// Rule Engine state stream.
        /// </summary>
        public event EventHandler<RuleEngineStateEvent> RuleStateChangedEvent;

        /// <summary>
        /// Event to inform that RuleEngine Info changed.
        /// </summary>
        public event EventHandler RuleEngineInfoChanged;

        #endregion

        /// <summary>
        ///  Instance Variable for internal RuleEngine Instance Guid
        /// </summary>
        private Guid _RuleEngineGuid = Guid.NewGuid();

        /// <summary>
        /// Engine dead error messages.
        /// </summary>
        List<string> _Engine_Dead_Errors = new List<string>();


        #region Create

        /// <summary>
        /// Rule engine constructor.
        /// </summary>
        /// <param name="providerGuid">Guid of the providerinstance this rule is generated.</param>
        /// <param name="connectionConfig">ConnectionConfig to set the broker settings for this rule.</param>
        /// <param name="recordDataMan">Management service to allow for manipulating of recordings of the rule states.</param>
        /// <param name="historicalStreamMan">Management services to allow for manipulating historical streams of the rule state.</param>
        public RuleEngineInstance(string mainTopic, Guid providerGuid, IMqttConnectionSettings connectionConfig, IRecordDataMan recordDataMan, IHistoricalStreamMan historicalStreamMan, EventHandler<RuleEngineMessageArgs> ruleEngineEventHandler, IStorageHandle storageHandle, IStorageController storageController, IBrokerMan brokerMan)
        {
            // The instance id combines the provider guid with a fixed suffix and is used in the
            // Init success message.
            _InstanceID = providerGuid.ToString() + "_RuleEngine";
            _ProviderMainTopic = mainTopic;
            _ProviderGuid = providerGuid;
            _RecordDataMan = recordDataMan;
            _HistoricalStreamMan = historicalStreamMan;
            _MqttConnectionSettings = connectionConfig;
            // One factory is created per instance and handed to every historical input source
            // request answered in Rule_GetHistoricalInputSourceConfig.
            _ClientFactory = new TcIoTClientInstanceFactory();
            // Attaching the caller's handler here, before Init, lets messages raised during Init
            // (settings choice, work-dir warnings, version read errors) already reach it.
            if (ruleEngineEventHandler != null)
            {
                RuleEngineMessage += ruleEngineEventHandler;
            }
            _StorageHandle = storageHandle;
            _StorageController = storageController;
            _BrokerMan = brokerMan;

            // The rule list is created once here and afterwards only added to, removed from or
            // cleared, never replaced.
            InternalRules = new List<MeasurementRule>();

            // A lower-case text fragment that is searched for in the lower-cased text of critical
            // engine messages; a hit while the engine is Available leads to SetRuleEngineToError
            // with the system service check.
            _Engine_Dead_Errors.Add("target machine could not be found");
        }

        /// <summary>
        /// First Stage of Init to check if process is existing.
        /// </summary>
        public bool Init()
        {
            // Every Init, including the one inside RestartInstance, assigns a fresh guid.
            _RuleEngineGuid = Guid.NewGuid();

            // The server process has to start before the engine is built, because _InitEngine
            // reads the repository folder and the measurement core version from
            // _MeaSrvProcessHandler.
            RULE_ENGINE_ERROR meserr = _CreateStartMeaSrvProcess();
            if (meserr != RULE_ENGINE_ERROR.ERROR_OK)
            {
                // A failure of the server process sets Error directly and does not consult the
                // system service state.
                RuleEngineInfo = TcIoTAlySPRuleEngineInfo.Error;
                return false;
            }

            RULE_ENGINE_ERROR err = _InitEngine();
            if (err != RULE_ENGINE_ERROR.ERROR_OK)
            {
                // Passing false skips the system service query, so any engine init failure ends
                // with RuleEngineInfo set to Error.
                SetRuleEngineToError(false);
                return false;
            }
            // Removing the handler before adding it keeps exactly one registration when Init runs
            // again through RestartInstance, so one storage online change is handled once.
            _StorageHandle.SlaveOnlineChanged -= _StorageHandle_SlaveOnlineChanged;
            _StorageHandle.SlaveOnlineChanged += _StorageHandle_SlaveOnlineChanged;

            RaiseMessage(new RuleEngineMessageArgs($"Initialized RuleEngine '{_InstanceID}' successfully", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
            // Available is the state the engine message and log handlers test before they escalate
            // critical messages into error states.
            RuleEngineInfo = TcIoTAlySPRuleEngineInfo.Available;

            return true;
        }

        private RULE_ENGINE_ERROR _GetTwinCATVersion(out Version tcVersion)
        {
            // tcVersion stays null on every failure path, so it is only meaningful when ERROR_OK
            // is returned, which is the only case in which _InitEngine reads it.
            tcVersion = null;
            try
            {
                string registryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Privalix\TwinCAT3\System";
                // A 64-bit process reads the WOW6432Node path; on Linux and FreeBSD
                // GetRegistryValue matches only the path suffix, so both paths give the same fixed
                // answers there.
                if (Environment.Is64BitProcess)
                {
                    registryPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Privalix\TwinCAT3\System";
                }
                // TcVersion is preferred; when it is missing, Build is turned into a three-part
                // version string, e.g. a Build of 4024 gives "3.1.4024", whose Version.Build is
                // 4024.
                var versionInfo = GetRegistryValue(registryPath, "TcVersion", null);

                if (versionInfo == null)
                {
                    var build = GetRegistryValue(registryPath, "Build", null);
                    if (build != null)
                    {
                        versionInfo = "3.1." + build;
                    }
                }

                if (versionInfo != null)
                {
                    // new Version throws on a malformed string; the catch below reports that the
                    // same way as a missing value and returns ERROR_GENERAL_ERROR.
                    tcVersion = new Version(versionInfo);
                    return RULE_ENGINE_ERROR.ERROR_OK;
                }
                else
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Failed to read TwinCAT Version on target system.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_GENERAL_ERROR));
                    return RULE_ENGINE_ERROR.ERROR_GENERAL_ERROR;
                }
            }
            catch (Exception ex)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Failed to read TwinCAT Version on target system.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_GENERAL_ERROR, ex));
                return RULE_ENGINE_ERROR.ERROR_GENERAL_ERROR;
            }
        }

        /// <summary>
        /// Method to create Measurement Server and Process.
        /// </summary>
        private RULE_ENGINE_ERROR _CreateStartMeaSrvProcess()
        {
            // A new handler object is created on every call, so each Init subscribes to a fresh
            // instance; _StopMeaSrvProcess clears the reference to the previous one.
            _MeaSrvProcessHandler = new MeaSrvProcessHandler();
            _MeaSrvProcessHandler.MeaSrvProcessHandlerMessage += _MeaSrvProcessHandler_MeaSrvProcessHandlerMessage;
            // ProcessExit puts every rule and then the engine itself into the Error state when the
            // server process ends.
            _MeaSrvProcessHandler.ProcessExit += _MeaSrvProcessHandler_ProcessExit;

            // The handler's Init has to succeed before the process is started; its error code is
            // passed through unchanged.
            RULE_ENGINE_ERROR err = _MeaSrvProcessHandler.Init();
            if (err != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return err;
            }

            return _MeaSrvProcessHandler.StartMeasurementServerProcess();
        }

        /// <summary>
        /// Method to start process and create member data for every topic
        /// </summary>
        private RULE_ENGINE_ERROR _InitEngine()
        {
            RuleEngineSettings settings;
            // Settings come first because MemoryMB sizes the real-time memory in the runtime
            // config and HighPriorityThreads sizes the job pool created at the end.
            RULE_ENGINE_ERROR err = _ReadRuleEngineSettings(out settings);
            if (err != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return err;
            }

            // The work directory is prepared before the engine is built on it; only the case where
            // no directory exists afterwards stops the init.
            err = _CleanEngineWorkDir();
            if (err != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return err;
            }
            string runtimeConfigString = string.Empty;
            // Kept for GetRuleEngineInfo, which reports the configured memory and thread count
            // from it.
            _RuleEngineSettings = settings;

            err = _CreateRuntimeConfig(settings.MemoryMB, out runtimeConfigString);

            if (err != RULE_ENGINE_ERROR.ERROR_OK)
            {
                return err;
            }

            // The engine delivers its messages and its log lines through these two handlers, which
            // turn them into RuleEngineMessage events and, for critical ones, into error states.
            EngineConfig conf = new EngineConfig()
            {
                WorkDir = RuleEngineWorkDir,
                RuntimeConfigJson = runtimeConfigString,
                MessageHandler = _MeasurementEngine_MessageEvent,
                LogHandler = _MeasurementEngine_LogEvent,
                ServerPort = 35200
            };

            try
            {
                // The engine's directory lookups are routed through GetRegistryValue, which reads
                // the registry on Windows and answers from fixed install-relative paths on Linux
                // and FreeBSD.
                TwinCAT.Measurement.Engine.DirectoryManager.InitRegistryFunction(GetRegistryValue);
                // A null module manager ends the init with ERROR_ENGINE_INIT without a message;
                // exceptions thrown anywhere in this block get a message in the catch below.
                ModuleManagerHelper Mgr = TwinCAT.Measurement.Engine.ModuleManagerHelper.Instance(TcTarget.Local);
                if (Mgr == null)
                {
                    return RULE_ENGINE_ERROR.ERROR_ENGINE_INIT;
                }

                Version tcVersion;
                // A failed version read does not stop the init; it only skips the extra repository
                // below, and the failure has already been reported inside _GetTwinCATVersion.
                RULE_ENGINE_ERROR versionError = _GetTwinCATVersion(out tcVersion);
                if (versionError == RULE_ENGINE_ERROR.ERROR_OK)
                {
                    // Build 4024 or a Linux or FreeBSD host adds the bundled Core\Repository
                    // folder to both the module manager and the engine config; on those hosts the
                    // fixed version is build 4026, so there the OS check is the one that applies.
                    if (tcVersion.Build == 4024 || RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        Mgr.AppendModuleRepository(Path.Combine(ASPDefinitions.sRuleEngineFolder, "Core", "Repository"));
                        conf.AdditionalRepositoryPath = Path.Combine(ASPDefinitions.sRuleEngineFolder, "Core", "Repository");
                    }
                }

                TwinCAT.Measurement.Engine.Engine Engine = new Measurement.Engine.Engine(conf);
                if (Engine == null)
                {
                    return RULE_ENGINE_ERROR.ERROR_ENGINE_INIT;
                }

                // An existing environment object is reused and refreshed with the new engine,
                // module manager and settings through UpdateEnv instead of being replaced.
                if (_Env == null)
                {
                    _Env = new RuleEngineEnvironment();
                }
                _Env.UpdateEnv(Engine, Mgr, settings);
                _Env.MeasurementCoreVersion = _MeaSrvProcessHandler.MeasurementCoreVersion;

                // A single pool named MainJobPool is created with the HighPriorityThreads count as
                // clamped or defaulted by _ReadRuleEngineSettings.
                JobPoolConfig config = new JobPoolConfig("MainJobPool", settings.HighPriorityThreads);
                _Env.MainJobPool = _Env.Engine.CreateJobPool(config);

            }
            catch (Exception ex)
            {
                RaiseMessage(new RuleEngineMessageArgs("Error initializing engine", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_ENGINE_INIT, ex));
                return RULE_ENGINE_ERROR.ERROR_ENGINE_INIT;
            }

            // err is ERROR_OK here, since every earlier failure has already returned.
            return err;
        }

        private static string GetRegistryValue(string path, string key, string defaultValue)
        {
            // The 'as string' cast turns non-string registry values into null, which
            // _GetTwinCATVersion treats like a missing value.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Microsoft.Win32.Registry.GetValue(path, key, defaultValue) as string;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // Only the path suffix is compared, so the normal and the WOW6432Node system paths
                // both receive the fixed version and build answers.
                if (path.EndsWith(@"\Privalix\TwinCAT3\System"))
                {
                    switch (key)
                    {
                        case "TcVersion":
                            return "3.1.4026";
                        case "Build":
                            return "4026";
                    }
                }
                else if (path.EndsWith(@"\Privalix\TwinCAT3\3.1"))
                {
                    switch (key)
                    {
                        case "ConfigDir":
                            // Each directory is derived from the install or additional-files
                            // folder by going two levels up and then into the 3.1 folder tree.
                            return Path.Combine(new string[] { ASPDefinitions.sInstallPath, "..", "..", "3.1", "Config" });
                        case "CustomConfigDir":
                            return Path.Combine(new string[] { ASPDefinitions.sInstalledAdditionalFilesDir, "..", "..", "3.1", "CustomConfig" });
                        case "InstallDir":
                            return Path.Combine(ASPDefinitions.sInstallPath, "..", "..", "3.1");
                        case "RepositoryDir":
                            return Path.Combine(new string[] { ASPDefinitions.sInstalledAdditionalFilesDir, "..", "..", "3.1", "Repository" });
                    }
                }

                // Unknown keys or paths return the caller's default, which is null for the version
                // lookups in _GetTwinCATVersion.
                return defaultValue;
            }
            else
            {
                // Any other OS throws; when the call comes from _GetTwinCATVersion the exception
                // is caught there and reported as ERROR_GENERAL_ERROR.
                throw new Exception($"Not supported with this plattform");
            }
        }

        /// <summary>
        /// Clean RuleEngineWorkDir and create if nessessary.
        /// </summary>
        private RULE_ENGINE_ERROR _CleanEngineWorkDir()
        {
            // Remove old workdirs

            try
            {
                // Deleting recursively removes leftovers of an earlier run; a failure only raises
                // a warning, and the init continues with the old directory.
                if (Directory.Exists(RuleEngineWorkDir))
                {
                    Directory.Delete(RuleEngineWorkDir, true);
                }
            }
            catch (Exception ex)
            {
                RaiseMessage(new RuleEngineMessageArgs("Old directory of engine could not be deleted", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_ENGINE_WORKDIR_NOT_DELETED, ex));
            }

            // If deletion failed the old directory still exists and is reused with a second
            // warning; otherwise a fresh empty directory is created.
            if (!Directory.Exists(RuleEngineWorkDir))
            {
                Directory.CreateDirectory(RuleEngineWorkDir);
            }
            else
            {
                RaiseMessage(new RuleEngineMessageArgs("Old directory of engine is not empty", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_ENGINE_WORKDIR_NOT_EMPTY, null));
            }

            // Only a directory that still does not exist after CreateDirectory turns into an error
            // return.
            if (!Directory.Exists(RuleEngineWorkDir))
            {
                RaiseMessage(new RuleEngineMessageArgs("Engine directory could not be created", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_ENGINE_WORKDIR_CREATION));
                return RULE_ENGINE_ERROR.ERROR_ENGINE_WORKDIR_CREATION;
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Create Runtime config with all possible MeasurementContext connections.
        /// </summary>
        /// <param name="memoryMB">Amount of memory which is used for all Rules.</param>
        /// <param name="runtimeConfigString"></param>
        private RULE_ENGINE_ERROR _CreateRuntimeConfig(long memoryMB, out string runtimeConfigString)
        {
            // Builds the server runtime description that _InitEngine passes to the engine as JSON
            // through EngineConfig.RuntimeConfigJson.
            Runtime runtimeConfig = new Runtime();
            // choose memory size for real-time module

            runtimeConfig.RtMemory = DataSize.FromMB(memoryMB).Bytes;
            // Real-time memory follows the settings (512 MB by default), while the OS memory stays
            // at 128 MB whatever the settings say.
            runtimeConfig.OsMemory = DataSize.FromMB(128).Bytes;

            runtimeConfig.Name = "Engine_StorageProvider_00000000_UM"; // hardcoded
            runtimeConfig.Flags = 0x300;
            runtimeConfig.Protocol = ProtocolTypes.Ams;
            // The repository folder comes from the process handler, so _CreateStartMeaSrvProcess
            // must have run before this method.
            runtimeConfig.Repository = _MeaSrvProcessHandler.MeaSrvRepositoryFolder;

            // AMS is the only protocol section filled in; the MQTT and HTTP sections are cleared
            // below.
            runtimeConfig.Ams = new Measurement.Server.Client.Ams()
            {
                Flags = 0,
                QueueSize = 80,
                BufferSize = 4096,
                Address = "", //set port automatically
                PortName = "", //set port automatically
            };

            runtimeConfig.Mqtt = null;
            runtimeConfig.Http = null;

            runtimeConfig.LicenseModel = 3;

            // RntTcOsSysDir points the runtime at the Bin folder under the rule engine folder.
            runtimeConfig.Properties.Add(new Property() { Name = "RntTcOsSysDir", Value = Path.Combine(ASPDefinitions.sRuleEngineFolder, "Bin") });

            // Serialize to JSON
            TwinCAT.Measurement.Server.Client.Serializer.PayloadJsonSerializer serializer = new TwinCAT.Measurement.Server.Client.Serializer.PayloadJsonSerializer();
            runtimeConfigString = serializer.SerializeToString(runtimeConfig, null);

            // A null or empty serialization result stops _InitEngine before any engine object is
            // created.
            if (string.IsNullOrEmpty(runtimeConfigString))
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not create config of engine", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_ENGINE_CONFIG_CREATION));
                return RULE_ENGINE_ERROR.ERROR_SERVER_CONFIG_CREATION;
            }

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Get the amount of hight priority threads.
        /// </summary>
        /// <returns>Max. amount of high priority threads.</returns>
        private ushort GetHighPriorityThreads()
        {
            // Returns Environment.ProcessorCount when it lies between 1 and ushort.MaxValue - 1; 0
            // means unknown, and _ReadRuleEngineSettings then assumes 10 processors.
            try
            {
                int allThreads = Environment.ProcessorCount;
                if (allThreads > 0 && allThreads < ushort.MaxValue)
                {
                    return (ushort)allThreads;
                }
            }
            catch (Exception ex)
            {
                RaiseMessage(new RuleEngineMessageArgs("Error reading processor count of local system", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_ENGINE, ex));
            }

            return 0;
        }

        /// <summary>
        /// Read settings of engine from config folder.
        /// </summary>
        /// <param name="ruleEngineSettings">Settings read from the config folder or the default settings.</param>
        private RULE_ENGINE_ERROR _ReadRuleEngineSettings(out RuleEngineSettings ruleEngineSettings)
        {
            // Defaults derive from the processor count: 8 processors give 4 high-priority threads,
            // 1 processor gives 0 which is raised to 1, and an unknown count is treated as 10,
            // giving 5.
            ushort availableProcessors = GetHighPriorityThreads();
            if (availableProcessors == 0)
            {
                availableProcessors = 10;
            }
            ushort highPriorityThreads = (ushort)(availableProcessors / 2);
            if (highPriorityThreads < 1)
            {
                highPriorityThreads = 1;
            }

            try
            {
                // A custom settings file takes precedence; without one the defaults built below
                // are used.
                if (File.Exists(LocalRuleEngineConfigFilePath))
                {
                    var text = File.ReadAllText(LocalRuleEngineConfigFilePath);
                    ruleEngineSettings = JsonConvert.DeserializeObject<RuleEngineSettings>(text);
                    if (ruleEngineSettings != null)
                    {
                        // A configured thread count is clamped into 1..availableProcessors: with 8
                        // processors a value of 0 becomes the default 4 and a value of 12 becomes
                        // 8. MemoryMB from the file is taken as it is.
                        if (ruleEngineSettings.HighPriorityThreads < 1)
                        {
                            RaiseMessage(new RuleEngineMessageArgs($"HighPriorityThreads amount to small. Using default number of HighPriorityThreads ({highPriorityThreads}).", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_OK));
                            ruleEngineSettings.HighPriorityThreads = highPriorityThreads;
                        }
                        else if (ruleEngineSettings.HighPriorityThreads > availableProcessors && availableProcessors != 0)
                        {
                            RaiseMessage(new RuleEngineMessageArgs($"HighPriorityThreads amount to big. Using maximum number of cores ({availableProcessors}).", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_OK));
                            ruleEngineSettings.HighPriorityThreads = availableProcessors;
                        }
                    }
                    RaiseMessage(new RuleEngineMessageArgs("Using custom RuleEngine-Settings", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
                    return RULE_ENGINE_ERROR.ERROR_OK;
                }
            }
            catch (Exception)
            {
                // Read or parse errors are reported and then fall through to the defaults, so the
                // init does not fail on a bad settings file.
                RaiseMessage(new RuleEngineMessageArgs("Failed to read custom RuleEngine-Settings", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RULEENGINE_PARSING_CONFIG));
            }
            // Defaults use the derived thread count and 512 MB of real-time memory; both values
            // appear in the message below.
            ruleEngineSettings = new RuleEngineSettings()
            {
                HighPriorityThreads = highPriorityThreads,
                MemoryMB = 512, //This is the minimum it should be
            };
            RaiseMessage(new RuleEngineMessageArgs($"Using default RuleEngine-Settings (HighPriorityThreads:{ruleEngineSettings.HighPriorityThreads}), (Memory:{ruleEngineSettings.MemoryMB}MB)", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        #endregion

        #region Manage Rules

        /// <summary>
        /// Method to create a rule for a pipeline contained in the topic.
        /// </summary>
        /// <param name="ruleConfig">Config of the rule to init. (includes all its inputs,metrics and outputs)</param>
        /// <param name="pipelineID">ID pipelines which are containing this rule. The topic could containt more than one pipeline with this rule.</param>
        public RULE_ENGINE_ERROR CreateRule(TcIoTAlySPRuleConfiguration ruleConfig, Guid pipelineId, string pipelineAlias, TcIoTAlySPRuleEnginePipelineConfigPayload pipelineConfig, bool onlyCreate)
        {
            // A rule is keyed by pipeline id plus rule id, so the same rule id can exist once in
            // each pipeline.
            string fullRuleID = RuleEngineConstants.ToRuleFullID(pipelineId, ruleConfig.RuleID);
            lock (_InternalRulesLock)
            {
                // Creating a rule that already exists returns ERROR_OK without building anything,
                // so repeating CreateRule does not produce an error.
                if (InternalRules.Any(a => a.FullRuleID == fullRuleID))
                {
                    return RULE_ENGINE_ERROR.ERROR_OK;
                }
            }

            // The rule is built outside the lock; it receives the shared environment, the state
            // and message callbacks, and Rule_GetRuleStage to look up other rules by full id.
            MeasurementRule rule = new MeasurementRule(_Env, ruleConfig, pipelineId, pipelineAlias, pipelineConfig, _Rule_StateChangedEvent, _Rule_MessageEvent, Rule_GetRuleStage);
            if (rule == null)
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_NOT_CREATED;
            }

            // Every rule event is answered by a handler of this class; DeleteRule detaches this
            // same set of ten handlers before terminating the rule.
            rule.GetLiveInputSourceConfigEvent += Rule_GetLiveInputSourceConfig;
            rule.GetStorageStatus += Rule_GetStorageStatus;
            rule.StartStorages += Rule_StartStorage;
            rule.StartRecordEvent += Rule_RecordStartingEvent;
            rule.CheckRecordStartedEvent += Rule_CheckRecordStartedEvent;
            rule.CheckRecordStoppedEvent += Rule_CheckRecordStoppedEvent;
            rule.StopRecordEvent += Rule_RecordStoppingEvent;
            rule.GetHistoricalInputSourceConfigEvent += Rule_GetHistoricalInputSourceConfig;
            rule.FailedPipelineCreationEvent += Rule_FailedPipelineCreationEvent;
            rule.RestartSubsequentRules += Rule_RestartSubsequentRules;

            lock (_InternalRulesLock)
            {
                // A second check under the lock covers another caller adding the same id while
                // this rule was being built; the new rule is then disposed and the existing one
                // kept.
                if (InternalRules.Any(a => a.FullRuleID == fullRuleID))
                {
                    rule.Dispose();
                    return RULE_ENGINE_ERROR.ERROR_OK;
                }
                InternalRules.Add(rule);
            }

            // Listeners get a first state event for the new rule once it is in the list.
            _Rule_StateChangedEvent(rule, EventArgs.Empty);

            return RULE_ENGINE_ERROR.ERROR_OK;
        }

        /// <summary>
        /// Activate rule.
        /// </summary>
        /// <param name="pipelineID">ID pipelines which activate this rule. The topic could containt more than one pipeline with this rule.</param>
        /// <param name="ruleID">ID of rule to activate.</param>
        public RULE_ENGINE_ERROR ActivateRule(Guid pipelineId, int ruleID)
        {
            // _GetRule has already raised a not-found message when it returns null.
            MeasurementRule rule = _GetRule(pipelineId, ruleID);
            if (rule == null)
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_NOT_FOUND;
            }

            RULE_ENGINE_ERROR err = RULE_ENGINE_ERROR.ERROR_OK;
            // Locking on the rule object serializes the activate, trigger, deactivate, update,
            // modify and restart calls this class makes for that same rule.
            lock (rule)
            {
                // Activate rule
                err = rule.Activate();
            }

            // Any failure from Activate is reported to the caller as ERROR_RULE_ACTIVATE_FAILED;
            // the specific code is not passed on.
            if (err == RULE_ENGINE_ERROR.ERROR_OK)
            {
                return err;
            }
            else
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_ACTIVATE_FAILED;
            }
        }

        /// <summary>
        /// Trigger start or stop of a rule manually.
        /// </summary>
        /// <param name="pipelineId"></param>
        /// <param name="ruleID"></param>
        /// <returns></returns>
        public RULE_ENGINE_ERROR TriggerRule(Guid pipelineId, int ruleID)
        {
            MeasurementRule rule = _GetRule(pipelineId, ruleID);
            if (rule == null)
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_NOT_FOUND;
            }

            RULE_ENGINE_ERROR err = RULE_ENGINE_ERROR.ERROR_OK;
            lock (rule)
            {
                // A manual trigger uses the current local time as its trigger time.
                var args = new OnTriggerEventArgs(DateTime.Now, null);
                rule.TriggerRule(this, args);
            }

            if (err == RULE_ENGINE_ERROR.ERROR_OK)
            {
                return err;
            }
            else
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_ACTIVATE_FAILED;
            }
        }

        /// <summary>
        /// Deactivate rule.
        /// </summary>
        /// <param name="pipelineID">ID pipelines which deactivate this rule. The topic could containt more than one pipeline with this rule.</param>
        /// <param name="ruleID">ID of rule to deactivate.</param>
        public RULE_ENGINE_ERROR DeactivateRule(Guid pipelineId, int ruleID)
        {
            MeasurementRule rule = _GetRule(pipelineId, ruleID);
            if (rule == null) return RULE_ENGINE_ERROR.ERROR_RULE_NOT_FOUND;

            RULE_ENGINE_ERROR RuleErr = RULE_ENGINE_ERROR.ERROR_OK;

            lock (rule)
            {
                // StopRule runs before Deactivate so the rule is stopped first; only the result of
                // Deactivate decides the return value.
                rule.StopRule(false, false);
                RuleErr = rule.Deactivate();
            }

            if (RuleErr == RULE_ENGINE_ERROR.ERROR_OK)
            {
                return RuleErr;
            }
            else
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_ACTIVATE_FAILED;
            }
        }

        /// <summary>
        /// Modify existing RuleConfig.
        /// </summary>
        /// <param name="ruleConfig">Updated RuleConfig</param>
        /// <param name="pipelineId">Pipelineid to identify the right rule in case of pipelines with same rulekeys.</param>
        public RULE_ENGINE_ERROR ModifyRule(TcIoTAlySPRuleConfiguration ruleConfig, Guid pipelineId, string pipelineAlias, TcIoTAlySPRuleEnginePipelineConfigPayload pipelineConfig)
        {
            // stop and remove rule
            MeasurementRule rule = _GetRule(pipelineId, ruleConfig.RuleID);
            // Modifying is done as deactivate, delete and create with the new config, so the rule
            // is rebuilt with a new object and is not activated again here.
            if (rule == null)
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_NOT_FOUND;
            }

            // Update rule
            RULE_ENGINE_ERROR err = RULE_ENGINE_ERROR.ERROR_OK;
            // The lock is taken on the old rule object, which DeleteRule then removes from the
            // list; Monitor locks are reentrant, so the nested lock in DeactivateRule on the same
            // object does not block.
            lock (rule)
            {
                DeactivateRule(pipelineId, ruleConfig.RuleID);
                DeleteRule(pipelineId, ruleConfig.RuleID);
                // and create new rule
                err = CreateRule(ruleConfig, pipelineId, pipelineAlias, pipelineConfig, false);
            }

            if (err == RULE_ENGINE_ERROR.ERROR_OK)
            {
                return err;
            }
            else
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_ACTIVATE_FAILED;
            }
        }

        /// <summary>
        /// Unlike ModifyRule, this applies node updates to the existing rule object in place,
        /// keeping its registrations and list entry.
        /// </summary>
        internal RULE_ENGINE_ERROR UpdateRule(Guid pipelineId, int ruleID, List<TwinCAT.IoT.Communication.AlySP.PayLoad.Cmd.RuleEngine.Resources.NodeUpdate> nodeUpdates)
        {
            // stop and remove rule
            MeasurementRule rule = _GetRule(pipelineId, ruleID);
            if (rule == null)
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_NOT_FOUND;
            }

            // Update rule
            RULE_ENGINE_ERROR err = RULE_ENGINE_ERROR.ERROR_OK;
            lock (rule)
            {
                err = rule.Update(nodeUpdates);
            }

            if (err == RULE_ENGINE_ERROR.ERROR_OK)
            {
                return err;
            }
            else
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_ACTIVATE_FAILED;
            }
        }

        /// <summary>
        /// Delete rule.
        /// </summary>
        /// <param name="pipelineId">Pipelineid to identify the right rule in case of pipelines with same rulekeys.</param>
        /// <param name="ruleID">ID of the rule to delete.</param>
        public RULE_ENGINE_ERROR DeleteRule(Guid pipelineId, int ruleID)
        {
            // stop and remove rule
            MeasurementRule rule = _GetRule(pipelineId, ruleID);
            if (rule == null)
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_NOT_FOUND;
            }
            // unregister event

            rule.GetLiveInputSourceConfigEvent -= Rule_GetLiveInputSourceConfig;
            // The handlers are detached before Terminate, so events the rule raises while it shuts
            // down no longer reach this engine.
            rule.GetStorageStatus -= Rule_GetStorageStatus;
            rule.CheckRecordStartedEvent -= Rule_CheckRecordStartedEvent;
            rule.CheckRecordStoppedEvent -= Rule_CheckRecordStoppedEvent;
            rule.StartStorages -= Rule_StartStorage;
            rule.StartRecordEvent -= Rule_RecordStartingEvent;
            rule.StopRecordEvent -= Rule_RecordStoppingEvent;
            rule.GetHistoricalInputSourceConfigEvent -= Rule_GetHistoricalInputSourceConfig;
            rule.FailedPipelineCreationEvent -= Rule_FailedPipelineCreationEvent;
            rule.RestartSubsequentRules -= Rule_RestartSubsequentRules;
            lock (_InternalRulesLock)
            {
                // The rule leaves the list before Terminate, so lookups by id already miss it
                // while it is shutting down.
                InternalRules.Remove(rule);
            }
            // Terminate runs outside the list lock and outside any rule lock.
            RULE_ENGINE_ERROR err = rule.Terminate(true);

            if (err == RULE_ENGINE_ERROR.ERROR_OK)
            {
                return err;
            }
            else
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_ACTIVATE_FAILED;
            }
        }
        /// <summary>
        /// Public restarts are flagged as manual; restarts of subsequent rules from
        /// Rule_RestartSubsequentRules pass false.
        /// </summary>
        public RULE_ENGINE_ERROR RestartRule(Guid pipelineId, int ruleID)
        {
            return _RestartRule(pipelineId, ruleID, true);
        }
        private RULE_ENGINE_ERROR _RestartRule(Guid pipelineId, int ruleID, bool isManual)
        {
            // stop and remove rule
            MeasurementRule rule = _GetRule(pipelineId, ruleID);
            if (rule == null)
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_NOT_FOUND;
            }

            // Update rule
            RULE_ENGINE_ERROR err = RULE_ENGINE_ERROR.ERROR_OK;
            lock (rule)
            {
                // The isManual flag is passed to the rule unchanged.
                rule.RestartRule(isManual);
            }

            if (err == RULE_ENGINE_ERROR.ERROR_OK)
            {
                return err;
            }
            else
            {
                return RULE_ENGINE_ERROR.ERROR_RULE_ACTIVATE_FAILED;
            }
        }

        /// <summary>
        /// A failed pipeline creation escalates the whole engine only while fewer than 50 rules
        /// exist; with 50 or more the event is ignored, and with the system service check Error is
        /// only set when the service reports a steady state.
        /// </summary>
        private void Rule_FailedPipelineCreationEvent(object sender, EventArgs e)
        {
            if (Rules.Count < 50)
            {
                RuleBase b = sender as RuleBase;
                if (b != null)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"Big crash in Rule {b.FullRuleID}. Initializing Restart!", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_GENERAL_ERROR));
                    SetRuleEngineToError(true);
                }
            }
        }

        /// <summary>
        /// After a rule restarts, other rules of the same pipeline that read from its pipeline's
        /// loggers and are in Error are restarted as well.
        /// </summary>
        private void Rule_RestartSubsequentRules(object sender, EventArgs e)
        {
            if (sender is RuleBase rule)
            {
                try
                {
                    IEnumerable<MeasurementRule> subSequentRules = RulesSnapshot().Where(a => a.Pipeline == rule.Pipeline);
                    // Logger ids are collected from every rule in the sender's pipeline
                    // configuration, not only from the sender, and compared with each candidate's
                    // input source ids.
                    List<int> ruleLoggerIDs = rule.PipelineConfig.DataManagement.Rules.SelectMany(a => a.Logger.Select(b => b.GetLoggerID())).ToList();
                    foreach (MeasurementRule subRule in subSequentRules)
                    {
                        if (subRule != rule)
                        {
                            if (subRule.RuleConfiguration.InputSources.Any(a => ruleLoggerIDs.Contains(a.ID)))
                            {
                                // Only rules in Error are restarted; e.g. if rule B reads logger 7
                                // of rule A in the same pipeline, B is restarted when A restarts
                                // only if B is in Error at that moment.
                                if (subRule.State == RuleState.RULE_STATE_ERROR)
                                {
                                    // These restarts are non-manual and go through _RestartRule,
                                    // which takes the lock of the subsequent rule.
                                    RULE_ENGINE_ERROR err = _RestartRule(subRule.Pipeline, subRule.InternalRuleID, false);
                                    // Success also requires the rule to have left the Error state
                                    // after the restart; otherwise the failure is reported with
                                    // the returned code.
                                    if (err == RULE_ENGINE_ERROR.ERROR_OK && subRule.State != RuleState.RULE_STATE_ERROR)
                                    {
                                        RaiseMessage(new RuleEngineMessageArgs($"Successfully restart subsequent rule '{subRule.RuleAlias}'", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
                                    }
                                    else
                                    {
                                        RaiseMessage(new RuleEngineMessageArgs($"Failed to restart subsequent rule '{subRule.RuleAlias}'", RuleEngineMessageType.Error, err));
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    RaiseMessage(new RuleEngineMessageArgs($"General error while restarting subsequent rules", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RULE_RESTART_FAILED, ex));
                }
            }
        }

        private MeasurementRule _GetRule(Guid pipelineId, int ruleID)
        {
            // The lookup runs on a snapshot by combined full id; a miss raises a not-found
            // message, so every public rule operation reports an unknown id both as a message and
            // as its return code.
            MeasurementRule rule = RulesSnapshot().FirstOrDefault(a => a.FullRuleID == RuleEngineConstants.ToRuleFullID(pipelineId, ruleID));
            if (rule == null)
            {
                RaiseMessage(new RuleEngineMessageArgs($"Could not find Rule with id '{ruleID}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RULE_NOT_FOUND));
                return null;
            }
            return rule;
        }
        #endregion

        #region Event Handler

        /// <summary>
        /// Answers a rule's lookup request; when no rule has the requested full id, e.Rule is left
        /// as it was.
        /// </summary>
        private void Rule_GetRuleStage(object sender, GetRuleStageEventArgs e)
        {
            foreach (MeasurementRule rule in RulesSnapshot())
            {
                if (rule.FullRuleID == e.RuleID)
                {
                    e.Rule = rule;
                    return;
                }
            }
        }

        private void _MeaSrvProcessHandler_MeaSrvProcessHandlerMessage(object sender, RuleEngineMessageArgs e)
        {
            // Messages of the process handler are forwarded unchanged.
            RaiseMessage(e);
        }
        /// <summary>
        /// Method to process messages of measurement engine.
        /// </summary>
        private void _MeasurementEngine_MessageEvent(object sender, MessageEventArgs e)
        {
            string sMsg = "EngineMessage: " + e.InfoText;
            // This specific text is downgraded to Warning before the switch, so it never takes the
            // critical path and never escalates the engine.
            if (e.InfoText.Contains("Is TcMeasurementCore still running? Restart TcMeasurementCore and reopen solution."))
            {
                e.InfoType = MessageEventArgs.MessageType.Warning;
            }
            switch (e.InfoType)
            {
                case MessageEventArgs.MessageType.Critical:
                    RaiseMessage(new RuleEngineMessageArgs(sMsg, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_ENGINE));
                    // The comparison lower-cases only the message text, so the stored fragments
                    // have to be lower case to match.
                    string errorText = e.InfoText.ToLower();
                    // Only an Available engine is escalated, so dead-engine messages after the
                    // state has already changed do not query the system service again.
                    if (RuleEngineInfo == TcIoTAlySPRuleEngineInfo.Available && _Engine_Dead_Errors.Any(error => errorText.Contains(error)))
                    {
                        SetRuleEngineToError(true);
                    }
                    break;
                case MessageEventArgs.MessageType.Warning:
                    RaiseMessage(new RuleEngineMessageArgs(sMsg, RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_OK));
                    break;
                case MessageEventArgs.MessageType.Info:
                    RaiseMessage(new RuleEngineMessageArgs(sMsg, RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
                    break;
                default:
                    break;
            }
        }

        private void SetRuleEngineToError(bool checkTwinCATSystemService)
        {
            // With the check enabled, Error is set only when the system service answers ERROR_OK,
            // meaning connected and in none of Invalid, Error, Start or Stop; while it is changing
            // state or unreachable the engine state is left unchanged.
            if (!checkTwinCATSystemService || _CheckTwinCATSystemServiceState() == RULE_ENGINE_ERROR.ERROR_OK)
            {
                RuleEngineInfo = TcIoTAlySPRuleEngineInfo.Error;
            }
        }

        private RULE_ENGINE_ERROR _CheckTwinCATSystemServiceState()
        {
            // A short-lived ADS connection to the local system service port is opened for each
            // check and disposed at the end of the using block.
            using (AdsClient client = new AdsClient())
            {
                try
                {
                    // Connection and read exceptions are swallowed and, like a client that reports
                    // not connected, end as ERROR_READ_SYSTEM_SERVICE.
                    client.Connect(AmsNetId.Local, (int)AmsPort.SystemService);
                    if (client.IsConnected)
                    {
                        var state = client.ReadSysServState().Value.AdsState;
                        if (state == AdsState.Invalid || state == AdsState.Error)
                        {
                            return RULE_ENGINE_ERROR.ERROR_SYSTEM_INVALID_STATE;
                        }
                        else if (state == AdsState.Start || state == AdsState.Stop)
                        {
                            return RULE_ENGINE_ERROR.ERRROR_SYSTEM_STATE_CHANGING;
                        }
                        return RULE_ENGINE_ERROR.ERROR_OK;
                    }
                }
                catch
                {

                }
            }

            return RULE_ENGINE_ERROR.ERROR_READ_SYSTEM_SERVICE;
        }

        /// <summary>
        /// Method to process log messages of measurement engine.
        /// </summary>
        private void _MeasurementEngine_LogEvent(object sender, MessageEventArgs e)
        {
            // The log text is first resolved to the rules that own the engine objects it names;
            // the same dictionary decides below which rules receive the message and which go to
            // Error.
            Dictionary<MeasurementRule, List<IEngineObject>> items = ResolveLogMessage(e.InfoText);


            string sMsg = "ServerMessage: " + e.InfoText;
            RuleEngineMessageArgs item = null;
            // Critical lines carry ERROR_SERVER; warnings and info lines use the two-argument
            // constructor without an explicit code.
            switch (e.InfoType)
            {
                case MessageEventArgs.MessageType.Critical:
                    item = new RuleEngineMessageArgs(sMsg, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_SERVER);
                    break;
                case MessageEventArgs.MessageType.Warning:
                    item = new RuleEngineMessageArgs(sMsg, RuleEngineMessageType.Warning);
                    break;
                case MessageEventArgs.MessageType.Info:
                    item = new RuleEngineMessageArgs(sMsg, RuleEngineMessageType.Information);
                    break;
                default:
                    break;
            }

            // A line naming rule objects is raised once per owning rule, reusing the same args
            // object with that rule's fields set each time; a line naming no rule is raised only
            // when critical, so unmatched warnings and info are dropped.
            if (items.Count >= 1)
            {
                foreach (var kvp in items)
                {
                    var rule = kvp.Key;
                    item.SetRule(rule, rule.Pipeline, rule.PipelineAlias);
                    RaiseMessage(item);
                }
            }
            else
            {
                if (e.InfoType == MessageEventArgs.MessageType.Critical)
                {
                    RaiseMessage(item);
                }
            }

            // Critical lines put the named rules into Error, but only while the engine is
            // Available; a critical line that names no rule changes no state.
            if (e.InfoType == MessageEventArgs.MessageType.Critical && RuleEngineInfo == TcIoTAlySPRuleEngineInfo.Available)
            {
                _SetRulesToError(items);
            }
        }

        internal Dictionary<MeasurementRule, List<IEngineObject>> ResolveLogMessage(string message)
        {
            // Every replacement found in the message is resolved against all engine submembers;
            // only hits that are IEngineObject instances are attributed to rules.
            IEnumerable<string> matches = EngineLogHandler.FindLogReplacements(message);
            Dictionary<MeasurementRule, List<IEngineObject>> items = new Dictionary<MeasurementRule, List<IEngineObject>>();
            foreach (var match in matches)
            {
                IEngineMember member = EngineLogHandler.FindFromLogReplacement(match, _Env.Engine.SubmemberRecursive.ToList());
                if (member is IEngineObject engineObj)
                {
                    // Every rule that owns an object with that id receives it, so an object shared
                    // by two rules is attributed to both; an object owned by no rule raises a
                    // warning instead.
                    IEnumerable<MeasurementRule> rules = RulesSnapshot().Where(a => a.EngineObjects.Any(b => b.Id == engineObj.Id));
                    if (rules != null && rules.Count() > 0)
                    {
                        foreach (var rule in rules)
                        {
                            if (!items.ContainsKey(rule))
                            {
                                items[rule] = new List<IEngineObject>();
                            }
                            items[rule].Add(engineObj);
                        }
                    }
                    else
                        RaiseMessage(new RuleEngineMessageArgs("Got message from unhandled Measurement Server Object", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_UNHANDLED_SERVER_OBJECT));
                }
            }

            return items;
        }

        private void _SetRulesToError(Dictionary<MeasurementRule, List<IEngineObject>> items)
        {
            foreach (var item in items)
            {
                // Each rule receives ERROR_SERVER together with the engine objects that were named
                // for it in the log line.
                item.Key.SetToError(RULE_ENGINE_ERROR.ERROR_SERVER, item.Value);
            }
        }

        /// <summary>
        /// Method to process messages of process data server.
        /// </summary>
        protected void _ProcessDataSrv_MessageEvent(object sender, RuleEngineMessageArgs e)
        {
            // The message is prefixed and its code reset to ERROR_OK; only the message type of the
            // original is kept.
            RuleEngineMessageArgs item = new RuleEngineMessageArgs("GetProcessDataSrv" + e.Message, e.EventType, RULE_ENGINE_ERROR.ERROR_OK);
            RaiseMessage(item);
        }


        /// <summary>
        /// Method to process messages raised by rule.
        /// </summary>
        protected void _Rule_MessageEvent(object sender, RuleEngineMessageArgs e)
        {
            // Rule messages are forwarded unchanged.
            RaiseMessage(e);
        }



        #region Common Method

        #region RaiseEvents

        protected void RaiseMessage(RuleEngineMessageArgs ruleEngineException)
        {
            // Handlers run synchronously on the raising thread, which may be an engine callback, a
            // rule event or the background task started for storage restarts.
            RuleEngineMessage?.Invoke(this, ruleEngineException);
        }

        private void _Rule_StateChangedEvent(object sender, EventArgs e)
        {
            // Senders that are not rules are ignored; the event is raised with the rule as sender,
            // not this engine.
            MeasurementRule rule = sender as MeasurementRule;
            if (rule != null)
            {
                RuleStateChangedEvent?.Invoke(rule, new RuleEngineStateEvent(rule));
            }
        }


        #endregion

        private void Rule_GetStorageStatus(object sender, StoragesEventArgs e)
        {
            // Each requested storage guid is filled with the matching available slave description,
            // or null when none matches; the rule supplies the keys and reads the values back.
            List<AlySPStorageSlave_Desc> slaves = _StorageHandle.AvailableSlaveDescs;
            foreach (var storageRequestKey in e.StorageRequests.Keys)
            {
                e.StorageRequests[storageRequestKey] = slaves.FirstOrDefault(a => a.Info?.Storage?.StorageGUID == storageRequestKey);
            }
        }
        private void Rule_StartStorage(object sender, StoragesEventArgs e)
        {
            //This method can be extended to start storages on other providers in future.
            var slaves = _StorageHandle.ActiveSlaveDescriptions;
            // Each requested storage guid is passed to the storage controller to be started; the
            // values of the request dictionary are not used.
            foreach (var storageGuid in e.StorageRequests.Keys)
            {
                _StorageController.StartNewStorage(storageGuid);
            }
        }

        private void _StorageHandle_SlaveOnlineChanged(object sender, SlaveOnlineChangedEventArgs e)
        {
            // When a slave goes offline, rules that are starting or running are put into Error if
            // they record to that storage or read input from it.
            if (!e.Online)
            {
                var ruleToError_InsourcesOffline = RulesSnapshot().Where(a => (a.State == RuleState.RULE_STATE_IS_STARTING || a.State == RuleState.RULE_STATE_RUNNING)
                            && a.RuleConfiguration.Recordings.Any(b => b.Storage == e.SlaveGuid));
                if (ruleToError_InsourcesOffline != null)
                {
                    foreach (var rule in ruleToError_InsourcesOffline.ToList())    //Make a copy of the collection cause rule will cause a modify to the c
                    {
                        rule.SetToError(RULE_ENGINE_ERROR.ERROR_STORAGE_NOT_RUNNING);
                    }
                }

                var ruleToError_LOutsourcesOff = RulesSnapshot().Where(a => (a.State == RuleState.RULE_STATE_IS_STARTING || a.State == RuleState.RULE_STATE_RUNNING)
                            && a.StorageProviderInputSources.Any(b => b.StorageGuid == e.SlaveGuid));
                if (ruleToError_InsourcesOffline != null)
                {
                    foreach (var rule in ruleToError_LOutsourcesOff.ToList())    //Make a copy of the collection cause rule will cause a modify to the c
                    {
                        rule.SetToError(RULE_ENGINE_ERROR.ERROR_STORAGE_NOT_RUNNING);
                    }
                }
            }
            else
            {
                // Find rules that were affected (had recordings/inputs with this storage)
                var ruleToError_InsourcesOffline = RulesSnapshot().Where(a => a.State == RuleState.RULE_STATE_ERROR
                            && a.RuleConfiguration.Recordings.Any(b => b.Storage == e.SlaveGuid));

                var ruleToError_LOutsourcesOff = RulesSnapshot().Where(a => a.State == RuleState.RULE_STATE_ERROR
                            && a.StorageProviderInputSources.Any(b => b.StorageGuid == e.SlaveGuid));

                var rulesToRestart = ruleToError_InsourcesOffline.Union(ruleToError_LOutsourcesOff).Distinct().ToList();

                if (rulesToRestart.Count == 0)
                    return;

                // Run restarts asynchronously to avoid blocking the event loop
                Task.Run(() =>
                {
                    // Restarts run one after another on a thread-pool task, so the handler returns
                    // at once and the resulting messages are raised off the event's thread.
                    foreach (var rule in rulesToRestart)
                    {
                        try
                        {
                            // Success needs ERROR_OK and a state other than Error afterwards;
                            // exceptions are caught per rule, so one failing rule does not stop
                            // restarts of the rest.
                            RULE_ENGINE_ERROR err = rule.RestartDueToStorageOnline();
                            if (err == RULE_ENGINE_ERROR.ERROR_OK && rule.State != RuleState.RULE_STATE_ERROR)
                            {
                                RaiseMessage(new RuleEngineMessageArgs($"Successfully restarted rule '{rule.RuleAlias}' after storage {e.SlaveGuid} came back online", RuleEngineMessageType.Information, RULE_ENGINE_ERROR.ERROR_OK));
                            }
                            else
                            {
                                RaiseMessage(new RuleEngineMessageArgs($"Failed to restart rule '{rule.RuleAlias}' after storage {e.SlaveGuid} came back online", RuleEngineMessageType.Error, err));
                            }
                        }
                        catch (Exception ex)
                        {
                            RaiseMessage(new RuleEngineMessageArgs($"Exception while restarting rule '{rule.RuleAlias}' after storage {e.SlaveGuid} came back online: {ex.Message}", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RULE_RESTART_FAILED));
                        }
                    }
                });
            }
        }

        private void Rule_RecordStartingEvent(object sender, StartRecordEventArgs args)
        {
            var cmd = args.Cmd;
            // An empty SubBroker passes Guid.Empty and true as the broker arguments, a set one
            // passes its guid and false; all other fields come from the command, and the returned
            // key goes back to the rule through args.RecordDataKey.
            if (cmd.SubBroker == Guid.Empty)
            {
                args.RecordDataKey = _RecordDataMan.StartRecordData(cmd, RecordMode.Start, cmd.Storage, cmd.Topic, cmd.Recorder, cmd.RecorderAlias, cmd.RecordName, cmd.Alias, cmd.Mode, cmd.Symbols, cmd.SymbolLayout, cmd.RingBuffer,
                                                        cmd.RingBufferParameter, cmd.Duration, cmd.DurationMode, cmd.Pipeline, Guid.Empty, true, args.SourceMetadata);
            }
            else
            {
                args.RecordDataKey = _RecordDataMan.StartRecordData(cmd, RecordMode.Start, cmd.Storage, cmd.Topic, cmd.Recorder, cmd.RecorderAlias, cmd.RecordName, cmd.Alias, cmd.Mode, cmd.Symbols, cmd.SymbolLayout, cmd.RingBuffer,
                                                        cmd.RingBufferParameter, cmd.Duration, cmd.DurationMode, cmd.Pipeline, cmd.SubBroker, false, args.SourceMetadata);
            }
        }

        private void Rule_CheckRecordStartedEvent(object sender, CheckRecordStateEventArgs args)
        {
            // Reads every requested recording once before polling; a recording the manager does
            // not return is stored as null and counts as not running.
            Dictionary<Guid, TcIoTAlySPRecordData_Desc.Record> recordings = new Dictionary<Guid, TcIoTAlySPRecordData_Desc.Record>();
            foreach (var rec in args.Recordings)
            {
                recordings[rec] = _RecordDataMan.GetRecordData(rec);
            }

            DateTime start = DateTime.Now;
            // Polls once per second while any recording is missing or not Running and
            // WaitTimeInSec has not elapsed; e.g. 10 s with one recording never found gives about
            // ten polls. The wait blocks the thread that raised the rule event.
            while ((DateTime.Now - start).TotalSeconds < args.WaitTimeInSec && recordings.Values.Any(a => a == null || a.Status != RecordingState.Running))
            {
                System.Threading.Thread.Sleep(1000);
                foreach (var rec in args.Recordings)
                {
                    recordings[rec] = _RecordDataMan.GetRecordData(rec);
                }
            }

            // After InitTime some recordings still have state TmInit or no recording could not be found.
            if (recordings.Values.Any(a => a != null && a.Status == RecordingState.Initializing))
            {// TmRecordInitTimeout=5000ms 
                // If any recording is still Initializing after the wait, one extra 3 s pause
                // follows and all recordings are read once more before the result is decided.
                System.Threading.Thread.Sleep(3000);
                foreach (var rec in args.Recordings)
                {//Make Second attempt
                    recordings[rec] = _RecordDataMan.GetRecordData(rec);
                }
            }
            // Failed items are those still missing or not Running; any failure sets
            // ERROR_RECORD_NOT_FOUND regardless of the actual state.
            args.FailedItems = recordings.Where(a => a.Value == null || a.Value.Status != RecordingState.Running).Select(a => a.Key).ToList();
            if (args.FailedItems.Count > 0)
            {
                args.Result = RULE_ENGINE_ERROR.ERROR_RECORD_NOT_FOUND;
            }
            else
            {
                args.Result = RULE_ENGINE_ERROR.ERROR_OK;
            }
        }

        private void Rule_RecordStoppingEvent(object sender, TcIoTAlySPRecordData_Cmd e)
        {
            // Stops the recording described by the command, passing its fields through with an
            // empty string as the final argument.
            _RecordDataMan.StopRecordData(e, e.Storage, e.Topic, e.Recorder, e.SymbolLayout, e.Alias, "");
        }

        private void Rule_CheckRecordStoppedEvent(object sender, CheckRecordStateEventArgs args)
        {
            Dictionary<Guid, TcIoTAlySPRecordData_Desc.Record> recordings = new Dictionary<Guid, TcIoTAlySPRecordData_Desc.Record>();
            foreach (var rec in args.Recordings)
            {
                recordings[rec] = _RecordDataMan.GetRecordData(rec);
            }

            DateTime start = DateTime.Now;
            // A recording counts as stopped once the record manager no longer returns it; polling
            // runs every 100 ms until all are gone or WaitTimeInSec elapses, blocking the calling
            // thread.
            while ((DateTime.Now - start).TotalSeconds < args.WaitTimeInSec && recordings.Values.Any(a => a != null))
            {
                System.Threading.Thread.Sleep(100);
                foreach (var rec in args.Recordings)
                {
                    recordings[rec] = _RecordDataMan.GetRecordData(rec);
                }
            }

            // Any recording still found after the wait is listed as failed and sets
            // ERROR_RECORD_NOT_STOPPED.
            args.FailedItems = recordings.Where(a => a.Value != null).Select(a => a.Key).ToList();
            if (args.FailedItems.Count > 0)
            {
                args.Result = RULE_ENGINE_ERROR.ERROR_RECORD_NOT_STOPPED;
            }
            else
            {
                args.Result = RULE_ENGINE_ERROR.ERROR_OK;
            }
        }
        private void Rule_GetLiveInputSourceConfig(object sender, GetLiveInputSourceConfigEventArgs e)
        {
            RuleBase triggerRule = sender as RuleBase;
            // Finds a known broker for the requested connection in up to four steps: broker guid,
            // exact host and port, first DNS address with port, and finally
            // IPAddressHelper.DoesHostMatch over all brokers.
            if (triggerRule != null)
            {
                //This could be be made even better by a continious check and event notification by the rib for connected clients/brokers and its subscribers.
                IExternalBroker foundBroker = _BrokerMan.Brokers.FirstOrDefault(a => a.BrokerGuid == e.BrokerGuid && e.BrokerGuid != Guid.Empty);
                if (foundBroker == null)
                {
                    foundBroker = _BrokerMan.Brokers.FirstOrDefault(
                        a => a.ConnSettings.Broker == e.BrokerConfig.Host && a.ConnSettings.BrokerPort == e.BrokerConfig.TcpPort);
                }
                if (foundBroker == null)
                { //Check for hostnames
                    // A DNS exception raises a broker-not-reached message tagged with the rule and
                    // leaves ip at None, which skips both address-based steps.
                    System.Net.IPAddress ip = System.Net.IPAddress.None;
                    try
                    {
                        ip = System.Net.Dns.GetHostAddresses(e.BrokerConfig.Host).FirstOrDefault();
                    }
                    catch (Exception ex)
                    {
                        RuleEngineMessageArgs err = new RuleEngineMessageArgs($"Could not reach broker '{e.BrokerConfig.Host}'", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_ENGINE_BROKER_NOT_REACHED, ex);
                        err.SetRule(triggerRule, triggerRule.Pipeline, triggerRule.PipelineAlias);
                        RaiseMessage(err);
                    }

                    if (ip != System.Net.IPAddress.None)
                    {
                        foundBroker = _BrokerMan.Brokers.FirstOrDefault(a => a.ConnSettings.Broker == ip.ToString()
                                                                            && a.ConnSettings.BrokerPort == e.BrokerConfig.TcpPort);
                        if (foundBroker == null)
                        {
                            foreach (var broker in _BrokerMan.Brokers) //Last Try to resolve hostname
                            {
                                // This last step compares against each broker's
                                // MqttBrokerSettings, while the earlier steps compare against
                                // ConnSettings.
                                if (IPAddressHelper.DoesHostMatch(broker.MqttBrokerSettings.Broker, broker.MqttBrokerSettings.BrokerPort, e.BrokerConfig.Host, (int)e.BrokerConfig.TcpPort))
                                {
                                    foundBroker = broker;
                                    break;
                                }
                            }
                        }
                    }
                }


                // When no broker matches, e.BrokerSettings and e.Client are not assigned here.
                if (foundBroker != null) //Assign items
                {
                    e.BrokerSettings = foundBroker.MqttBrokerSettings;
                    // Each live input gets its own client on the broker's connection settings,
                    // using the requested topic and single-message mode; it connects on Init,
                    // since the rule waits for its connection and symbol info.
                    TcIoTBinaryStreamClient client = new()
                    {
                        MainTopic= e.BrokerConfig.Topic,
                        Flags = IotClientFlags.Connect | IotClientFlags.SingleMessageMode
                    };
                    // The communication is built from the matched broker's ConnSettings, not from
                    // the host string the rule asked for.
                    client.Init(new TcIoTCommunication_MQTT(foundBroker.ConnSettings));                    
                    e.Client = client;
                }
            }
        }

        /// <summary>
        /// Method to find a measurement client/topic based on topic and time of historical source node.
        /// </summary>
        /// <param name="sender">Sending rule</param>
        /// <param name="e">Eventargs with settings to match.</param>
        private void Rule_GetHistoricalInputSourceConfig(object sender, GetHistoricalInputSourceConfigEventArgs e)
        {
            string triggerRuleFullID = (sender as RuleBase).FullRuleID;

            TcIoTAlySPGetHistorical_Cmd cfg = e.Command;
            // A missing command is reported and leaves all output fields of e unset.
            if (cfg == null)
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not get historical input source. DataCmd is null", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_HISTORICAL_INPUTSOURCE_FOUND));
                return;
            }

            // Picks the historical recording for the topic and time window; when none matches,
            // only an error message is raised.
            HistoricalRecordingInfo historicContent = _GetHistoricalStream(cfg);
            if (historicContent != null)
            {//Hit        
                long historicalStreamID = historicContent.HistoricalID;
                _SetStartTimestamp(historicalStreamID, cfg.StartTimestamp);
                // The cycle time from the storage handle is multiplied by 100 and used as
                // microseconds from here on; e.g. 10,000 gives 1,000,000, which is 1 s below.
                long recordCycleTimeMicroSec = _StorageHandle.GetRecordCylceTime(historicalStreamID) * 100;

                //This step is reqired for a gues MqttClient. It assigns the Topic and the connection parameter.
                Mqtt localMqtt = this.LocalMqttConfig;

                // mode, minCycleTime and maxDelay are fixed values passed straight into the input
                // config.
                uint mode = 0;
                uint minCycleTime = 5000;

                uint maxDelay = 0;
                // The callback topic is derived from the result topic, e.g. "r1" gives
                // "GetProcessedData/r1", and is used both in the start payload and in the input
                // config.
                string callbackTopic = "GetProcessedData/" + cfg.ResultTopic;

                (Guid storageGuid, long streamID) clientConfig = _HistoricalStreamMan.GetHistoricalStreamTopic(cfg.RecordID, cfg.StartTimestamp, cfg.EndTimestamp,
                                                                                                                cfg.ResultTopic, cfg.Topic, cfg.Layout, cfg.SystemID, cfg.Mode, cfg.Symbols,
                                                                                                                cfg.OutputFormat, cfg.MaxSampleCount, -1, historicalStreamID);
                // The stream lookup signals failure with Guid.Empty or -1; either one aborts with
                // an error message.
                if (clientConfig.storageGuid == Guid.Empty || clientConfig.streamID == -1)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not find client guid for " + cfg.Topic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_HISTORICAL_INPUTSOURCE_FOUND));
                    return;
                }

                // The start payload always asks for all symbols in binary format with 1000
                // samples; cfg.Mode, cfg.Symbols, cfg.OutputFormat and cfg.MaxSampleCount are used
                // only for the stream lookup above.
                uint maxSampleCount = 1000; //for trigger rules with +1 length in the node settings
                string cmdStr = _HistoricalStreamMan.CreatePayload_StartHistoricalStream(cfg.Topic, cfg.Layout, cfg.SystemID, SymbolMode.All, RawDataFormat.Bin, maxSampleCount, -1, -1, clientConfig.streamID, cfg.StartTimestamp,
                                                                        cfg.EndTimestamp, callbackTopic);

                if (string.IsNullOrWhiteSpace(cmdStr))
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not create cmd string for " + cfg.Topic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_HISTORICAL_INPUTSOURCE_FOUND));
                    return;
                }

                // Both topics are built from the storage guid, and the client id adds the stream
                // id, so each stream has its own callback client id.
                string callbackClientID = $"TcAnalyticsStorageProvider/StorageCommunication/{clientConfig.storageGuid}/Historical/Stream_{clientConfig.streamID}";
                localMqtt.Topic = $"TcAnalyticsStorageProvider/StorageCommunication/{clientConfig.storageGuid}";

                // The input name embeds this object's ToString text, the loopback host and the
                // storage topic.
                InputSourceConfig_StorageProviderSlave historicInputConfig = new InputSourceConfig_StorageProviderSlave(
                                    $"{this}_Input_{localMqtt.Host}_{localMqtt.Topic}",
                                    recordCycleTimeMicroSec,
                                    localMqtt, mode, minCycleTime, maxDelay, maxSampleCount, callbackClientID, callbackTopic, cmdStr);

                // Time capacity is the span covered by maxSampleCount samples: a 1 s cycle gives
                // 1000 × 1.0 = 1000 s, and 2,500 µs gives 1000 × 0.0025 = 2.5, rounded up to 3.
                double cycleTimeInSec = recordCycleTimeMicroSec / 1000000.0;
                double timeCapacity = maxSampleCount * cycleTimeInSec;
                if (timeCapacity > 0)
                {
                    // Spans above uint.MaxValue are capped with a warning; a cycle time of zero
                    // leaves TimeCapacity at its default.
                    if (timeCapacity <= uint.MaxValue)
                    {
                        historicInputConfig.TimeCapacity = (uint)Math.Ceiling(timeCapacity);
                    }
                    else
                    {
                        historicInputConfig.TimeCapacity = uint.MaxValue;
                        RaiseMessage(new RuleEngineMessageArgs("TimeCapacity is higher than Max-Value.", RuleEngineMessageType.Warning, RULE_ENGINE_ERROR.ERROR_OK));
                    }
                }

                // All results go back to the rule through the event args; the engine's MQTT
                // settings, client factory, provider topic and provider guid are shared by every
                // historical input.
                e.ASPSourceConfig = historicInputConfig;
                e.StorageGuid = clientConfig.storageGuid;
                e.MqttConnectionSettings = _MqttConnectionSettings;
                e.ClientFactory = _ClientFactory;
                e.RecordingID = historicalStreamID;
                e.MainProviderTopic = _ProviderMainTopic;
                e.ProviderGuid = _ProviderGuid;
                // SystemID is set only when the recording's system id parses as a Guid; the alias
                // falls back to an empty string.
                if (Guid.TryParse(historicContent.SystemID, out Guid sysID))
                {
                    e.SystemID = sysID;
                }
                e.SystemIDAlias = historicContent.SystemIDAlias ?? string.Empty;
            }
            else
            {
                RaiseMessage(new RuleEngineMessageArgs("Could not find client for " + cfg.Topic, RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_NO_HISTORICAL_INPUTSOURCE_FOUND));
            }
        }

        private void _SetStartTimestamp(long historicalStreamID, long startTime)
        {
            // Only a start of 0 or the fixed file time built in this condition counts as unset;
            // then the earliest positive start timestamp among the stream's records is computed,
            // and records without a positive start are ignored.
            if (startTime == 0 || startTime == new DateTime(2000, 1, 1).ToFileTimeUtc())
            {
                List<RecordTimestamps> records = _StorageHandle.GetRecords(historicalStreamID).ToList();
                if (records.Count > 0)
                {
                    if (records.Where(a => a.StartTimestamp > 0).Any())
                    {
                        startTime = records.Where(a => a.StartTimestamp > 0).Min(a => a.StartTimestamp);
                    }
                }
            }
        }

        /// <summary>
        /// Method to find the first or in case of exact match Topic and system id we compare the time.
        /// </summary>
        /// <param name="cmd">Command with search args.</param>
        /// <returns>First HistoricalRecordingInfo matching the config args.</returns>
        private HistoricalRecordingInfo _GetHistoricalStream(TcIoTAlySPGetHistorical_Cmd cmd)
        {
            // Candidates are all historical recordings for the topic; a null list yields no match.
            List<HistoricalRecordingInfo> historicalRecordings = _StorageHandle.GetHistoricalRecordingsByTopic(cmd.Topic);
            if (historicalRecordings != null) //Exact hit
            {//Get exact hit
                Dictionary<HistoricalRecordingInfo, long> metRecordings = new Dictionary<HistoricalRecordingInfo, long>();
                foreach (var recording in historicalRecordings)
                {//Search for the fastest match
                    // A recording matches when any of its records overlaps the requested window;
                    // it is ranked by the latest end timestamp over all its records, not by the
                    // overlapping record.
                    List<RecordTimestamps> timeStamps = _StorageHandle.GetRecords(recording.HistoricalID).ToList();
                    if (timeStamps != null)
                    {
                        RecordTimestamps lastRecord = timeStamps.OrderByDescending(a => a.EndTimestamp).FirstOrDefault();
                        foreach (var stamp in timeStamps) //Detect if in selected time of interest the systemID and topic were recorded.
                        {
                            if (_IsRecordInSelectedTime(stamp, cmd.StartTimestamp, cmd.EndTimestamp))
                            {
                                metRecordings[recording] = lastRecord.EndTimestamp;
                                break;
                            }
                        }
                    }
                }

                if (metRecordings.Count == 1)
                {
                    return metRecordings.Keys.FirstOrDefault();
                }
                else if (metRecordings.Count > 1)
                {//If time and topic and systemID is met choose the last one on
                    // With several matches the largest latest end wins, e.g. recordings ending at
                    // 100 and 250 give the one ending at 250; on equal values the entry enumerated
                    // later wins, since the comparison is strictly greater.
                    return metRecordings.Aggregate((x, y) => x.Value > y.Value ? x : y).Key;
                }
            }
            return null;
        }
        /// <summary>
        /// Checks whether a record lies in the selected time.
        /// </summary>
        protected bool _IsRecordInSelectedTime(RecordTimestamps r, long startTime, long endTime)
        {
            // Closed-interval overlap test: a record spanning 10..20 overlaps a window 20..30
            // because 10 <= 30 and 20 >= 20, while a record spanning 10..19 does not.
            return r != null && ((r.StartTimestamp <= endTime && r.EndTimestamp >= startTime));
        }

        #endregion

        #region ShutDown Engine

        /// <summary>
        /// Shut down the engine and initialize it again.
        /// </summary>
        public RULE_ENGINE_ERROR RestartInstance()
        {
            RaiseMessage(new RuleEngineMessageArgs($"Restart RuleEngine due to error.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_GENERAL_ERROR));
            // A restart is ShutDown followed by a full Init, so all rules are disposed and the
            // list is empty afterwards; Init does not recreate any rule.
            ShutDown();
            if (Init())
            {
                return RULE_ENGINE_ERROR.ERROR_OK;
            }
            else
            {
                return RULE_ENGINE_ERROR.ERROR_NO_RULEENGINE_RESTART_FAILED;
            }
        }

        /// <summary>
        /// Shut down and dispose the engine. Dispose rule.
        /// </summary>
        public void ShutDown()
        {
            // Unknown is set first, so the critical message and log handlers, which only act while
            // Available, stop escalating while the engine goes down.
            RuleEngineInfo = TcIoTAlySPRuleEngineInfo.Unknown;
            if (_Env != null && InternalRules != null)
            {
                // Rules are disposed from a snapshot outside the lock, and the list is then
                // cleared under the lock.
                foreach (var rule in RulesSnapshot())
                {
                    rule.Dispose();
                }
                lock (_InternalRulesLock)
                {
                    InternalRules.Clear();
                }
            }

            try
            {
                // The engine's handlers are removed before its ShutDown, so late engine messages
                // are no longer forwarded.
                if (_Env?.Engine != null)
                {
                    _Env.Engine.MessageEvent -= _MeasurementEngine_MessageEvent;
                    _Env.Engine.LogEvent -= _MeasurementEngine_LogEvent;
                    _Env.Engine.ShutDown();
                }
            }
            catch (Exception)
            {
                RaiseMessage(new RuleEngineMessageArgs("Error shutting down engine", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_ENGINE));
            }

            try
            {
                // Errors from both shutdown steps are reported instead of thrown, so
                // _StopMeaSrvProcess runs as the last step in every case.
                _Env?.Dispose();
            }
            catch (Exception)
            {
                RaiseMessage(new RuleEngineMessageArgs("Error disposing environment.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_ENGINE));
            }

            _StopMeaSrvProcess();
        }
        /// <summary>
        /// Method which will be run when the measurement server is no longer running.
        /// </summary>
        private void _MeaSrvProcessHandler_ProcessExit(object sender, EventArgs e)
        {
            // An exiting server process puts every rule into Error with a dedicated code, then
            // sets the engine to Error without the system service check.
            foreach (var rule in RulesSnapshot())
            {
                rule.SetToError(RULE_ENGINE_ERROR.ERROR_SERVER_PROCESS_STOPPED_UNEXPECTED);
            }
            SetRuleEngineToError(false);
        }
        /// <summary>
        /// Stops the process and resets the object to default.
        /// </summary>
        private RULE_ENGINE_ERROR _StopMeaSrvProcess()
        {
            RULE_ENGINE_ERROR err = RULE_ENGINE_ERROR.ERROR_OK;
            if (_MeaSrvProcessHandler != null)
            {
                try
                {
                    // The stop result is returned; if stopping throws, an error message is raised
                    // and ERROR_OK is returned.
                    err = _MeaSrvProcessHandler.StopMeasurementServerProcess();
                    _MeaSrvProcessHandler.MeaSrvProcessHandlerMessage -= _MeaSrvProcessHandler_MeaSrvProcessHandlerMessage;
                }
                catch (Exception)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Error shutting down measurement core", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_SERVER));
                }

                // Clearing the reference makes a later ShutDown, for example from Dispose, skip
                // the process stop.
                _MeaSrvProcessHandler = null;
            }

            return err;
        }

        /// <summary>
        /// Dispose rule engine.
        /// </summary>
        public void Dispose()
        {
            // Dispose only calls ShutDown.
            ShutDown();
        }

        /// <summary>
        /// Gets the current Statistics related to the engine.
        /// </summary>
        /// <returns></returns>
        public RuleEngineStatisticInfo GetRuleEngineInfo()
        {
            RuleEngineStatisticInfo info = new RuleEngineStatisticInfo();
            try
            {
                // Memory is read only when an engine exists; otherwise AvailableMemoryRT keeps its
                // default.
                if (_Env?.Engine != null)
                {
                    // Memory from Server
                    RuntimeMemory runtimeMemory = _Env.Engine.AvailableMemory();
                    info.AvailableMemoryRT = runtimeMemory.RT.MB();
                }

                //Rule amount
                info.TotalRules = Rules.Count;
                // Each count reads Rules again, so every figure comes from its own snapshot and
                // the figures can disagree when rules change between the reads.
                info.RunningRules = Rules.Count(a => a.State == RuleState.RULE_STATE_RUNNING);
                info.PendingRules = Rules.Count(a => a.State == RuleState.RULE_STATE_READY);
                info.ErrorRules = Rules.Count(a => a.State == RuleState.RULE_STATE_ERROR);

                //Settings
                info.ConfiguredMemoryRT = _RuleEngineSettings?.MemoryMB ?? -1;
                // Before the first successful settings read the settings are null, and the
                // configured values report -1 and 0.
                info.HighPriorityThreads = _RuleEngineSettings?.HighPriorityThreads ?? 0;
                // A successful read re-arms error reporting, so only the first of a run of
                // consecutive failures raises a message.
                _HasLoggedStatisticsError = false;
            }
            catch (Exception ex)
            {
                if (!_HasLoggedStatisticsError)
                {
                    RaiseMessage(new RuleEngineMessageArgs("Could not get RuleEngine statistics.", RuleEngineMessageType.Error, RULE_ENGINE_ERROR.ERROR_RULEENGINE_GET_STATISTICS, ex));
                }
                _HasLoggedStatisticsError = true;
            }

            return info;
        }

        #endregion

        #endregion
    }
}
