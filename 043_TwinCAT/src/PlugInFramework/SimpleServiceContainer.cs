namespace TwinCAT.PlugInFramework
{
    using System;
    using System.Globalization;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using TwinCAT.Core;
    using TwinCAT.Utilities;

    /// <summary>
    /// The simple service container is meant only to be instantiated by the <see cref="IPlugInContainer" />
    /// </summary>
    public class SimpleServiceContainer : IServiceContainer, IEnumerable<PlugInInfo>, IEnumerable, IGetService
    {

        /// <summary>
        /// Two startup flags are kept apart: _startupCompleted gates late plugIns and shutdown,
        /// while _startupComplete backs IsReady and is set between the two startup passes.
        /// </summary>
        private bool _startupCompleted;
        private bool _startupComplete;
        /// <summary>
        /// While true, plugIns added from inside a startup callback still run the full startup
        /// sequence in Add.
        /// </summary>
        private bool _completing;  // Flag set during StartupComplete
        private bool _shutDown;
        private bool _shuttingDown;
        private PlugInInfoCollection _plugIns = new PlugInInfoCollection();

        /// <summary>
        /// Initializes a new instance of the <see cref="SimpleServiceContainer"/> class.
        /// </summary>
        /// <param name="startupImmediately">if set to <c>true</c> PlugIns are noitified with startup events immediately.</param>
        public SimpleServiceContainer(bool startupImmediately)
        {
            // With startupImmediately every plugIn added later is started inside Add, and
            // OnStartupCompleted will skip its passes.
            _startupCompleted = startupImmediately;
            _startupComplete = startupImmediately;
        }

        /// <summary>
        /// Add the specified plugIn to the service container
        /// </summary>
        /// <remarks>
        /// This method checks for existing registered plugIns with the same name. If a plugIn with
        /// the same name already exists, this method only returns. No kind of inspection for plugIn version is utilized.
        /// It is strictly a name based check against existing registrations.
        /// </remarks>
        /// <param name="service">Service to add</param>
        public void Add(IPlugIn service)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));

            // Adding is refused both during Disconnect and after ShutDown, so no plugIn can join a
            // container that is being torn down.
            if (_shuttingDown || _shutDown)
                throw new ErrorException("SimpleServiceContainer is shutting down!");

            NullProgress progress = new NullProgress();
            bool plugInAdded = false;

            // Registration is by name only; a second plugIn with the same name is dropped without
            // any callback and never marked Registered.
            if (!_plugIns.ContainsService(service.PlugInName))
            {
                _plugIns.Add(PlugInInfo.Create(service));
                service.Registered = true;
                // Progress is split as 33.3 for connection, 33.3 for OnStartupComplete and the
                // rest for OnStartupCompleted.
                service.OnConnection(this, ConnectReason.OnDemand, progress.GetSubProgress(33.3));
                // A plugIn added after startup, or during the startup passes, gets the same calls
                // it would have had at container startup.
                if (this._startupCompleted || _completing)
                {
                    service.BeforeStartupComplete();
                    service.OnStartupComplete(progress.GetSubProgress(33.3));
                    service.OnStartupCompleted(progress.GetAvailableSubProgress());
                    OnStartupCompleted(service);
                }
                plugInAdded = true;
            }
            else
                plugInAdded = false;

            // Self-registering plugIns hit this path whenever they register twice, so only others
            // log a warning for a duplicate.
            if (plugInAdded)
                UtilitiesModule.Trace.TraceVerbose("Service '{0}' added.", service.PlugInName);
            else if (service.IsSelfRegistering == false)
            {
                string text = string.Format(CultureInfo.CurrentCulture, "PlugIn '{0}' is already registered. Ignoring Add!", service.PlugInName);
                UtilitiesModule.Trace.TraceWarning(text);
            }

            progress.ProgressPercentage = 100;
        }

        /// <summary>
        /// Only checks plugIn names
        /// </summary>
        public bool ContainsService(string name)
        {
            if (_shutDown)
                return false;
            lock (this)
            {
                return this._plugIns.ContainsService(name);
            }
        }

        /// <summary>
        /// Only checks plugIn names
        /// </summary>
        public bool ContainsService(IPlugIn plugIn)
        {
            if (_shutDown)
                return false;

            lock (this)
            {
                return this._plugIns.ContainsService(plugIn);
            }
        }

        /// <summary>
        /// Check by type
        /// </summary>
        public bool ContainsService(System.Type serviceType)
        {
            if (_shutDown)
                return false;

            lock (this)
            {
                return this._plugIns.ContainsService(serviceType);
            }
        }

        /// <summary>
        /// Check by guid
        /// </summary>
        public bool ContainsService(Guid guid)
        {
            if (_shutDown)
                return false;

            lock (this)
            {
                return this._plugIns.ContainsService(guid);
            }
        }

        /// <summary>
        /// Only checks plugIn names
        /// </summary>
        public IPlugIn GetService(string serviceName)
        {
            // No shut-down check and no lock here, unlike ContainsService and TryGetService.
            return _plugIns.GetService(serviceName);
        }

        /// <summary>
        /// Only checks plugIn guids
        /// </summary>
        public IPlugIn GetService(Guid guid)
        {
            return _plugIns.GetService(guid);
        }

        /// <summary>
        /// Only checks by type
        /// </summary>
        public IPlugIn GetService(System.Type service)
        {
            return _plugIns.GetService(service);
        }

        /// <summary>
        /// Only checks plugIn names
        /// </summary>
        public IPlugIn LookupService(string name)
        {
            var plugIn = (IPlugIn)null;

            (this as IGetService).TryGetService(name, out plugIn);
            return plugIn;
        }

        /// <summary>
        /// Only checks plugIn guids
        /// </summary>
        public IPlugIn LookupService(Guid guid)
        {
            var plugIn = (IPlugIn)null;

            (this as IGetService).TryGetService(guid, out plugIn);
            return plugIn;
        }

        /// <summary>
        /// Only checks plugIn names
        /// </summary>
        public bool TryGetService(string serviceName, [NotNullWhen(true)]out IPlugIn plugIn)
        {
            plugIn = null;

            lock (this)
            {
                if (_shutDown)
                    return false;
                return _plugIns.TryGetService(serviceName, out plugIn);
            }
        }

        /// <summary>
        /// Only checks by plugIn guids
        /// </summary>
        public bool TryGetService(Guid guid, [NotNullWhen(true)] out IPlugIn plugIn)
        {
            plugIn = null;

            lock (this)
            {
                if (_shutDown)
                    return false;
                return _plugIns.TryGetService(guid, out plugIn);
            }
        }

        /// <summary>
        /// Only checks by plugIn type
        /// </summary>
        public bool TryGetService(Type type, [NotNullWhen(true)] out IPlugIn service)
        {
            // Only the type overload skips the lock.
            service = null;
            if (_shutDown)
                return false;

            return _plugIns.TryGetService(type, out service);
        }

        /// <summary>
        /// Lookup services (by type)
        /// </summary>
        public IList<IPlugIn> LookupServices(Type type)
        {
            // Returns null, not an empty list, once the container is shut down.
            if (_shutDown)
                return null;
            return this._plugIns.LookupServices(type);
        }

        /// <summary>
        /// Lookup for supporting service (by type)
        /// </summary>
        /// <param name="type">Service <see cref="Type" />.</param>
        public object LookupSupportingService(Type type)
        {
            if (_shutDown)
                return null;
            return this._plugIns.LookupSupportingService(type);
        }


        /// <summary>
        /// Returns the number of managed services
        /// </summary>
        public int Count
        {
            get { return this._plugIns.Count; }
        }

        /// <summary>
        /// Calls the <see cref="IPlugIn.OnStartupCompleted" /> method for all known plugIns.
        /// </summary>
        /// <param name="progress">Progress</param>
        public void OnStartupCompleted(IProgressProvider progress)
        {
            try
            {
                // Set before the passes so that Add, called from a plugIn callback, also starts
                // the new plugIn.
                _completing = true;

                // Runs at most once; after the finally block all later calls do nothing.
                if (_startupCompleted == false)
                {
                    // The list is read once, so plugIns added during the passes are not called
                    // here again; Add starts them itself.
                    IList<IPlugIn> plugInsLoaded = _plugIns.PlugInsLoaded;
                    IProgressProvider progressMain = progress.GetSubProgress(100 / 2);
                    foreach (IPlugIn plugIn in plugInsLoaded)
                    {
                        try
                        {
                            plugIn.BeforeStartupComplete();
                            // Each plugIn gets an equal share of the first half; with 4 plugIns
                            // that is 25 percent of that half each.
                            plugIn.OnStartupComplete(progressMain.GetSubProgress(100.0 / plugInsLoaded.Count));
                        }
                        catch (Exception ex)
                        {
                            // One failing plugIn is logged and does not stop the others from
                            // starting.
                            UtilitiesModule.Trace.TraceError(ex);
                        }
                    }

                    // IsReady becomes true only after every plugIn has finished OnStartupComplete
                    // and before any OnStartupCompleted runs.
                    _startupComplete = true;
                    IProgressProvider progressSub = progress.GetAvailableSubProgress();

                    foreach (IPlugIn plugIn in plugInsLoaded)
                    {
                        try
                        {
                            plugIn.OnStartupCompleted(progressMain.GetSubProgress(100.0 / plugInsLoaded.Count));
                            OnStartupCompleted(plugIn);
                        }
                        catch (Exception ex)
                        {
                            UtilitiesModule.Trace.TraceError(ex);
                        }
                    }
                }
            }
            finally
            {
                // Flags are set even on an exception, so the container always counts as started
                // after this call.
                _startupComplete = true;
                _startupCompleted = true;
                _completing = false;
            }
        }
        
        /// <summary>
        /// Performs a service container shutdown.
        /// </summary>
        /// <param name="progress">Progress object or <c>null</c></param>
        /// <returns>true if shutdown was successful</returns>
        public bool ShutDown(IProgressProvider? progress)
        {
            // only shutdown when there was a full PlugInStartup
            if (_startupCompleted)
            {
                if (progress is null)
                    progress = new NullProgress();

                // Half the progress goes to the query and the rest to disconnecting; any plugIn
                // refusing leaves everything connected and returns false.
                if (QueryShutdown(ShutdownReason.AppShutdown, ShutDownQueryHint.AskUser, progress.GetSubProgress(100 / 2)))
                {
                    Disconnect(progress.GetAvailableSubProgress());
                    Clear();
                    _shutDown = true;
                    return true;
                }

                return false;
            }
            return true;
        }

        void Clear()
        {
            lock (this)
            {
                this._plugIns.Clear();
            }
        }

        /// <summary>
        /// Inquires shutdown
        /// </summary>
        /// <param name="reason">A <see cref="ShutdownReason"/></param>
        /// <param name="mode">Hint</param>
        /// <param name="progress">Progress</param>
        /// <returns>true if shutdown query succeeded</returns>
        public bool QueryShutdown(ShutdownReason reason, ShutDownQueryHint mode, IProgressProvider progress)
        {
            var plugInsLoaded = this._plugIns.PlugInsLoaded;

            // Walks plugIns in reverse load order and stops at the first refusal, so later plugIns
            // are not asked.
            for (int i = plugInsLoaded.Count - 1; i >= 0; i--)
            {
                if (plugInsLoaded[i].QueryShutdown(reason, mode, progress.GetSubProgress(100.0 / (plugInsLoaded.Count))) == false)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Disconnects the service container
        /// </summary>
        /// <param name="progress">Progress</param>
        public void Disconnect(IProgressProvider progress)
        {
            // Add throws while this is set; it is cleared in finally so only ShutDown makes the
            // block lasting.
            _shuttingDown = true;
            try
            {
                // Cleared first so plugIns added during disconnection are not started.
                this._startupCompleted = false;

                var plugInsLoaded = _plugIns.PlugInsLoaded;
                var progressMain = progress.GetSubProgress(100 / 2);

                // Both passes go in reverse load order, so plugIns that depend on earlier ones are
                // torn down before them.
                for (int i = plugInsLoaded.Count - 1; i >= 0; i--)
                {
                    var plugIn = plugInsLoaded[i];
                    try
                    {
                        this.OnDisconnecting(plugIn);
                        plugIn.BeforeDisconnect();
                    }
                    catch (Exception ex)
                    {
                        string errorText = "OnDisconnecting " + plugIn.PlugInName + ": " + ex.Message;
                        UtilitiesModule.Trace.TraceError(errorText);
                    }
                }
                progressMain.ProgressPercentage = 100;
                var progressSub = progress.GetAvailableSubProgress();

                // IsReady turns false only after every plugIn has had BeforeDisconnect.
                this._startupComplete = false;

                for (int i = plugInsLoaded.Count - 1; i >= 0; i--)
                {
                    var plugIn = plugInsLoaded[i];
                    try
                    {
                        // The second-pass shares are taken from the whole progress, not from
                        // progressSub.
                        plugIn.OnDisconnection(progress.GetSubProgress(100.0 / plugInsLoaded.Count));
                    }
                    catch (Exception ex)
                    {
                        string errorText = "OnDisconnection " + plugIn.PlugInName + ": " + ex.Message;
                        UtilitiesModule.Trace.TraceError(errorText);
                    }
                }
            }
            finally
            {
                _shuttingDown = false;
                progress.ProgressPercentage = 100;
            }
        }


        /// <summary>
        /// Event is fired when a plugIn has completed its startup
        /// </summary>
        public event EventHandler<PlugInEventArgs>? StartupCompleted;

        /// <summary>
        /// Fires the <c>StartupCompleted</c> event.
        /// </summary>
        /// <param name="plugIn">Sender</param>
        private void OnStartupCompleted(IPlugIn plugIn)
        {
            if (StartupCompleted != null)
            {
                StartupCompleted(this, new PlugInEventArgs(plugIn));
            }
        }

        /// <summary>
        /// Event is fired when the service container is about t be shut down
        /// </summary>
        public event EventHandler<PlugInEventArgs>? Disconnecting;

        /// <summary>
        /// Fires the <c>Disconnecting</c> event.
        /// </summary>
        /// <param name="plugIn">Sender</param>
        private void OnDisconnecting(IPlugIn plugIn)
        {
            if (Disconnecting != null)
            {
                Disconnecting(this, new PlugInEventArgs(plugIn));
            }
        }

        /// <summary>
        /// Returns <c>true</c> if the service container is currently shutting down.
        /// </summary>
        public bool IsShuttingDown
        {
            get { return _shuttingDown; }
        }

        /// <summary>
        /// Returns true if all plugIns are ready. 
        /// </summary>
        public bool IsReady
        {
            get { return this._startupComplete; }
        }

        /// <summary>
        /// Returns true if the service container was shut down.
        /// </summary>
        public bool IsShutDown
        {
            get { return _shutDown; }
        }

        public IEnumerator<PlugInInfo> GetEnumerator()
        {
            return this._plugIns.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this._plugIns.GetEnumerator();
        }
    }
}
