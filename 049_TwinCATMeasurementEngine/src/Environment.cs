/*
 * Sets up and owns one measurement engine instance: a type system with its module manager, a
 * measurement server client, a session created on that server and a runtime created in that
 * session. Each step in the constructor depends on the one before it. Later calls go through the
 * runtime client to load drivers and type files, read object parameters, create objects and hand
 * out a lazily built default job pool. Loaded driver paths are tracked so each path is sent to the
 * runtime once until Reset restarts it. Disposal tears things down in reverse: job pool, runtime,
 * session, server client, type system, then log handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privalix.TwinCAT.TypeSystem;
using TwinCAT.Ads;
using TwinCAT.Measurement.Engine.Definition;
using TwinCAT.Measurement.Engine.Extensions;
using TwinCAT.Measurement.Server.Client;
using TwinCAT.Measurement.Server.Client.Helper;
using TwinCAT.Measurement.Server.Client.Serializer;

namespace TwinCAT.Measurement.Engine
{
    internal partial class Environment : IDisposable
    {
        /// <summary>
        /// Held weakly so the engine does not keep the caller's log handler alive; LogError drops
        /// messages once it has been collected.
        /// </summary>
        private WeakReference<ILogHandler> _LogHandler;

        internal Environment(EnvironmentConfig config)
        {
            // UseX86 picks the 32-bit stage and every other configuration targets the 64-bit
            // stage; this also decides the driver folder name in FindTargetShortcut.
            Target = config.UseX86 ? TcTarget.StageAll32 : TcTarget.StageAll64;
            _LoadedDriverPaths = new List<string>();
            _InstalledVersionedDriver = new List<string>();
            _MeasurementServerPort = config.ServerPort;
            _LogHandler = new WeakReference<ILogHandler>(config.EnvLogHandler);
            // Init runs last because it reads the port and target set above and may load drivers
            // into the lists; any failure there throws out of the constructor.
            Init(config);
        }

        /// <summary>
        /// Gets InstanceId.
        /// </summary>
        internal string InstanceId { get; } = Guid.NewGuid().ToString("N")[..8];

        /// <summary>
        /// Gets TypeSystemHelper.
        /// </summary>
        internal TypeSystemHelper TypeSystemHelper { get; private set; }

        /// <summary>
        /// Gets ModuleManagerHelper.
        /// </summary>
        internal ModuleManagerHelper ModuleManagerHelper { get; private set; }

        /// <summary>
        /// Gets Runtime's memory.
        /// </summary>
        internal DataSize RtMemory { get; private set; }

        /// <summary>
        /// Gets the serialization type for communication.
        /// </summary>
        internal SerializerType SerializerType { get; private set; } = SerializerType.Bin;

        /// <summary>
        /// Gets the loaded drivers.
        /// </summary>
        internal IReadOnlyCollection<string> LoadedDrivers
        {
            // Wraps the live list, so callers see drivers loaded later and the list emptied by
            // Reset.
            get => _LoadedDriverPaths.AsReadOnly();
        }

        /// <summary>
        /// Gets the time tick of the dc base.
        /// </summary>
        internal long BaseTick { get; private set; } = TimeHelper.MsToDcBase(1);

        /// <summary>
        /// Gets RuntimeClient.
        /// </summary>
        internal RuntimeClient RuntimeClient { get; private set; }

        /// <summary>
        /// Gets the LogHandler.
        /// </summary>
        internal LogHandler LogHandler { get; private set; }

        /// <summary>
        /// The targeted system stage.
        /// </summary>
        internal TcTarget Target { get; private set; }

        /// <summary>
        /// Get the AmsNetId of the runtime.
        /// </summary>
        internal AmsNetId AmsNetId => new AmsNetId(_RuntimeCreateResponse.NetId);

        /// <summary>
        /// The local NetId.
        /// </summary>
        internal AmsNetId HostNetId => SessionAmsAddress.NetId;

        /// <summary>
        /// Gets the Ads address of the session.
        /// </summary>
        internal AdsAmsAddr SessionAmsAddress => _SessionResponse.Addr;

        /// <summary>
        /// Replacing the pool disposes the previous one, and assigning null disposes the current
        /// pool, which is how DueDisposing releases it; assigning the same instance again does
        /// nothing.
        /// </summary>
        public JobPool DefaultJobPool
        {
            get => _DefaultJobPool;
            set
            {
                if (_DefaultJobPool != value)
                {
                    _DefaultJobPool?.Dispose();
                    _DefaultJobPool = value;
                }
            }
        }

        /// <summary>
        /// Initialize.
        /// </summary>
        private void Init(EnvironmentConfig config)
        {
            // Created first because the session and runtime clients register with it for their log
            // events.
            LogHandler = new LogHandler(config.EnvLogHandler);

            InitTypeSystem(config.AdditionalRepositoryPath);
            // Order matters: the session is created through the server client, and the runtime
            // through the session client.
            InitServerClient(config);
            InitSessionClient(config);
            InitRuntime(config);
        }

        /// <summary>
        /// Intialize the typesystem with its helper class.
        /// </summary>
        private void InitTypeSystem(string additionalRepository)
        {
            TypeSystemHelper = new TypeSystemHelper(Target);
            ModuleManagerHelper = new ModuleManagerHelper(TypeSystemHelper, additionalRepository);
        }

        /// <summary>
        /// Initialize server client.
        /// </summary>
        private void InitServerClient(EnvironmentConfig config)
        {
            // The client comes from ServerClientCache keyed by the server port; DueDisposing
            // releases it through the cache by the same port rather than disposing it directly.
            _ServerClient = ServerClientCache.InitServerClient(config, _MeasurementServerPort, SerializerType, LogHandler);
        }

        /// <summary>
        /// Initialize session client.
        /// </summary>
        private void InitSessionClient(EnvironmentConfig config)
        {
            // The session name carries the eight-character InstanceId cut from a new GUID, e.g.
            // Session_1a2b3c4d, so parallel engines get distinct names.
            var session = new Session()
            {
                Name = $"Session_{InstanceId}",
                CommTimeout = 5000
            };
            _SessionResponse = _ServerClient.CreateSession(session);
            // A null response means no session was created; construction stops here with a plain
            // Exception.
            if (_SessionResponse == null)
            {
                const string Message = "Session could not be created.";
                throw new Exception(Message);
            }
            _SessionClient = new SessionClient()
            {
                Logging = true,
                SerializationFormat = SerializerType,
                AutoDisconnect = config.UseAutoDisconnect,
                CommunicationTimeout = 30000,
            };
            // Log and message handlers are attached before Connect so messages raised while
            // connecting are captured.
            LogHandler.RegisterClient(_SessionClient);
            ClientMessageHandler.Init(_SessionClient, config.EnvLogHandler, "SessionClient");
            _SessionClient.Connect(_SessionResponse);
            _SessionClient.ActivateAutoRemove();
            // The connection state is checked after Connect, and a client that is not connected
            // ends construction with an exception.
            if (!_SessionClient.IsConnected)
            {
                const string Message = "Client could not connect to Session.";
                throw new Exception(Message);
            }
        }

        /// <summary>
        /// Try reading the runtime config from the path given, then from the json string given.
        /// </summary>
        private bool TryLoadRuntimeConfig(EnvironmentConfig config, out Runtime loaded)
        {
            // The file path is tried first, with read errors passed to the config's exception
            // handler; only then is the JSON string tried.
            if (PayloadFileHandler.TryReadFromFile(config.RuntimeConfigPath, out loaded, config.EnvLogHandler.ExceptionHandlerDel()))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(config.RuntimeConfigJson))
            {
                var serializer = SerializerFactory.Create(SerializerType.Json);
                loaded = serializer.Deserialize<Runtime>(config.RuntimeConfigJson, null);
                // A JSON string that deserializes to null counts as failure, letting InitRuntime
                // fall back to its default runtime.
                return loaded != null;
            }
            return false;
        }

        /// <summary>
        /// * Create Runtime.
        /// * Initialize runtime client.
        /// </summary>
        private void InitRuntime(EnvironmentConfig config)
        {
            // Without a usable config, a runtime with flag value 0x300 and otherwise default
            // settings is created.
            if (!TryLoadRuntimeConfig(config, out Runtime runtimeConfig))
            {
                runtimeConfig = new Runtime
                {
                    Flags = 0x300,
                };
            }
            // The name is always overwritten with Engine_ plus the InstanceId, even when a loaded
            // config set one, and the config's AMS address is overwritten as well.
            var name = $"Engine_{InstanceId}";
            runtimeConfig.Name = name;
            runtimeConfig.Ams.Address = "";
            if (!string.IsNullOrEmpty(config.WorkDir))
            {
                // Each engine gets its own subfolder, e.g. WorkDir "work" gives
                // "work/Engine_1a2b3c4d" with the platform's separator; without a WorkDir the
                // config's own value is kept.
                runtimeConfig.WorkDir = System.IO.Path.Combine(config.WorkDir, name);
            }

            // Memory size is taken from the config as requested, before the runtime exists.
            RtMemory = (DataSize)runtimeConfig.RtMemory;
            _RuntimeCreateResponse = _SessionClient.CreateRuntime(runtimeConfig);
            if (_RuntimeCreateResponse == null)
            {
                const string Message = "Runtime could not be created.";
                throw new Exception(Message);
            }

            // SuppressErrorHandler is set only on this client, not on the session client.
            RuntimeClient = new RuntimeClient()
            {
                SuppressErrorHandler = true,
                Logging = true,
                SerializationFormat = SerializerType,
                AutoDisconnect = config.UseAutoDisconnect
            };
            LogHandler.RegisterClient(RuntimeClient);
            ClientMessageHandler.Init(RuntimeClient, config.EnvLogHandler, "RuntimeClient");
            RuntimeClient.Connect(_RuntimeCreateResponse);
            // After connecting, the runtime is started and then the measurement kernel is loaded;
            // Reset repeats the kernel load after a restart, and RestoreRuntimeClient reuses the
            // stored create response to reconnect.
            RuntimeClient.ActivateAutoRemove();

            // Start runtime
            RuntimeClient.StartRuntime();

            // Load measurement kernel
            RuntimeClient.LoadMeasurementKernel();
        }

        /// <summary>
        /// Calls to this method take effect only when the USE_INPROCESS_RUNTIME symbol is defined.
        /// </summary>
        [System.Diagnostics.Conditional("USE_INPROCESS_RUNTIME")]
        private static void SetInprocess(Runtime runtime)
        {
            runtime.SetFlag(RuntimeFlags.Inprocess);
        }

        /// <summary>
        /// Reconnects the runtime client to the same runtime without creating a new one;
        /// ReadObjectParameter calls it after a TargetMachineNotFound error.
        /// </summary>
        internal void RestoreRuntimeClient()
        {
            RuntimeClient.Disconnect();
            RuntimeClient.Connect(_RuntimeCreateResponse);
        }

        #region Driver

        /// <summary>
        /// Tries the versioned repository layout first and falls back to the unversioned layout,
        /// which throws if the module or driver cannot be found.
        /// </summary>
        internal void LoadDriver(ModuleInfo moduleInfo)
        {
            if (!LoadVersionedDriver(moduleInfo))
            {
                LoadDriverUnversioned(moduleInfo);
            }
        }

        /// <summary>
        /// Loads the driver  (if it has not been loaded yet).
        /// Driver paths like the versioned repository structure are supported.
        /// </summary>
        internal bool LoadVersionedDriver(ModuleInfo moduleInfo)
        {
            // Equal library and class ids mark a linker-based module, which has no versioned path.
            if (moduleInfo.LibraryId == moduleInfo.Clsid)
            {
                // linker based module info
                return false;
            }
            // ClassFactoryId must have exactly three '|'-separated parts, which must match the
            // last three folder names of the module path.
            var pathElem = moduleInfo.ClassFactoryId.Split('|');
            if (pathElem.Length != 3)
            {
                return false;
            }

            // version check by path
            DirectoryInfo nugetPath = new FileInfo(moduleInfo.Path).Directory;
            // Walks up from the module's folder comparing names to the parts in reverse, e.g.
            // ClassFactoryId "Vendor|Lib|1.2.0" with path repo/Vendor/Lib/1.2.0/m.tmc matches
            // 1.2.0, Lib, Vendor and leaves nugetPath at repo.
            for (int i = 2; i >= 0; i--)
            {
                if (nugetPath.Name != pathElem[i])
                {
                    return false;
                }
                nugetPath = nugetPath.Parent;
            }

            // The repository root found above and the full id are passed on; returning true stops
            // LoadDriver from trying the unversioned layout.
            InstallDriver(nugetPath.FullName, moduleInfo.ClassFactoryId);
            return true;
        }

        private void LoadTmc(string repositoryDir, string libId)
        {
            // The libId parts become nested folders under the repository, e.g. "A|B|C" gives
            // repositoryDir/A/B/C; a missing folder loads nothing.
            var folders = libId.Split('|');
            string folderPath = System.IO.Path.Combine(repositoryDir, System.IO.Path.Combine(folders));
            if (System.IO.Directory.Exists(folderPath))
            {
                // Every .tmc file directly in that folder is loaded into the type system;
                // subfolders are not searched.
                foreach (var tmcPath in System.IO.Directory.EnumerateFiles(folderPath, "*.tmc"))
                {
                    TypeSystemHelper.LoadTypesFromTmc(tmcPath);
                }
            }
        }

        /// <summary>
        /// Loads the driver  (if it has not been loaded yet).
        /// Driver paths like the unversioned repository structure are supported.
        /// </summary>
        internal void LoadDriverUnversioned(ModuleInfo moduleInfo)
        {
            var modulePath = new FileInfo(moduleInfo.Path);
            if (!modulePath.Exists)
            {
                throw new EngineException($"'{nameof(LoadDriver)}' failed. '{modulePath.FullName}' not found.");
            }
            // Drivers are expected in a sibling folder named after the target, e.g. "TwinCAT OS
            // (x64)" next to the module file.
            var tcTargetShortcut = FindTargetShortcut();
            var driverCandidates = new DirectoryInfo(System.IO.Path.Combine(modulePath.DirectoryName, $"TwinCAT OS ({tcTargetShortcut})"));
            if (!driverCandidates.Exists)
            {
                throw new EngineException($"'{nameof(LoadDriver)}' failed. Folder '{driverCandidates.FullName}' not found.");
            }

            // The driver file name is the module name up to its first dot plus .tmx, e.g.
            // Sensor.v2.tmc gives Sensor.tmx; First throws InvalidOperationException if no such
            // file exists.
            FileInfo driverPath = driverCandidates.GetFiles($"{modulePath.Name.Split('.')[0]}.tmx").First();
            LoadDriver(driverPath.FullName);
        }

        internal void LoadDriver(string driverPath)
        {
            // Paths are compared as exact strings, so the same driver reached through differently
            // written paths is loaded twice.
            if (_LoadedDriverPaths.Contains(driverPath))
            {
                return;
            }
            RuntimeClient.LoadDriver(driverPath);
            // Recorded only after the runtime load returns, so a failed load can be retried.
            _LoadedDriverPaths.Add(driverPath);
        }

        private string FindTargetShortcut()
        {
            // Any target other than StageAll32 maps to x64.
            switch (Target)
            {
                case TcTarget.StageAll32:
                    return "x86";
                case TcTarget.StageAll64:
                default:
                    return "x64";
            }
        }

        #region Dependencies

        internal void LoadDependencies(ITcModuleInst moduleInst)
        {
            // Each class dependency is installed from the shared repository directory by its
            // library id.
            foreach (var dependsOn in moduleInst.ClassDependencies)
            {
                InstallDriver(DirectoryManager.RepositoryDir, dependsOn.LibId);
            }
        }

        #endregion

        #endregion

        #region Fast Data access

        internal byte[] ReadObjectParameter(uint objectId, uint parameterId, int byteSize, string name)
        {
            try
            {
                byte[] data = RuntimeClient.ReadObjectParameter(objectId, parameterId, byteSize);
                // A short read is an error; the message shows received versus expected bytes, e.g.
                // 2 of 4.
                if (data.Length < byteSize)
                {
                    throw new EngineException($"'{"ReadValue"}' faild on {name}, {data.Length} of {byteSize} Bytes received");
                }
                return data;
            }
            catch (AdsErrorException exc)
            {
                // A lost target machine triggers a reconnect before the error is rethrown, so a
                // caller's retry can use the fresh connection; the EngineException thrown above is
                // not caught here.
                if (exc.ErrorCode == AdsErrorCode.TargetMachineNotFound)
                {
                    RestoreRuntimeClient();
                }
                throw new EngineException($"'{"ReadValue"}' failed on {name} ({exc.ErrorCode}): {exc.Message}");
            }
        }
        #endregion
        #region Server Client

        private ServerClient _ServerClient;
        private SessionClient _SessionClient;
        private RuntimeCreateResponse _RuntimeCreateResponse;
        private SessionCreateResponse _SessionResponse;
        private int _MeasurementServerPort;
        /// <summary>
        /// Driver paths sent to the runtime since it was last started; cleared by Reset.
        /// </summary>
        private List<string> _LoadedDriverPaths;
        private List<string> _InstalledVersionedDriver;

        #endregion

        #region Job Pool
        /// <summary>
        /// Backing field for DefaultJobPool; writing it directly skips the setter's disposal of the
        /// old pool.
        /// </summary>
        private JobPool _DefaultJobPool;
        #endregion

        #region Runtime

        public void Reset()
        {
            // After the restart the driver list is cleared so LoadDriver sends each driver again;
            // the job pool reference is dropped through the field, so the old pool is not disposed
            // here, and the kernel is loaded again as in InitRuntime.
            RuntimeClient.RestartRuntime();
            _LoadedDriverPaths.Clear();
            _DefaultJobPool = null;
            RuntimeClient.LoadMeasurementKernel();
        }
        #endregion

        #region Default Object

        public JobPool GetOrCreateDefaultJobPool()
        {
            // Created lazily on the first call and never after disposal, in which case null can be
            // returned; SetOp is called once right after creation.
            if (DefaultJobPool == null && !_Disposed)
            {
                DefaultJobPool = new JobPool(this, new JobPoolConfig("MainJobPool", 5), 5);
                DefaultJobPool.SetOp();
            }
            return DefaultJobPool;
        }

        #endregion

        #region Env API
        /// <summary>
        /// Errors are logged to the external handler and rethrown unchanged; subclasses override
        /// DueCreateObject to change how objects are created.
        /// </summary>
        public virtual ObjectCreateResponse CreateObject(ObjectCreateIndication indication)
        {
            try
            {
                return DueCreateObject(indication);
            }
            catch (Exception exc)
            {
                LogError(exc);
                throw;
            }
        }

        protected virtual ObjectCreateResponse DueCreateObject(ObjectCreateIndication indication)
        {
            return RuntimeClient.CreateObject(indication);
        }
        #endregion

        #region Logging
        internal virtual void LogError(Exception ex)
        {
            LogError(ex.Message);
        }

        internal virtual void LogError(string error)
        {
            // Nothing is logged if the external handler has been collected.
            if (_LogHandler.TryGetTarget(out var logHandler))
            {
                logHandler.OnMessage(new MessageEventArgs(error, MessageEventArgs.MessageType.Error));
            }
        }
        #endregion

        #region Memory

        public RuntimeMemory AvailableMemory()
        {
            // Queries the runtime on each call, reporting available real-time and OS memory.
            var info = RuntimeClient.GetRuntimeInfo();
            return new RuntimeMemory()
            {
                RT = new DataSize(info.RtMemoryAvailable),
                OS = new DataSize(info.OsMemoryAvailable)
            };
        }

        #endregion

        #region Dispose

        protected bool _Disposed;

        /// <summary>
        /// Teardown runs for both Dispose and the finalizer; _Disposed is set only after it
        /// finishes, so an exception in it leaves the object open to another attempt.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_Disposed)
            {
                return;
            }

            DueDisposing();
            _Disposed = true;
        }

        private void DueDisposing()
        {
            try
            {
                // Setting null disposes the pool through the setter; an ADS error means the
                // connection is already gone, so only the reference is cleared.
                DefaultJobPool = null;
            }
            catch (AdsErrorException)
            {
                // In case but already disconnected.
                _DefaultJobPool = null;
            }

            // Resources are released in reverse order of creation: the runtime client, the runtime
            // inside the session, the session client, the session on the server, then the server
            // client.
            if (RuntimeClient != null)
            {
                RuntimeClient.Dispose();
                RuntimeClient = null;
            }

            if (_SessionClient != null)
            {
                // An id of uint.MaxValue is not sent for deletion; ADS errors are swallowed so
                // teardown continues.
                if (_RuntimeCreateResponse != null && _RuntimeCreateResponse.Id != uint.MaxValue)
                {
                    try
                    {
                        _SessionClient.DeleteRuntime(_RuntimeCreateResponse.Id);
                    }
                    catch (AdsErrorException)
                    {
                        // Ignore if already disconnected.
                    }
                }
                _RuntimeCreateResponse = null;
                try
                {
                    _SessionClient.Dispose();
                }
                catch (AdsErrorException)
                {
                    // Ignore if already disconnected.
                }
                _SessionClient = null;
            }

            if (_ServerClient != null)
            {
                if (_SessionResponse != null && _SessionResponse.Id != uint.MaxValue)
                {
                    try
                    {
                        _ServerClient.DeleteSession(_SessionResponse.Id);
                    }
                    catch (AdsErrorException)
                    {
                        // Ignore if already disconnected.
                    }
                }
                _SessionResponse = null;

                try
                {
                    // The cached server client is released by port, matching how InitServerClient
                    // obtained it.
                    ServerClientCache.DisposeServerClient(_MeasurementServerPort);
                }
                catch (AdsErrorException)
                {
                    // Ignore if already disconnected.
                }
                _ServerClient = null;
            }

            // Type system and log handler go last, after every client that reported to the log
            // handler is gone.
            if (TypeSystemHelper != null)
            {
                TypeSystemHelper.Dispose();
                TypeSystemHelper = null;
            }

            if (LogHandler != null)
            {
                LogHandler.Dispose();
                LogHandler = null;
            }
        }

        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Environment()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        #endregion

    }
}
