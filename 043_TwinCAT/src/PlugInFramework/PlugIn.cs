/*
 * Gives plug-ins an identity and a life cycle driven by flags. Identity comes from the constructor
 * arguments or from PlugInExportAttribute; without either, it falls back to the type's name, its
 * assembly version and its GUID. RegisterPlugIn adds the plug-in to ServiceContainer.Instance, and
 * OnConnection stores the container and subscribes to its events. StartupPlugIn then runs
 * connection, BeforeStartupComplete, OnStartupComplete and OnStartupCompleted once each.
 * BeforeDisconnect and OnDisconnection end the cycle and reset every flag, so the plug-in can be
 * registered and started again. Service lookups are forwarded to the connected container.
 */
namespace TwinCAT.PlugInFramework
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Reflection;
    using Microsoft.Extensions.Logging;
    using TwinCAT.Core;
    using TwinCAT.Tracing;

    /// <summary>
    /// Base of the plug-ins held by the service container: identity (name, version, guid, from the
    /// constructor or the <see cref="PlugInExportAttribute"/>), registration with
    /// <see cref="ServiceContainer.Instance"/> and the connect / startup / disconnect sequence.
    /// </summary>
    public abstract class PlugIn : IPlugIn
    {
        private readonly string _plugInName;
        private readonly Version _plugInVersion;
        private readonly Guid _plugInGuid;

        private IServiceContainer? _plugInManager;
        /// <summary>
        /// The two startup flags mark two phases: OnStartupComplete sets _startupComplete and
        /// OnStartupCompleted sets _startupCompleted. Overrides must call the base methods;
        /// otherwise the phase counts as not done and StartupPlugIn runs it again.
        /// </summary>
        private bool _connected;
        private bool _startingUp;
        private bool _startupComplete;
        private bool _startupCompleted;
        private bool _shuttingDown;

        protected TcTraceSource2 tracePlugIn = CoreModule.TracePlugIn;
        protected ILogger? logger;

        protected PlugIn()
        {
            // Attribute metadata wins; if the attribute gives no guid, the type's GUID is used.
            if (TryGetPlugInMetadata(GetType(), out var name, out var version, out var guid))
            {
                _plugInName = name;
                _plugInVersion = version;
                _plugInGuid = guid ?? GetType().GUID;
            }
            else
            {
                _plugInName = GetType().FullName!;
                // Without the attribute the assembly version is used, or 1.0 if the assembly has
                // none.
                _plugInVersion = GetType().Assembly.GetName().Version ?? new Version(1, 0);
                _plugInGuid = GetType().GUID;
            }
            // Stays null when no logger factory is set, so derived code must test it before use.
            logger = CoreModule.LoggerFactory?.CreateLogger(GetType());
        }

        protected PlugIn(string name, Guid guid, Version version)
        {
            _plugInName = name ?? throw new ArgumentNullException(nameof(name));
            _plugInGuid = guid;
            _plugInVersion = version ?? throw new ArgumentNullException(nameof(version));
            logger = CoreModule.LoggerFactory?.CreateLogger(GetType());
        }

        /// <summary>
        /// Reads name, version and guid of a plug-in type from its <see cref="PlugInExportAttribute"/>.
        /// </summary>
        public static bool TryGetPlugInMetadata(Type type, [NotNullWhen(true)] out string? name, [NotNullWhen(true)] out Version? version, out Guid? guid)
        {
            var attribute = type.GetCustomAttribute<PlugInExportAttribute>(true);
            if (attribute == null)
            {
                name = null;
                version = null;
                guid = null;
                return false;
            }
            name = attribute.PlugInName;
            version = attribute.PlugInVersion;
            guid = attribute.PlugInGuid;
            return true;
        }

        [Browsable(false)]
        public string PlugInName => _plugInName;

        [Browsable(false)]
        public Version PlugInVersion => _plugInVersion;

        [Browsable(false)]
        public Guid PlugInGuid => _plugInGuid;

        [Browsable(false)]
        public IServiceContainer PlugInManager => _plugInManager ?? ServiceContainer.Instance;

        [Browsable(false)]
        public bool Registered { get; set; }

        [Browsable(false)]
        public virtual bool IsSelfRegistering => false;

        public bool IsStartingUp => _startingUp;

        public bool IsStartupComplete => _startupComplete;

        public bool IsStartupCompleted => _startupCompleted;

        public bool IsPlugInShuttingDown => _shuttingDown;

        public bool IsShuttingDown => _shuttingDown;

        /// <summary>
        /// True only between the end of OnStartupCompleted and the next BeforeDisconnect;
        /// OnDisconnection clears both flags again.
        /// </summary>
        public virtual bool IsPlugInReady => _startupCompleted && !_shuttingDown;

        public event EventHandler<PlugInEventArgs> Connected;
        public event EventHandler<PlugInEventArgs> Started;
        public event EventHandler<PlugInEventArgs> Disconnecting;
        public event EventHandler<PlugInEventArgs> Disconnected;

        /// <summary>
        /// Registers this plug-in with the service container, which connects it.
        /// </summary>
        public void RegisterPlugIn()
        {
            // Repeated calls do nothing until OnDisconnection sets Registered back to false.
            if (Registered)
                return;

            // A derived class can return false from OnRegister to keep the plug-in out of the
            // container; Registered then stays false, and a later call asks again.
            if (OnRegister())
            {
                ServiceContainer.Instance.Add(this);
                // A container that knows another plug-in by this name ignores the Add; this one
                // still counts as registered, so it is not added again.
                Registered = true;
            }
        }

        /// <summary>
        /// Connects (if not yet done by the container) and runs the startup sequence.
        /// </summary>
        public void StartupPlugIn(IProgressProvider progress)
        {
            // _startingUp blocks a nested call made from inside one of the startup steps; a
            // plug-in that is already ready returns at once.
            if (IsPlugInReady || _startingUp)
                return;

            _startingUp = true;
            try
            {
                // Each step is skipped once its flag is set, and the finally block still clears
                // _startingUp if a step throws. A later call therefore resumes from the first step
                // whose flag is still unset.
                if (!_connected)
                    OnConnection(ServiceContainer.Instance, ConnectReason.OnDemand, progress);
                if (!_startupComplete)
                {
                    BeforeStartupComplete();
                    OnStartupComplete(progress);
                }
                if (!_startupCompleted)
                    OnStartupCompleted(progress);
            }
            finally
            {
                _startingUp = false;
            }
        }

        protected virtual bool OnRegister()
        {
            return true;
        }

        public virtual void OnConnection(IServiceContainer componentContainer, ConnectReason connectReason, IProgressProvider progress)
        {
            // Repeated calls do nothing while connected, so a second container cannot replace the
            // first until OnDisconnection clears _connected.
            if (_connected)
                return;

            _plugInManager = componentContainer;
            _connected = true;
            // Cleared so that a plug-in connected again after a shutdown is not seen as shutting
            // down.
            _shuttingDown = false;

            // With a null container nothing is subscribed, and PlugInManager falls back to
            // ServiceContainer.Instance.
            if (componentContainer != null)
            {
                componentContainer.StartupCompleted += container_StartupCompleted;
                componentContainer.Disconnecting += container_Disconnecting;
            }
            tracePlugIn?.TraceVerbose("PlugIn '{0}' connected ({1})", Dump(), connectReason);
            Connected?.Invoke(this, new PlugInEventArgs(this));
        }

        private void container_StartupCompleted(object? sender, PlugInEventArgs e)
        {
            // The container must raise its events with itself as sender; any other sender makes
            // this cast throw.
            OnContainerStartupCompleted((IServiceContainer)sender!, e);
        }

        private void container_Disconnecting(object? sender, PlugInEventArgs e)
        {
            OnContainerDisconnecting((IServiceContainer)sender!, e);
        }

        protected virtual void OnContainerStartupCompleted(IServiceContainer serviceContainer, PlugInEventArgs e)
        {
        }

        protected virtual void OnContainerDisconnecting(IServiceContainer serviceContainer, PlugInEventArgs e)
        {
        }

        public virtual void BeforeStartupComplete()
        {
        }

        public virtual void OnStartupComplete(IProgressProvider progress)
        {
            _startupComplete = true;
        }

        public virtual void OnStartupCompleted(IProgressProvider progress)
        {
            _startupCompleted = true;
            Started?.Invoke(this, new PlugInEventArgs(this));
        }

        public virtual void BeforeDisconnect()
        {
            // Set before Disconnecting is raised, so its handlers already see IsPlugInReady as
            // false.
            _shuttingDown = true;
            Disconnecting?.Invoke(this, new PlugInEventArgs(this));
        }

        public virtual void OnDisconnection(IProgressProvider progress)
        {
            // Unsubscribes from the container stored in OnConnection. _plugInManager itself is
            // kept, so service lookups still go to that container after disconnection.
            if (_plugInManager != null)
            {
                _plugInManager.StartupCompleted -= container_StartupCompleted;
                _plugInManager.Disconnecting -= container_Disconnecting;
            }
            _connected = false;
            _startupComplete = false;
            _startupCompleted = false;
            _shuttingDown = false;
            // Cleared so RegisterPlugIn can add this plug-in again.
            Registered = false;
            Disconnected?.Invoke(this, new PlugInEventArgs(this));
        }

        public virtual bool QueryShutdown(ShutdownReason shutdownReason, ShutDownQueryHint commandMode, IProgressProvider progress)
        {
            return true;
        }

        public string Dump()
        {
            // Formats name, version and guid with the invariant culture, so trace text does not
            // vary with the machine's settings.
            return string.Format(CultureInfo.InvariantCulture, "{0} ({1}, {2})", _plugInName, _plugInVersion, _plugInGuid);
        }

        public override string ToString() => _plugInName;

        #region IGetService
        /// <summary>
        /// Lookups go through PlugInManager, so before any connection they reach
        /// ServiceContainer.Instance.
        /// </summary>
        public IPlugIn GetService(Type type) => PlugInManager.GetService(type);

        public IPlugIn GetService(Guid serviceId) => PlugInManager.GetService(serviceId);

        public IPlugIn GetService(string serviceName) => PlugInManager.GetService(serviceName);

        public bool TryGetService(string serviceName, [NotNullWhen(true)] out IPlugIn? service) => PlugInManager.TryGetService(serviceName, out service);

        public bool TryGetService(Guid serviceId, [NotNullWhen(true)] out IPlugIn? service) => PlugInManager.TryGetService(serviceId, out service);

        public bool TryGetService(Type type, [NotNullWhen(true)] out IPlugIn? service) => PlugInManager.TryGetService(type, out service);

        public IList<IPlugIn> LookupServices(Type type) => PlugInManager.LookupServices(type);
        #endregion
    }
}
