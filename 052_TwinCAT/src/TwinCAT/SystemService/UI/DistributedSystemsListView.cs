/*
 * Shows the route targets found around a context system, fed either by a heartbeat service or by a
 * broadcast command. The constructor sets the context to the local system and caches that
 * context's actual routes. Creating the window handle calls Start, which seeds the list with the
 * local system and the actual routes as the options allow, picks the update mode and subscribes to
 * events. Destroying the handle calls Stop. Event handlers check InvokeRequired and use
 * BeginInvoke to move their work onto the UI thread. Targets handed to OnAddTarget are dropped if
 * they are duplicates, fail the subnet test, are hidden actual routes, or are in the negative
 * filter.
 */
using TwinCAT.SystemService.Services;
using TwinCAT.SystemService.Commands;
using TwinCAT.Network;
using TwinCAT.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using TwinCAT.Utilities;
using TwinCAT.PlugInFramework;
using TwinCAT.SystemService.Properties;
using TwinCAT.Management;
using TwinCAT.Utilities.UI;
using TwinCAT.Ads;

namespace TwinCAT.SystemService.UI
{
    public class DistributedSystemsListView : LocalRouteTargetsListView
    {
        /// <summary>
        /// Mode used for updating the list
        /// </summary>
        public enum UpdateMode
        {
            /// <summary>
            /// Broadcast mode runs a BroadcastCommand from the context NetId and takes its results
            /// through TargetSystemsChanged and ProcessingFinished.
            /// </summary>
            BroadcastRequest,
            /// <summary>
            /// Heartbeat mode subscribes to the heartbeat service. Start chooses it only for a
            /// local context when the service lookup returned an instance.
            /// </summary>
            HeartbeatService
        }
        /// <summary>
        /// Backs ShowLocalSystem and is false by default, so the local system is added only after
        /// the property is set to true.
        /// </summary>
        private bool addLocalSystem;
        /// <summary>
        /// NetIds that are never displayed. The field stays null until SetTargets copies a list
        /// into it, and IsListFiltered treats null or empty as no filtering.
        /// </summary>
        private List<AmsNetId> _filterNegative;
        /// <summary>
        /// Default constructor
        /// </summary>
        public DistributedSystemsListView()
        {
            try
            {
                this._filterNegative = null;

                //Set the defaults
                this.AllowPing = true;
                this.AllowPlcBrowsing = false;
                this.AllowRemoteCommands = true;
                this.AllowRemoteCommandsEdit = true;
                this.AllowRemoteDesktop = true;
                this.AllowRemoteShutdown = true;
                this.AllowRouteAssignment = true;
                this.AllowWebConfig = true;

                // In the designer no services are touched, so the context and command context stay
                // unset. Start and Register also return early in design mode.
                if (!DesignModeEvaluator.DesignMode)
                {
                    // The context must be set before Start runs, because Start reads targetContext
                    // and _contextActualRoutes.
                    setContext(RouteTarget.Local);
                    commandContext = new SystemServiceContext(this.systemService);
                }
            }
            finally
            {
            }
        }
        /// <summary>
        /// On handle created
        /// </summary>
        /// <param name="e"></param>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!DesignModeEvaluator.DesignMode)
            {
                // Start waits for a window handle because the event handlers need one to
                // BeginInvoke onto. The _started flag makes a second call do nothing.
                Start();
            }
        }

        /// <summary>
        /// On handle destroyed
        /// </summary>
        /// <param name="e"></param>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            base.OnHandleDestroyed(e);
            if (!DesignModeEvaluator.DesignMode)
            {
                // Stop clears the list and unsubscribes, so a recreated handle starts again from
                // an empty list with a freshly chosen update mode.
                Stop();
            }
        }

        /// <summary>
        /// Gets the default flags
        /// </summary>
        /// <returns></returns>
        protected override RouteTargetColumnFlags OnGetDefaultColumnMask()
        {
            return DistributedSystemsListView.columnFlagsDefault;
        }

        /// <summary>
        /// Default column mask
        /// </summary>
        static RouteTargetColumnFlags columnFlagsDefault = RouteTargetColumnFlags.MaskDistributedSystems;


        /// <summary>
        /// Disposes the object
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing removes the references that the command or the heartbeat service
                // hold to this control. Register(false) returns at once when nothing is
                // registered.
                this.Register(false);
            }
            base.Dispose(disposing);
        }

       

        /// <summary>
        /// Gets/sets the route object
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public override RouteTargetCollection Routes
        {
            get
            {
                return base.Routes;
            }
            set
            {
                // Assignment is refused; the list is filled only from the context's actual routes
                // and discovery events. The attribute keeps the designer from serializing the
                // collection.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gets/sets the option to show the system itself
        /// </summary>
        public bool ShowLocalSystem
        {
            get
            {
                return this.addLocalSystem;
            }
            set
            {
                // The list changes only when the value really changes, so setting the same value
                // twice neither adds nor removes the local entry twice.
                if (value != this.addLocalSystem)
                {
                    if (value == false)
                    {
                        if (this.Contains(RegisteredRoute.Local))
                            this.Remove(RegisteredRoute.Local);
                    }
                    else
                    {
                        // add the local host if not already there
                        if (!this.Contains(RegisteredRoute.Local))
                            this.Add(RegisteredRoute.Local);
                    }

                    this.addLocalSystem = value;
                }
            }
        }

        /// <summary>
        /// Defaults to true, so the context's actual routes are shown unless the property is
        /// switched off.
        /// </summary>
        private bool _showActualRoutes = true;
        /// <summary>
        /// Gets/sets the option to show all routes in the LAN
        /// </summary>
        public bool ShowActualRoutes
        {
            get { return this._showActualRoutes; }
            set
            {
                if (value != this._showActualRoutes)
                {
                    this._showActualRoutes = value;
                    // A change restarts discovery: Stop clears the list and Start reseeds it with
                    // or without actual routes. IsContextActualRoute reads the same flag, so
                    // actual routes reported later are hidden as well.
                    if (_registered)
                        this.Stop();
                    this.Start();
                }
            }
        }

        /// <summary>
        /// Gets the filtered targets using a negative condition: a target is NOT displayed
        /// when appearing in the list
        /// </summary>
        public IList<AmsNetId> FilteredTargets
        {
            get
            {
                return this._filterNegative;
            }
        }

        bool _started = false;
        private void Start()
        {
            try
            {
                // Guards against a second Start adding the seed entries again and subscribing
                // twice.
                if (this._started)
                    return;
                if (!DesignModeEvaluator.DesignMode)
                {
                    // The lookup can yield null when no heartbeat service is registered, and that
                    // case falls through to broadcast mode below.
                    HeartbeatService heartbeat = (HeartbeatService)ServiceContainer.LookupService("TwinCAT.SystemService.HeartbeatService");

                    //add local -> overwritten by heartbeat in case of running
                    if (this.ShowLocalSystem)
                        this.Add(this.targetContext);
                    // The context's actual routes are seeded before discovery begins, and
                    // SorterReachable orders the list by reachability.
                    if (this.ShowActualRoutes)
                    {
                        if (targetContext.IsLocal)
                            this.AddRange(this._contextActualRoutes);
                        else
                            this.AddRange(_contextActualRoutes);
                        this.Sorter = new SorterReachable();
                    }
                    // Heartbeat mode requires both the service and a local context. For a remote
                    // context a broadcast is run from the context NetId instead.
                    if (heartbeat != null && this.targetContext.IsLocal)
                    {
                        // The mode must be set before Register, because Register chooses which
                        // events to subscribe by reading _updateMode.
                        this._updateMode = UpdateMode.HeartbeatService;
                        this._heartbeat = heartbeat;

                        this.Register(true);
                        // Targets the heartbeat service already knows are added at once. Later
                        // changes arrive through FoundRoutesChanged.
                        this.AddRange(this._heartbeat.RouteTargets);
                    }
                    else
                    {
                        this._updateMode = UpdateMode.BroadcastRequest;

                        // Register creates _command, and ExecuteBroadcastAsync returns without
                        // broadcasting while _command is null, so this order is required.
                        this.Register(true);
                        ExecuteBroadcastAsync();
                    }
                    // _started is set only after every step has run, so an exception leaves it
                    // false and a later Start tries again.
                    this._started = true;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
            }
        }
        private void Stop()
        {
            try
            {
                if (!this._started)
                    return;
                // The displayed items are cleared first. Register(false) then disposes the command
                // or drops the heartbeat reference, so the next Start picks the mode afresh.
                this.Clear();
                this.Register(false);
                this._started = false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
            }
        }
        /// <summary>
        /// Changes the context of searching routes and the local filtering of targets
        /// </summary>
        /// <param name="context"></param>
        /// <param name="negativeFilter"></param>
        public void SetTargets(RouteTarget context, IList<AmsNetId> negativeFilter)
        {
            // setContext runs first, so _contextActualRoutes always belongs to the new context.
            // The filter is copied, so later edits to the caller's list do not change filtering. A
            // null negativeFilter makes the List constructor throw after the context has already
            // changed.
            this.setContext(context);
            this._filterNegative = new List<AmsNetId>(negativeFilter);
        }

        private void setContext(RouteTarget context)
        {
            try
            {
                this.targetContext = context;
                // The empty collection is the fallback: if reading the routes throws, the context
                // simply has no actual routes instead of failing.
                RouteTargetCollection routes = new RouteTargetCollection();
                try
                {
                    // A local context reads the system service's own actual routes. A remote
                    // context asks the system service for the actual routes of that NetId.
                    if (context.IsLocal)
                        routes = this.systemService.ActualRoutes;
                    else
                        routes =
                            this.systemService.GetRemoteRoutes(context.NetId, RouteType.Actual, null);
                }
                catch (Exception) { }
                this._contextActualRoutes = routes;
            }
            finally
            {
            }
        }

        /// <summary>
        /// Checks the targets when displaying them
        /// </summary>
        /// <param name="target"></param>
        protected override void OnAddTarget(RouteTarget target)
        {
            // The Contains check keeps each target once, because the seed routes, the heartbeat
            // and broadcast replies can all report the same system.
            if (!this.Contains(target) && !IsFiltered(target))
            {
                base.OnAddTarget(target);
            }
        }

 

        /// <summary>
        /// Removes the target from the list
        /// </summary>
        /// <param name="target"></param>
        /// <returns></returns>
        protected override bool OnRemoveTarget(RouteTarget target)
        {
            return base.OnRemoveTarget(target);
        }

        private bool IsFiltered(RouteTarget target)
        {
            // One true check is enough to hide a target. For example, a target in the context's
            // subnet whose NetId is in the negative filter is still hidden.
            return this.IsMaskFiltered(target) || this.IsContextActualRoute(target) || this.IsListFiltered(target);
        }

        private bool IsContextActualRoute(RouteTarget target)
        {
            // A target is hidden here only while actual routes are switched off and its NetId is
            // among the context's actual routes. For example, with ShowActualRoutes false and the
            // context routing to NetId X, a discovery reply from X is dropped. A null route cache
            // hides nothing.
            if (!_showActualRoutes && this._contextActualRoutes != null &&
                this._contextActualRoutes.Contains(target.NetId))
                return true;
            return false;
        }

        private bool IsListFiltered(RouteTarget target)
        {
            // Null and empty are both treated as having no negative filter.
            if (this._filterNegative == null || this._filterNegative.Count == 0)
                return false;
            else
                return this._filterNegative.Contains(target.NetId);
        }

        private bool IsMaskFiltered(RouteTarget target)
        {
            // Every target passes for a local context. For a remote context only targets in the
            // same subnet as the context system are kept.
            if (this.targetContext.IsLocal)
            {
                return false;
            }
            else
            {
                return !target.IsInSameSubnet(targetContext);
            }
        }

        protected override void OnActualRoutesChanged(RoutesChangedArgs e)
        {
            // For a local context the cached actual routes follow each change. The visible list
            // follows only while actual routes are shown.
            if (targetContext.IsLocal)
            {
                if (e.Reason == RouteTargetChangedReason.Added)
                {
                    _contextActualRoutes.AddRange(e.ChangedTargets);
                    if (_showActualRoutes)
                        AddRange(e.ChangedTargets);
                }
                else if (e.Reason == RouteTargetChangedReason.Removed)
                {
                    _contextActualRoutes.RemoveRange(e.ChangedTargets);
                    if (_showActualRoutes)
                        RemoveRange(e.ChangedTargets);
                }
            }
            else
            {
                // For a remote context only changes to the route to the context system matter:
                // adding it starts discovery, and removing it stops discovery and empties the
                // list.
                if (e.ChangedTargets.Contains(targetContext))
                {
                    if (e.Reason == RouteTargetChangedReason.Added)
                    {
                        Start();
                    }
                    else if (e.Reason == RouteTargetChangedReason.Removed)
                    {
                        Stop();
                        Clear();
                    }
                }
            }
            base.OnActualRoutesChanged(e);
        }

        #region Context
        /// <summary>
        /// Actual routes of the context system, assigned by setContext and, for a local context,
        /// kept in step by OnActualRoutesChanged.
        /// </summary>
        RouteTargetCollection _contextActualRoutes;
        #endregion

        #region Commands / Heartbeat

        /// <summary>
        /// Read by Register, ExecuteBroadcastAsync and RefreshRouteTargets to decide which source
        /// drives the list.
        /// </summary>
        UpdateMode _updateMode = UpdateMode.BroadcastRequest;
        BroadcastCommand _command;
        HeartbeatService _heartbeat;
        bool _registered = false;
        /// <summary>
        /// True from BeginExecute until ProcessingFinished, StopCommand or Register(false). While
        /// it is true, RefreshRouteTargets throws a warning and status changes do not refresh.
        /// </summary>
        bool _commandRunning = false;
        IAsyncResult _commandAsyncResult = null;
        

        void ExecuteBroadcastAsync()
        {
            // Broadcasts are allowed only in broadcast mode; the ErrorException stops a broadcast
            // from being started while heartbeat events drive the list.
            if (_updateMode != UpdateMode.BroadcastRequest)
                throw new ErrorException("Wrong mode");
            if (this._command == null)
                return;

            // The flag is set before BeginExecute. If ProcessingFinished fired before BeginExecute
            // returned, setting it afterwards would leave it stuck at true.
            this._commandRunning = true;
            // A NullProgress is passed, so no progress is shown. Found targets arrive through the
            // TargetSystemsChanged handler.
            _commandAsyncResult = this._command.BeginExecute(null, new NullProgress());
        }

        /// <summary>
        /// Current Update mode
        /// </summary>
        public UpdateMode Mode
        {
            get { return _updateMode; }
        }

        private void Register(bool register)
        {
            try
            {
                if (DesignModeEvaluator.DesignMode)
                {
                    return;
                }

                // Asking for the state already in effect does nothing, which keeps each
                // subscription single.
                if (register == _registered)
                    return;
                
                if (_updateMode == UpdateMode.BroadcastRequest)
                {
                    if (register == true)
                    {
                        // A new command is built at each registration and bound to the current
                        // context NetId, so a changed context takes effect after Stop and Start.
                        this._command = new BroadcastCommand(this.targetContext.NetId, this.commandContext);
                        this._command.TargetSystemsChanged += new EventHandler<RoutesChangedArgs>(command_RouteTargetFound);
                        this._command.ProcessingFinished += new EventHandler<ProcessingFinishedEventArgs>(command_ExecuteFinished);
                        this._registered = true;
                    }
                    else
                    {
                        // Unsubscribing and disposing are skipped for a disposed or missing
                        // command, but the fields are reset in every case.
                        if (this._command != null && !this._command.Disposed)
                        {
                            this._command.TargetSystemsChanged -= new EventHandler<RoutesChangedArgs>(command_RouteTargetFound);
                            this._command.ProcessingFinished -= new EventHandler<ProcessingFinishedEventArgs>(command_ExecuteFinished);
                            this._command.Dispose();
                        }
                        this._command = null;
                        this._commandRunning = false;
                        this._commandAsyncResult = null;
                        this._registered = false;
                    }
                }
                else if (_updateMode == UpdateMode.HeartbeatService)
                {
                    // No command runs in heartbeat mode, so the running flag is cleared and never
                    // blocks refreshes there.
                    this._commandRunning = false;
                    if (register == true)
                    {
                        this._heartbeat.FoundRoutesChanged += new EventHandler<RoutesChangedArgs>(command_RouteTargetFound);
                        this._heartbeat.Heartbeat += new EventHandler<HeartbeatEventArgs>(heartbeat_Heartbeat);
                        this._heartbeat.LivingStatusChanged += new EventHandler<HeartbeatEventArgs>(heartbeat_LivingStatusChanged);
                        this._registered = true;
                    }
                    else
                    {
                        // The heartbeat reference is cleared, so the next Start looks the service
                        // up again. _registered is reset even when the service was already
                        // disposed.
                        if (this._heartbeat != null && !this._heartbeat.IsDisposed)
                        {
                            this._heartbeat.Heartbeat -= new EventHandler<HeartbeatEventArgs>(heartbeat_Heartbeat);
                            this._heartbeat.LivingStatusChanged -= new EventHandler<HeartbeatEventArgs>(heartbeat_LivingStatusChanged);
                            this._heartbeat.FoundRoutesChanged -= new EventHandler<RoutesChangedArgs>(command_RouteTargetFound);
                            this._heartbeat = null;
                        }
                        this._registered = false;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
            }
        }

        #region Update Events

        protected override void OnServiceStatusChanged(ServiceStatusChangedEventArgs args)
        {
            base.OnServiceStatusChanged(args);
            // A refresh runs only when no broadcast is in progress, because RefreshRouteTargets
            // throws a warning while one runs.
            if (!this._commandRunning)
                this.RefreshRouteTargets();

        }

        protected override void OnLocalSystemStateChanged()
        {
            if (!this._commandRunning)
                this.RefreshRouteTargets();
        }


        private void heartbeat_Heartbeat(object sender, HeartbeatEventArgs e)
        {
            // Events can arrive after disposal or before a handle exists, when BeginInvoke cannot
            // be used, so such events are dropped.
            if (this.IsDisposed)
                return;
            if (!this.IsHandleCreated)
                return;

            if (this.InvokeRequired)
            {
                Action<HeartbeatEventArgs> del =
                    delegate(HeartbeatEventArgs args)
                    {
                        this.OnHeartbeat(args);
                    };
                // BeginInvoke queues the update on the UI thread without blocking the thread that
                // raised the event.
                this.BeginInvoke(del, new object[] { e });
            }
            else
            {
                this.OnHeartbeat(e);
            }
        }

        /// <summary>
        /// Is raised when the heartbeat service has encountered a renewal of the database
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnHeartbeat(HeartbeatEventArgs e)
        {
            // On each heartbeat only the lost targets are redrawn, passed to RefreshItems as a new
            // collection built from LostTargets.
            RefreshItems(new RouteTargetCollection(e.LostTargets));
        }

        private void heartbeat_LivingStatusChanged(object sender, HeartbeatEventArgs e)
        {
            if (this.IsDisposed)
                return;
            if (!this.IsHandleCreated)
                return;

            if (this.InvokeRequired)
            {
                Action<HeartbeatEventArgs> del =
                    delegate(HeartbeatEventArgs args)
                    {
                        this.OnLivingStatusChanged(args);
                    };
                this.BeginInvoke(del, new object[] { e });
            }
            else
            {
                this.OnLivingStatusChanged(e);
            }

        }

        /// <summary>
        /// Is raised when the heartbeat service has renewed its status
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnLivingStatusChanged(HeartbeatEventArgs e)
        {
            // Layout is suspended so that redrawing the lost and the resurrected targets happens
            // in one layout pass.
            this.SuspendLayout();
            RefreshItems(new RouteTargetCollection(e.LostTargets));
            RefreshItems(new RouteTargetCollection(e.ResurrectedTargets));
            this.ResumeLayout();
        }

        
        #endregion
        #region Events

        private void StopCommand()
        {
            // The lock on the control keeps this from interleaving with command_ExecuteFinished,
            // which clears the same fields. The command is disposed only while it is marked
            // running.
            lock (this)
            {
                if (this._commandRunning)
                {
                    this._command.Dispose();
                    this._command = null;
                    this._commandRunning = false;
                    this._commandAsyncResult = null;
                }
            }
        }

        void command_ExecuteFinished(object sender, ProcessingFinishedEventArgs args)
        {
            lock (this)
            {
                // Takes the same lock as StopCommand. Once the broadcast has finished, refresh
                // requests are accepted again.
                this._commandRunning = false;
                this._commandAsyncResult = null;
            }
        }

        void command_RouteTargetFound(object sender, RoutesChangedArgs e)
        {
            if (this.IsDisposed)
                return;
            if (!this.IsHandleCreated)
                return;

            // Same rule as the heartbeat handlers: updates are marshalled to the UI thread because
            // the command and the service can raise events off it.
            if (this.InvokeRequired)
            {
                Action<RoutesChangedArgs> del =
                    delegate(RoutesChangedArgs arg)
                    {
                        this.OnRouteTargetFound(arg);
                    };
                this.BeginInvoke(del, new object[] { e });
            }
            else
            {
                this.OnRouteTargetFound(e);
            }
        }

        protected virtual void OnRouteTargetFound(RoutesChangedArgs e)
        {
            // Added targets are appended and Changed targets are redrawn. Other reasons, such as
            // Removed, are ignored here, so these events never take targets out of the list.
            if (e.Reason == RouteTargetChangedReason.Added)
            {
                this.AddRange(e.ChangedTargets);
            }
            else if (e.Reason == RouteTargetChangedReason.Changed)
            {
                this.RefreshItems(e.ChangedTargets);
            }
        }
        #endregion

        /// <summary>
        /// Refreshes the list of route targets
        /// </summary>
        public void RefreshRouteTargets()
        {
            try
            {

                if (this._commandRunning)
                {
                    // Refreshing while a broadcast runs raises a WarningException; refresh_Click
                    // passes it to Report.ReportError.
                    throw new TwinCAT.Core.WarningException(Resources.RouteTargetsListView_Refresh_Warning);
                }
                else
                {
                    if (this.Mode == UpdateMode.BroadcastRequest)
                    {
                        this.ExecuteBroadcastAsync();
                    }
                    else if (this.Mode == UpdateMode.HeartbeatService)
                    {
                        // In heartbeat mode this only sends a request, and only when the service
                        // exists and is ready. Results come back later through the subscribed
                        // events.
                        if (this._heartbeat != null && this._heartbeat.IsPlugInReady)
                            this._heartbeat.RefreshRequest();
                    }
                }
            }
            finally
            {
            }
        }
        #endregion

        #region ContextMenu
        /// <summary>
        /// Adds context menu items
        /// </summary>
        /// <param name="selected"></param>
        /// <param name="strip"></param>
        protected override void OnAddContextMenu(RouteTargetCollection selected, ContextMenuStrip strip)
        {
            ToolStripMenuItem refreshMenuItem =
                new ToolStripMenuItem(Resources.RouteTargetsListView_Refresh_ContextMenu);
            refreshMenuItem.ImageIndex =
                SingletonPlugIn<SystemServiceIconManager>.Instance.GetContextImageIndex(
                    "RouteTargetsListView.Refresh.ContextMenu");
            refreshMenuItem.Click += new EventHandler(refresh_Click);

            ToolStripSeparator refreshSeparator = new ToolStripSeparator();


            // The Refresh item is added before the base call, so it comes ahead of anything the
            // base adds to the strip.
            strip.Items.Add(refreshMenuItem);

            base.OnAddContextMenu(selected, strip);
        }

        /// <summary>
        /// Shows the find dialog for the current context and the selected routes
        /// </summary>
        /// <returns></returns>
        public DialogResult OnShowFindDialog()
        {
            // Passes the current context and the selected routes to the context menu handler and
            // returns the dialog result.
            return contextMenuHandler.OnShowFindDialog(targetContext, SelectedRoutes);
        }

        private void refresh_Click(object sender, EventArgs e)
        {
            try
            {
                // HourGlass shows a wait cursor while the refresh starts, and the using block ends
                // it even when an exception is thrown. The exception is then reported rather than
                // passed on to the menu.
                using (new HourGlass())
                {
                    RefreshRouteTargets();
                }
            }

            catch (Exception ex)
            {
                Report.ReportError(ex);
            }
            finally
            {
            }
        }
        #endregion
        protected override RouteTargetItem OnCreateListItem(RouteTarget target)
        {
            // Each row is a RemoteRouteItem bound to this view; the item reads column flags and
            // reachability from the view.
            RemoteRouteItem item = new RemoteRouteItem(target,this);
            return item;
        }


    }

}
