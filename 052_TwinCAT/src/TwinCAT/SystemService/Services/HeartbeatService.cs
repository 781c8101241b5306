using System;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using TwinCAT.Core;
using TwinCAT.Utilities;
using TwinCAT.PlugInFramework;
using System.ComponentModel;
using TwinCAT.Services;
using TwinCAT.SystemService;
using TwinCAT.Management;
using TwinCAT.Ads;
using TwinCAT.SystemService.Commands;
using System.Net;
using TwinCAT.Network;
using System.Timers;


namespace TwinCAT.SystemService.Services
{
    /// <summary>
    /// Provides the heartbeat service
    /// </summary>
    public class HeartbeatService : SingletonPlugIn<HeartbeatService>, IDisposable, IHeartbeatService
    {
        /// <summary>
        /// Service guid
        /// </summary>
        public static readonly Guid ServiceGuid = new Guid("{AF997037-66A4-495a-B1F4-29F13BAE401F}");

        /// <summary>
        /// Service version
        /// </summary>
        public static readonly Version ServiceVersion = new Version(2, 0, 0, 0);

        /// <summary>
        /// Service name
        /// </summary>
        public const string ServiceName = "TwinCAT.SystemService.HeartbeatService";

        /// <summary>
        /// Default Ads broadcast rate
        /// </summary>
        public static TimeSpan DefaultBroadcastRate = TimeSpan.FromMilliseconds(20000);

        #region Fields
        bool _disposed = false;
        TimeSpan _adsBroadcastRate = DefaultBroadcastRate;
        CommunicationService _communicationService;
        AdsSessions _sessions;
        System.Timers.Timer _adsBroadcastTimer;
        SystemServiceClass _systemService;
        private bool _automaticBroadcast = true;
        SystemServiceContext _commandContext;
        RouteTargetHeartbeat _routeTargetHeartbeat;
        BroadcastCommand _broadcastSearchCommand;
        TimeSpan _broadCastCancelTimeout = CommunicationService.DefaultCancelDiscoveryTimeout;
        #endregion

        /// <summary>
        /// Default constructor
        /// </summary>
        public HeartbeatService()
            : base(ServiceName, ServiceGuid, ServiceVersion)
        {   
            // self registering
            selfRegistering = false;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~HeartbeatService()
        {
            // The finalizer passes false, so no managed objects or event subscriptions are touched
            // on the finalizer thread.
            this.Dispose(false);
        }

        /// <summary>
        /// Indicates whether the object was disposed
        /// </summary>
        public bool IsDisposed
        {
            get { return _disposed; }
        }

        /// <summary>
        /// Core dispose
        /// </summary>
        /// <param name="disposing">Indicates whether the method was invoked by code</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _communicationService.OnlineModeChanged -= _communicationService_OnlineModeChanged;

                // close objects
                if (_adsBroadcastTimer != null)
                {
                    _adsBroadcastTimer.Dispose();
                }

                if (_systemService != null)
                {
                    // Unsubscribing keeps the system service, which outlives this plug-in, from
                    // calling into a disposed instance.
                    _systemService.ActualRoutesChanged -= SystemService_RoutesChanged;
                    _systemService.ServiceStatusChanged -= SystemService_ServiceStatusChanged;
                }

                // cancel a running search
                if (_broadcastSearchCommand != null)
                {
                    // A running search is cancelled so it does not keep running after this service
                    // is torn down.
                    _broadcastSearchCommand.CancelRequest();
                }

                _commandContext = null;

                // clear plugin instance
                ClearInstance();
            }
        }

        /// <summary>
        /// Disposes the adsDiscovery service
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing. The flag is set only after the core dispose has run, and
            // finalization is then suppressed.
            if (!_disposed)
            {
                this.Dispose(true);
                _disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        #region Route and target manipulation

        /// <summary>
        /// Removes a route from the heartbeat service
        /// </summary>
        /// <param name="route">Route to be removed</param>
        /// <remarks>The heartbeat service must be ready for usage</remarks>
        internal void OnRemoveRoute(IRouteInfo route)
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("HeartbeatService");
            }
            if (!IsPlugInReady)
            {
                throw new PlugInNotReadyException(this);
            }
            // Before the target table exists, removing a route does nothing.
            if (_routeTargetHeartbeat != null)
            {
                _routeTargetHeartbeat.RemoveTarget((IRouteAddressed)route);
            }
        }

        #endregion

        #region Ads Broadcast

        /// <summary>
        /// Gets or sets the discovery rate.
        /// </summary>
        /// <value>The refresh rate.</value>
        public TimeSpan BroadcastRate
        {
            get { return _adsBroadcastRate; }
            set
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("HeartbeatService");
                }
                if (!IsPlugInReady)
                {
                    throw new PlugInNotReadyException(this);
                }
                // Setting the same value does nothing. A new value is applied to the timer at once
                // and can throw ErrorException when it is too short.
                if (value != _adsBroadcastRate)
                {
                    _adsBroadcastRate = value;
                    setBroadCastTimerInterval();
                }
            }
        }

        /// <summary>
        /// true if the broadcast search should be issued automatically by the service else false. 
        /// </summary>
        public bool AutomaticBroadcast
        {
            get { return _automaticBroadcast; }
            set
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("HeartbeatService");
                }
                if (_automaticBroadcast != value)
                {
                    _automaticBroadcast = value;
                    // Before the plug-in is ready only the flag is stored. OnStartupCompleted
                    // applies it when it first enables the timer.
                    if (IsPlugInReady && _adsBroadcastTimer != null)
                    {
                        _adsBroadcastTimer.Enabled = _automaticBroadcast;
                    }
                }
            }
        }

        private void setBroadCastTimerInterval()
        {
            if (_adsBroadcastTimer != null)
            {
                // The interval must be strictly longer than one full discovery plus its cancel
                // timeout, so a tick never starts a new search while the previous one may still be
                // running or cancelling. If DiscoveryDuration were 5 s and the cancel timeout 2 s,
                // the default 20 s passes, while 7 s or less throws.
                if (_adsBroadcastRate > (_communicationService.DiscoveryDuration + _broadCastCancelTimeout))
                {
                    // System.Timers.Timer takes the interval in milliseconds, and the cast drops
                    // any fraction, so 20000.7 ms becomes 20000.
                    _adsBroadcastTimer.Interval = (int)_adsBroadcastRate.TotalMilliseconds;
                }
                else
                {
                    throw new ErrorException("The Heartbeat is faster than the Broadcast Search Setting + Broadcast Cancel timeout!");
                }
            }
        }

        private SystemServiceClass SystemService
        {
            get
            {
                if (_systemService == null)
                {
                    _systemService = SingletonPlugIn<SystemServiceClass>.Instance;
                }
                return _systemService;
            }
        }
        #endregion

        #region Target system interface members

        /// <summary>
        /// Gets the list of <see cref="TargetSystem"/>s found during heartbeat.
        /// </summary>
        /// <value>
        /// The list of <see cref="TargetSystem"/>s found during heartbeat.
        /// </value>
        /// <internal/>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public RouteTargetCollection RouteTargetsInternal
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("HeartbeatService");
                }
                if (!IsPlugInReady)
                {
                    throw new PlugInNotReadyException(this);
                }
                // If the target table has not been created yet, callers get a new empty collection
                // instead of null.
                lock (this)
                {
                    if (_routeTargetHeartbeat != null)
                    {
                        return new RouteTargetCollection(_routeTargetHeartbeat.Targets);
                    }
                    else
                    {
                        return new RouteTargetCollection();
                    }
                }
            }
        }

        /// <summary>
        /// Gets the list of <see cref="RouteTarget"/>s found during heartbeat.
        /// </summary>
        /// <value>
        /// The list of <see cref="RouteTarget"/>s found during heartbeat.
        /// </value>
        public ReadOnlyCollection<RouteTarget> RouteTargets
        {
            get
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException("HeartbeatService");
                }
                if (!IsPlugInReady)
                {
                    throw new PlugInNotReadyException(this);
                }
                lock (this)
                {
                    // The nested lock inside RouteTargetsInternal is on the same object and the
                    // same thread, which Monitor allows.
                    return RouteTargetsInternal.AsReadOnly();
                }
            }
        }

        /// <summary>
        /// Returns the actually online <see cref="RouteTarget"/>s 
        /// </summary>
        /// <value>
        /// Returns the actually online <see cref="RouteTarget"/>s 
        /// </value>
        public RouteTargetCollection OnlineTargets
        {
            get
            {
                return new RouteTargetCollection(_routeTargetHeartbeat.ActiveTargets);
            }
        }
        #endregion

        #region Message handling

        /// <summary>
        /// Handles the broadcast event
        /// </summary>
        private void broadcastTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!IsPlugInReady)
            {
                return;
            }

            try
            {
                // A tick does not interrupt a search that is still in progress. Going on would
                // make broadcastSearchRequest stop it through StopSearch.
                if (SystemService.IsOnline() && !IsSearchRunning)
                {
                    if (this.IsShuttingDown)
                    {
                        return;
                    }
                    if (OnlineMode != OnlineModeType.Offline)
                    {
                        broadcastSearchRequest(null);
                    }
                }
            }
            catch (Exception)
            {
                // Errors on the timer thread are dropped. The next tick retries, because the
                // finally block still re-arms the timer.
                return;
            }
            finally
            {
                // The timer is re-armed here whether the tick searched, skipped or failed. With
                // AutomaticBroadcast false it stays off until something enables it again.
                if (IsPlugInReady)
                {
                    _adsBroadcastTimer.Enabled = _automaticBroadcast;
                }
            }
        }

        bool IsSearchRunning
        {
            get
            {
                bool ret = false;
                lock (this)
                {
                    // The static flag also covers searches started by other BroadcastCommand
                    // instances. The instance check covers this service's own command until it
                    // reports completion.
                    ret = BroadcastCommand.IsSearchRequestRunning;
                    if (!ret && _broadcastSearchCommand != null)
                    {
                        lock (_broadcastSearchCommand)
                        {
                            ret = !_broadcastSearchCommand.IsCompleted;
                        }
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Cancels any running broadcast search
        /// </summary>
        private CommandResult CancelAnyRunningSearch()
        {
            // All running broadcast searches are cancelled, not only this service's own. The own
            // command is then disposed, and the field is cleared under the lock so IsSearchRunning
            // and StartSearch never see a disposed command.
            CommandResult cmdRes = BroadcastCommand.CancelAnyRunningSearch();
            lock (this)
            {
                if (_broadcastSearchCommand != null)
                {
                    _broadcastSearchCommand.Dispose();
                    _broadcastSearchCommand = null;
                }
            }
            return cmdRes;
        }

        /// <summary>
        /// Attempts to stop an already running broadcast session
        /// </summary>
        /// <returns>A <see cref="TwinCAT.Core.CommandResult"/></returns>
        private CommandResult StopSearch()
        {
            CommandResult cmdRes = CommandResult.NotProcessed;
            try
            {
                if (IsSearchRunning)
                {
                    // CancelAnyRunningSearch already clears _broadcastSearchCommand, so after a
                    // cancel the block below finds null, and the cancel result is what gets
                    // returned.
                    cmdRes = CancelAnyRunningSearch();
                }

                //By here the command has stopped or never started.
                lock (this)
                {
                    if (_broadcastSearchCommand != null)
                    {
                        // The finish handler is detached before the result is read, so a command
                        // being discarded cannot call back into StopSearch and OnHeartbeat.
                        _broadcastSearchCommand.ProcessingFinishedAsync -= command_ExecuteFinishedAsync;
                        cmdRes = _broadcastSearchCommand.ProcessingResult;
                    }
                }

                if (_broadcastSearchCommand != null)
                {
                    _broadcastSearchCommand.Dispose();
                    _broadcastSearchCommand = null;
                }
            }
            finally
            {
            }

            // This is NotProcessed when there was neither a running search nor a leftover command.
            return cmdRes;
        }

        /// <summary>
        /// Asynchronously searches systems on the network
        /// </summary>
        /// <param name="target">Target to search for, or null to search all systems</param>
        private void broadcastSearchRequest(RouteTarget target)
        {
            // No new search is started while the plug-in framework is shutting down.
            if (this.IsShuttingDown)
            {
                return;
            }

            try
            {
                // if we have a command
                StopSearch();

                // Stopping first keeps at most one command referenced by _broadcastSearchCommand.
                // The old one is disposed before the new one takes its place.
                StartSearch(target);
            }
            catch (Exception)
            {
                // Failures, including SystemOfflineException, are swallowed. Callers cannot tell
                // from here whether a search was started.
                return;
            }
            finally
            {
            }
        }

        private void StartSearch(RouteTarget target)
        {
            // When offline this throws. broadcastSearchRequest swallows it, while the public
            // RefreshRequest overloads check OnlineMode themselves first.
            if (_communicationService.OnlineMode == OnlineModeType.Offline)
            {
                throw new SystemOfflineException();
            }

            try
            {
                lock (this)
                {
                    // create a command for broadcast search
                    if (target == null)
                    {
                        _broadcastSearchCommand = new BroadcastCommand(RouteTarget.Local.NetId, _commandContext);
                        _broadcastSearchCommand.CancelRunningBroadcasts = false;
                        // A full search runs for DiscoveryDuration. This is the same value the
                        // broadcast rate is checked against in setBroadCastTimerInterval.
                        _broadcastSearchCommand.SearchDuration = _communicationService.DiscoveryDuration;
                    }
                    else
                    {
                        _broadcastSearchCommand = new BroadcastCommand(RouteTarget.Local.NetId, target.NetId, _commandContext);
                        _broadcastSearchCommand.CancelRunningBroadcasts = false;
                        // A single target uses SingleDiscoveryDuration instead of the full
                        // discovery duration.
                        _broadcastSearchCommand.SearchDuration = _communicationService.SingleDiscoveryDuration;
                    }
                    // The handler is attached before BeginExecute, so even a very fast completion
                    // reaches command_ExecuteFinishedAsync.
                    _broadcastSearchCommand.ProcessingFinishedAsync += new EventHandler<ProcessingFinishedEventArgs>(command_ExecuteFinishedAsync);

                    // If another search is already in progress, the new command is discarded
                    // instead of being started here.
                    if (!BroadcastCommand.IsSearchRequestRunning)
                    {
                        _broadcastSearchCommand.BeginExecute(null, new NullProgress());
                    }
                    else
                    {
                        _broadcastSearchCommand.ProcessingFinishedAsync -= command_ExecuteFinishedAsync;
                        _broadcastSearchCommand.Dispose();
                        _broadcastSearchCommand = null;
                    }
                }
            }
            finally
            {
            }
        }

        /// <summary>
        /// Receive list of valid routes.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void OnValidRoutesReceived(RouteTargetCollection coll)
        {
            RouteTargetCollection addedRoutes = new RouteTargetCollection();
            ConfiguredRouteCollection activatedTargets = new ConfiguredRouteCollection();
            ConfiguredRouteCollection deactivatedTargets = new ConfiguredRouteCollection();
            RouteTargetCollection changedRoutes = new RouteTargetCollection();

            // Each route is handled under the lock, but all events are raised only after the loop,
            // outside the lock. A null collection makes the foreach throw NullReferenceException,
            // and an empty one raises no events.
            foreach (ConfiguredRoute route in coll)
            {
                lock (this)
                {
                    // Allredy in table?
                    if (!_routeTargetHeartbeat.Contains(route))
                    {
                        // Add route to table and set alive
                        _routeTargetHeartbeat.Add(route, true);
                        addedRoutes.Add(route);
                    }
                    else
                    {
                        // Refresh2 returning true means the stored entry changed, which is
                        // reported as Changed after the living-status notification.
                        if (_routeTargetHeartbeat.Refresh2(route))
                        {
                            changedRoutes.Add(route);
                        }

                        // Transitions to alive are collected into activatedTargets and
                        // deactivatedTargets and reported once for the whole batch.
                        _routeTargetHeartbeat.SetAliveInternal(route, true, activatedTargets, deactivatedTargets);
                    }
                }
            }

            // Notify routes addded of coll parameter
            if (addedRoutes.Count > 0)
            {
                // Newly seen routes were added as alive and are reported as Added. Added is raised
                // first, then living status, then Changed.
                OnTargetSystemsAdded(addedRoutes);
            }

            // Notify Heartbeat of disabled/enabled
            if ((activatedTargets.Count > 0) || (deactivatedTargets.Count > 0))
            {
                _routeTargetHeartbeat.OnLivingStatusChanged(activatedTargets, deactivatedTargets);
            }

            // Notify that one or more routes has been changed, e.g., a name change because the
            // remote site has been offline.
            if (changedRoutes.Count > 0)
            {
                OnRoutesInitialChanged(changedRoutes);
            }
        }

        /// <summary>
        /// Register initial route(s).
        /// </summary>
        private void registerInitialRoutes()
        {
            // Routes are taken from the system service only while that plug-in is not yet marked
            // ready but already reports online. They are registered as not alive until a search or
            // session confirms them.
            if (!this.SystemService.IsPlugInReady && this.SystemService.IsOnline())
            {
                RouteTargetCollection initialRoutes = this.SystemService.ActualRoutesInternal;
                registerRoutes(initialRoutes, false);
            }
        }

        /// <summary>
        /// Register new known routes.
        /// </summary>
        /// <param name="addedRoutes">List of added routes.</param>
        /// <param name="active">Indicated whether the route is active</param>

        private void registerRoutes(RouteTargetCollection addedRoutes, bool active)
        {
            RouteTargetCollection addedTargets = new RouteTargetCollection();

            foreach (ConfiguredRoute route in addedRoutes)
            {
                // Allredy in table?
                if (_routeTargetHeartbeat.Contains(route))
                {
                    // A route already in the table only gets its alive status overwritten and is
                    // not reported again.
                    _routeTargetHeartbeat.SetAlive(route, active);
                }
                else
                {
                    _routeTargetHeartbeat.Add(route, active);
                    addedTargets.Add(route);
                }
            }

            if (addedRoutes.Count > 0)
            {
                // Only routes that were newly added to the table are reported.
                // OnTargetSystemsAdded ignores an empty collection.
                OnTargetSystemsAdded(addedTargets);
            }
        }
        #endregion

        #region Search runtime code
        private void command_ExecuteFinishedAsync(object sender, ProcessingFinishedEventArgs a)
        {
            // lock, otherwise possible race condition with BroadcastLocal01
            lock (this)
            {
                // StopSearch takes the same lock again, which Monitor allows on the same thread.
                // Once the finished command is cleared, the next search is not blocked by
                // IsSearchRunning.
                StopSearch();
            }
            // This is raised outside the lock, so Heartbeat listeners never run while this
            // service's lock is held.
            OnHeartbeat();
        }
        #endregion

        #region TargetSystemsChanged

        /// <summary>
        /// Occurs when the list of configured routes on the local system changes.
        /// </summary>
        /// <value>
        /// Occurs when the list of configured routes on the local system changes.
        /// </value>
        /// <remarks>
        /// For manual system configuration online systems can be refreshed via an exploration search,
        /// but there is no (always running) systems service, so no notification mechanism exists
        /// when the <i>routes.xml</i> file is changed by a different application.
        /// This means that in this case that the <see cref="FoundRoutesChanged"/> event is not
        /// fired if <i>routes.xml</i> a modified by a different application.
        /// </remarks>
        public event EventHandler<RoutesChangedArgs> FoundRoutesChanged;

        /// <summary>
        /// Raises <see cref="FoundRoutesChanged"/> event.
        /// </summary>
        /// <param name="newRoutes">Collection of <see cref="TargetSystem"/>s.</param>
        void OnTargetSystemsAdded(RouteTargetCollection newRoutes)
        {
            // Added and Changed share the one FoundRoutesChanged event. Listeners tell them apart
            // by the reason.
            if (newRoutes != null && newRoutes.Count > 0 && FoundRoutesChanged != null)
            {
                RoutesChangedArgs ev = new RoutesChangedArgs(RouteTargetChangedReason.Added, newRoutes);
                FoundRoutesChanged(this, ev);
            }
        }

        void OnRoutesInitialChanged(RouteTargetCollection changedRoutes)
        {
            if ((null != changedRoutes) && (changedRoutes.Count > 0) && (null != FoundRoutesChanged))
            {
                RoutesChangedArgs ev = new RoutesChangedArgs(RouteTargetChangedReason.Changed, changedRoutes);
                FoundRoutesChanged(this, ev);
            }
        }


        #endregion

        #region LivingStatusChanged      
        /// <summary>
        /// Occurs when the living status of the <see cref="TargetSystem"/>s found during heartbeat changes.
        /// </summary>
        /// <value>
        /// Occurs when the living status of the <see cref="TargetSystem"/>s found during heartbeat changes.
        /// </value>
        public event EventHandler<HeartbeatEventArgs> LivingStatusChanged;

        /// <summary>
        /// Relays the living status change of the heartbeat as <see cref="LivingStatusChanged"/> event.
        /// </summary>
        private void heartbeat_LivingStatusChanged(object sender, HeartbeatEventArgs e)
        {
            // The event is re-raised with this service as sender, not the internal heartbeat
            // object.
            if (LivingStatusChanged != null)
            {
                LivingStatusChanged(this, e);
            }
        }
        #endregion

        #region Heartbeat      

        /// <summary>
        /// After executing each broadcast search it fires the event to all listeners
        /// </summary>
        public event EventHandler<HeartbeatEventArgs> Heartbeat;
        /// <summary>
        /// Raises the <see cref="Heartbeat"/> event after broadcast search completion
        /// </summary>
        void OnHeartbeat()
        {
            if (Heartbeat != null)
            {
                ConfiguredRouteCollection activeTargets = null;
                ConfiguredRouteCollection inactiveTargets = null;
                // A snapshot of active and inactive targets is only built when someone is
                // subscribed.
                _routeTargetHeartbeat.GetTargets(out activeTargets, out inactiveTargets);
                HeartbeatEventArgs ev = new HeartbeatEventArgs(activeTargets, inactiveTargets);
                Heartbeat(this, ev);
            }
        }

        #endregion

        #region Route watchdog

        private void SystemService_ServiceStatusChanged(object sender, ServiceStatusChangedEventArgs e)
        {
            try
            {
                // Any status change first cancels all running searches. Routes are reloaded and a
                // new search started only when the service reaches Running.
                CommandResult res = CancelAnyRunningSearch();
                if (e.NewState == ServiceControllerStatus.Running)
                {
                    registerInitialRoutes();
                    broadcastSearchRequest(null);
                }
            }
            catch (Exception exc)
            {
                // Errors are reported rather than thrown back into the system service's event.
                Report.ReportError(exc);
            }
        }


        void SystemService_RoutesChanged(object sender, RoutesChangedArgs e)
        {
            try
            {
                // Only an Added change registers the targets as alive. Any other reason registers
                // them as not alive, because registerRoutes never removes entries from the table.
                bool isActive = e.Reason == RouteTargetChangedReason.Added;
                registerRoutes(e.ChangedTargets, isActive);

                // The system service's event is forwarded unchanged as RegisteredRoutesChanged
                // after the table has been updated.
                OnRoutesChanged(e);
            }
            catch (Exception exc)
            {
                Report.ReportError(exc);
            }
        }

        /// <summary>
        /// Indicates whether the collection of local <see cref="RegisteredRoute"> definitions in the 
        /// <see cref="SystemServiceClass"> was changed</see></summary>
        public event EventHandler<RoutesChangedArgs> RegisteredRoutesChanged;
        /// <summary>
        /// event formater
        /// </summary>
        /// <param name="args"></param>
        private void OnRoutesChanged(RoutesChangedArgs args)
        {
            if (RegisteredRoutesChanged != null)
            {
                RegisteredRoutesChanged(this, args);
            }
        }

        #endregion

        #region TwinCAT.PlugInFramework.IPlugIn Members
        /// <summary>
        /// Handles the connection of the plug-in.
        /// </summary>
        /// <param name="componentContainer">Service container.</param>
        /// <param name="connectReason">Indicates to the <i>plugin</i> the reason for the connection.</param>
        /// <param name="progress">Provides progress information.</param>
        /// <inheritdoc/>
        public override void OnConnection(IServiceContainer componentContainer, ConnectReason connectReason, IProgressProvider progress)
        {
            base.OnConnection(componentContainer, connectReason, progress);
        }


        /// <summary>
        /// OnStartupCompleted only called when no selfregistering will be used.
        /// Creates needed objects to handle TargetSystems.
        /// </summary>
        /// <param name="progress">Provides progress information.</param>
        public override void OnStartupComplete(IProgressProvider progress)
        {
            try
            {
                _commandContext = new SystemServiceContext(this.SystemService);
                _routeTargetHeartbeat = new RouteTargetHeartbeat();
                _routeTargetHeartbeat.LivingStatusChanged += heartbeat_LivingStatusChanged;
                // The command context and the target table must exist before OnStartupCompleted,
                // which uses both for the first search.
                base.OnStartupComplete(progress);
            }
            finally
            {
            }
        }

        /// <summary>
        /// If the plugIn needs other plugin instances, they are now available in Startup.
        /// </summary>
        /// <param name="progress">Provides progress information.</param>
        public override void OnStartupCompleted(IProgressProvider progress)
        {
            try
            {
                // The base startup reports into a 10 percent sub-range. The finally block below
                // sets 100 even if startup fails.
                base.OnStartupCompleted(progress.GetSubProgress(10.0));

                _communicationService = SingletonPlugIn<CommunicationService>.Instance;
                _communicationService.OnlineModeChanged += _communicationService_OnlineModeChanged;
                if (_communicationService == null)
                {
                    throw new PlugInNotFoundException(CommunicationService.ServiceName, this.GetType().Name);
                }
                if (SystemService == null)
                {
                    throw new PlugInNotFoundException("TwinCAT.SystemService");
                }
                #region Create broadcast search timer
                _adsBroadcastTimer = new System.Timers.Timer();
                // The interval is validated and set before the timer is enabled below. A rate that
                // is too short fails startup through the catch, which wraps it in PlugInException.
                setBroadCastTimerInterval();
                _adsBroadcastTimer.Elapsed += broadcastTimer_Elapsed;
                // The timer fires only once per enable. broadcastTimer_Elapsed re-arms it in its
                // finally block, so each wait starts after the previous tick ends and ticks never
                // overlap.
                _adsBroadcastTimer.AutoReset = false;
                #endregion

                #region Attach events
                // The sessions are kept for the live-session checks in the IsActive overloads.
                _sessions = _communicationService.Sessions;
                _sessions.ConnectionStateChanged += _connections_ConnectionStatusChanged;

                SystemService.ActualRoutesChanged += SystemService_RoutesChanged;
                SystemService.ServiceStatusChanged += SystemService_ServiceStatusChanged;
                #endregion

                // From here a tick can run at the same time as the initial route registration and
                // the first search. IsSearchRunning keeps them from overlapping.
                _adsBroadcastTimer.Enabled = _automaticBroadcast;  //Attention, enabled timer will start immediately !

                // first check for routes
                registerInitialRoutes();

                // issue first broadcast search
                if (OnlineMode != OnlineModeType.Offline)
                {
                    broadcastSearchRequest(null);
                }
            }
            catch (Exception ex)
            {
                Exception exc = new PlugInException(this, ex);
                throw exc;
            }
            finally
            {
                // progress finished
                progress.ProgressPercentage = 100.0;
            }
        }

        void _communicationService_OnlineModeChanged(object sender, OnlineModeChangedEventArgs e)
        {
        }

        void _connections_ConnectionStatusChanged(object sender, ConnectionStateChangedEventArgs e)
        {
        }

        /// <summary>
        /// Handles the disconnection of the plug-in.
        /// </summary>
        /// <param name="progress">Provides progress information.</param>
        public override void OnDisconnection(IProgressProvider progress)
        {
            Dispose();
            base.OnDisconnection(progress);
        }


        /// <summary>
        /// Handles the querying of the shutdown process.
        /// </summary>
        /// <param name="shutdownReason">Indicates the reason for shutdown.</param>
        /// <param name="commandMode">Indicates the command modes supported for shutdown.</param>
        /// <param name="progress">Provides progress information.</param>
        public override bool QueryShutdown(ShutdownReason shutdownReason, ShutDownQueryHint commandMode, IProgressProvider progress)
        {
            return base.QueryShutdown(shutdownReason, commandMode, progress);
        }
        #endregion

        #region IHeartbeatService members
        /// <summary>
        /// Returns the alive status
        /// </summary>
        /// <param name="target"><see cref="RouteTarget"/> to be checked for alive status</param>
        /// <returns>true if the target route is active otherwise false </returns>
        /// <exception cref="TwinCAT.Utilities.PlugInNotReadyException"></br>A plugin on which this service depends is
        /// not ready and the creation of this service has been interrupted.</exception>
        public bool IsActive(IRoute target)
        {
            if (target == null)
            {
                throw new ArgumentNullException();
            }
            if (_disposed)
            {
                throw new ObjectDisposedException("HeartbeatService");
            }
            if (!IsPlugInReady)
            {
                throw new PlugInNotReadyException(this);
            }

            // Check if an active session exists to this targetSystem.
            if (_sessions.IsOnline(target.NetId, AmsPort.SystemService))
            {
                return true;
            }
            else
            {
                return _routeTargetHeartbeat == null ? false : _routeTargetHeartbeat.IsActive(target.NetId);
            }
        }
        /// <summary>
        /// Returns the alive status
        /// </summary>
        /// <param name="netID"><see cref="AmsNetId"/> to be checked for alive status</param>
        /// <returns>true  if the ams net Id is active else false </returns>
        public bool IsActive(AmsNetId netID)
        {
            if (netID == null)
                throw new ArgumentNullException();
            if (_disposed)
                throw new ObjectDisposedException("HeartbeatService");
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);

            // Check if an active session exists to this amsNetID.
            if (_sessions.IsOnline(netID, AmsPort.SystemService))
            {
                return true;
            }
            return _routeTargetHeartbeat == null ? false : _routeTargetHeartbeat.IsActive(netID);
        }


        /// <summary>
        /// Returns the alive status
        /// </summary>
        /// <param name="ip">
        /// <see cref="IPAddress"/> to be checked for alive status
        /// </param>
        /// <returns>
        /// true  if the IP address is active else false 
        /// </returns>
        public bool IsActive(IPAddress ip)
        {
            if (ip == null)
                throw new ArgumentNullException();
            if (_disposed)
                throw new ObjectDisposedException("HeartbeatService");
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);

            // find priority route IP
            foreach (RegisteredRoute rt in this.SystemService.ActualRoutesInternal)
            {
                foreach (NICInfo nic in rt.NetworkInterfaces)
                {
                    // is ip the IP under test and it the route active
                    if (ip.Equals(nic.IP) && this._sessions.IsOnline(rt.NetId, AmsPort.SystemService))
                    {
                        return true;
                    }
                }
            }

            return _routeTargetHeartbeat == null ? false : _routeTargetHeartbeat.IsActive(ip);
        }

        /// <summary>
        /// Returns all active target systems matching the specified <see cref="AmsNetId"/>.
        /// </summary>
        /// <param name="amsNetId">The AmsNetId of the sought target system(s).</param>
        /// <returns>A list of target systems matching the specified AmsNetId.</returns>
        /// <exception cref="TwinCAT.Utilities.PlugInNotReadyException"></br>A plugin on which this service depends is
        /// not ready and the creation of this service has been interrupted.</exception>
        public RouteTargetCollection Lookup(AmsNetId amsNetId)
        {
            if (amsNetId == null)
                throw new ArgumentNullException("amsNetId");
            if (_disposed)
                throw new ObjectDisposedException("HeartbeatService");
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);

            ConfiguredRouteCollection trgColl = null;
            // This never returns null. A missing entry gives a new empty collection.
            if (_routeTargetHeartbeat.TryGetRouteTargets(amsNetId, out trgColl))
            {
                return new RouteTargetCollection(trgColl);
            }
            else
            {
                return new RouteTargetCollection();
            }
        }

        /// <summary>
        /// Returns all active target systems matching the specified name.
        /// </summary>
        /// <param name="routeName"> The name of the sought route.</param>
        /// <param name="onlyFirst"> Indicates whether only the first route with the specified name
        /// shall be returned.</param>
        /// <returns>An empty list if <paramref name="onlyFirst"/> is <c>true</c> and the specified name was not found; 
        /// otherwise a list of target systems matching the specified name.</returns>
        /// <exception cref="TwinCAT.Utilities.PlugInNotReadyException"></br>A plugin on which this service depends is
        /// not ready and the creation of this service has been interrupted.</exception>
        /// <exception cref="System.ArgumentNullException"></br><paramref name="routeName"/> is null.</exception>
        /// <exception cref="System.ArgumentException"></br><paramref name="routeName"/> is an empty string.</exception>
        public RouteTargetCollection LookupName(string routeName, bool onlyFirst)
        {
            if (routeName == null)
                throw new ArgumentNullException("routeName");
            if (routeName == string.Empty)
                throw new ArgumentException();
            if (_disposed)
                throw new ObjectDisposedException("HeartbeatService");
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);

            RouteTargetCollection trgColl = new RouteTargetCollection();
            // With onlyFirst the result holds at most one target. It is empty, not null, when the
            // name is unknown.
            if (onlyFirst)
            {
                ConfiguredRoute firstTrg;
                if (_routeTargetHeartbeat.TryGetFirstRouteTarget(routeName, out firstTrg))
                {
                    trgColl.Add(firstTrg);
                }
            }
            else
            {
                // trgColl stays the empty collection when the name is not found.
                if (_routeTargetHeartbeat.TryGetRouteTargets(routeName, out var names))
                {
                    trgColl = new RouteTargetCollection(names);
                }
            }
            return trgColl;
        }

        /// <summary>
        /// Returns all active target systems matching the specified name.
        /// </summary>
        /// <param name="routeName"> The name of the sought route.</param>
        /// <returns>An empty list if the specified name was not found</returns>
        /// <exception cref="TwinCAT.Utilities.PlugInNotReadyException"></br>A plugin on which this service depends is
        /// not ready and the creation of this service has been interrupted.</exception>
        /// <exception cref="System.ArgumentNullException"></br><paramref name="routeName"/> is null.</exception>
        /// <exception cref="System.ArgumentException"></br><paramref name="routeName"/> is an empty string.</exception>
        public RouteTargetCollection LookupName(string routeName)
        {
            return LookupName(routeName, false);
        }

        /// <summary>
        /// Returns the <see cref="RouteTarget"/> for the specified <see cref="AmsNetId"/> if it is found 
        /// active, otherwise <c>null</c>.
        /// </summary>
        /// <param name="amsNetId">The AmsNetId of the sought target system.</param>
        /// <returns>The <see cref="RouteTarget"/> corresponding to the specified AmsNetId if found active,
        /// otherwise <c>null</c>.</returns>
        /// <exception cref="TwinCAT.Utilities.PlugInNotReadyException"></br>A plugin on which this service depends is
        /// not ready and the creation of this service has been interrupted.</exception>
        /// <exception cref="System.ArgumentNullException"></br><paramref name="amsNetId"/> is null.</exception>
        public RouteTarget LookupFirstRouteTarget(AmsNetId amsNetId)
        {
            if (amsNetId == null)
                throw new ArgumentNullException("amsNetId");
            ConfiguredRoute trg = null;
            if (_disposed)
                throw new ObjectDisposedException("HeartbeatService");
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);

            // Unlike the collection lookups, this returns null when nothing matches.
            if (_routeTargetHeartbeat.TryGetFirstRouteTarget(amsNetId, out trg))
            {
                return trg;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Attempts to match a net id, host name, or ip address to a route target
        /// </summary>
        /// <param name="addressOrName">An AmsNetId, an IP address, a host name, or the empty string to search the local machine.</param>
        /// <param name="matches">RouteTargets for any exact matches</param>
        /// <returns>true if any exact matches are found</returns>
        public bool TryMatch(string addressOrName, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out IEnumerable<RouteTarget>? matches)
        {
            if (_disposed)
                throw new ObjectDisposedException("HeartbeatService");
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);
            bool found = _routeTargetHeartbeat.TryMatch(addressOrName, out var routes);
            matches = routes;
            return found;
        }

        /// <summary>
        /// Returns routes for which the specified <see cref="System.Net.IPAddress"/> is reachable.
        /// </summary>
        /// <param name="ip">The <see cref="System.Net.IPAddress"/> used in order to reach the system.</param>
        /// <returns>RouteTargetCollection.</returns>
        /// <exception cref="TwinCAT.Utilities.PlugInNotReadyException"></br>A plugin on which this service depends is
        /// not ready and the creation of this service has been interrupted.</exception>
        /// <exception cref="System.ArgumentNullException"></br><paramref name="ip"/> is null.</exception>
        public RouteTargetCollection Lookup(System.Net.IPAddress ip)
        {
            ConfiguredRouteCollection trgObjects = null;
            if (ip == null)
                throw new ArgumentNullException("ip");
            if (_disposed)
                throw new ObjectDisposedException("HeartbeatService");
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);

            if (_routeTargetHeartbeat.TryGetRouteTargets(ip, out trgObjects))
            {
                return new RouteTargetCollection(trgObjects);
            }
            else
            {
                return new RouteTargetCollection();
            }
        }

        /// <summary>
        /// Returns the first route found for which the specified <see cref="System.Net.IPAddress"/> 
        /// is reachable.
        /// </summary>
        /// <param name="ip">The <see cref="System.Net.IPAddress"/> used in order to reach the system.</param>
        /// <returns>RouteTarget.</returns>
        /// <exception cref="TwinCAT.Utilities.PlugInNotReadyException"></br>A plugin on which this service depends is
        /// not ready and the creation of this service has been interrupted.</exception>
        /// <exception cref="System.ArgumentNullException"></br><paramref name="ip"/> is null.</exception>
        public RouteTarget LookupFirstRouteTarget(System.Net.IPAddress ip)
        {
            // Lookup performs the argument and state checks. Only the first element of its result
            // is returned, or null when it is empty.
            RouteTargetCollection trgObjects = this.Lookup(ip);
            if (trgObjects.Count > 0)
            {
                return trgObjects[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the <see cref="Services.OnlineModeType"/>.
        /// </summary>
        /// <value>
        /// The <see cref="Services.OnlineModeType"/> <see cref="SingletonPlugIn{CommunicationService}.Instance"/>.
        /// </value>
        public OnlineModeType OnlineMode
        {
            get { return _communicationService.OnlineMode; }
        }

        /// <summary>
        /// Issues a search request which refreshes all routes
        /// </summary>
        public void RefreshRequest()
        {
            if (_disposed)
                throw new ObjectDisposedException("HeartbeatService");
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);
            if (OnlineMode == OnlineModeType.Offline)
            {
                throw new SystemOfflineException();
            }

            // Stopping and restarting resets the countdown, so the next automatic tick comes a
            // full interval after this manual search.
            _adsBroadcastTimer.Stop();
            broadcastSearchRequest(null);
            _adsBroadcastTimer.Start();
        }

        /// <summary>
        /// Issues a search request which refreshes only the specified route.
        /// </summary>
        /// <param name="target"> The route to refresh.</param>
        public void RefreshRequest(RouteTarget target)
        {
            if (_disposed)
                throw new ObjectDisposedException("HeartbeatService");
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);
            if (OnlineMode == OnlineModeType.Offline)
            {
                throw new SystemOfflineException();
            }

            _adsBroadcastTimer.Stop();
            broadcastSearchRequest(target);
            _adsBroadcastTimer.Start();
        }

        /// <summary>
        /// Renews the <see cref="TargetSystem"/> if it is running. If it is not running it is not renewed!
        /// </summary>
        /// <param name="target">The <see cref="TargetSystem"/> to be renewed</param>
        /// <returns>true if the target it renewed, false otherwise.</returns>
        public bool Renew(RouteTarget target)
        {
            // This has no disposed or readiness check, so it relies on the target table already
            // existing.
            return _routeTargetHeartbeat.Refresh2((ConfiguredRoute)target);
        }
        /// <summary>
        /// Just renews the <see cref="TargetSystem"/> within the RouteTargetCollection
        /// to the reference time. If it has not the same name the TargetSystem
        /// will be set as new online system.
        /// </summary>
        /// <param name="target">The <see cref="TargetSystem"/> to be renewed</param>
        /// <returns>true if the target it renewed, false otherwise.</returns>
        public bool Align(RouteTarget target)
        {
            return _routeTargetHeartbeat.Align((ConfiguredRoute)target);
        }
        /// <summary>
        /// Internal method to set the activity / living status for <see cref="TargetSystem"/>s in the collection.
        /// To be used with care, because this can disturb the heartbeat behaviour.
        /// </summary>
        /// <param name="target">Target system</param>
        internal void SetAlive(RouteTarget target, bool alive)
        {
            if (_disposed)
                throw new ObjectDisposedException("HeartbeatService");
            if (!IsPlugInReady)
                throw new PlugInNotReadyException(this);
            // The status is written directly into the table. The next search or session check can
            // overwrite it.
            _routeTargetHeartbeat.SetAlive((ConfiguredRoute)target, alive);
        }
        #endregion
    }
}
