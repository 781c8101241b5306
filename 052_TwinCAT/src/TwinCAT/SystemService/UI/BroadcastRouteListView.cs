/*
 * Shows the route targets of the local context in a list and keeps each item's reachable and
 * connected flags current. Route-change and device-state events from the system service can arrive
 * on other threads. They are marshalled to the UI thread and passed to Update with the affected
 * targets. Each list entry is a BroadcastRouteItem that computes its own flags on Refresh.
 * Subscriptions are made when the window handle is created and removed when it is destroyed. A
 * batch of ADS ping commands, held in one field, reports per-route results that mark items
 * connected or disconnected, and the field is cleared when the batch finishes or the view is
 * disposed.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using TwinCAT.Utilities;
using TwinCAT.Utilities.UI;

namespace TwinCAT.SystemService.UI
{
    using PingStrategy = TwinCAT.PingStrategy;
    /// <summary>
    /// Route list view bound to the local target context.
    /// </summary>
    public class BroadcastRouteListView : RouteTargetsSimpleListView
    {
        #region
        /// <summary>
        /// Ping batch in progress, or null when none runs. While non-null it blocks a second batch
        /// from starting; it is released on completion or disposal.
        /// </summary>
        private TwinCAT.Core.CommandCollection _pingCommands;
        #endregion
        /// <summary>
        /// Default c'tor
        /// </summary>
        public BroadcastRouteListView()
            : base(RouteTarget.Local)
        {
            // Route assignment in the context menu is enabled only when this flag is set at
            // construction.
            if (DesignModeEvaluator.ProcessingMode)
            {
                contextMenuHandler.AllowRouteAssignment = true;
            }
        }

        /// <summary>
        /// The handlers are detached first and the running ping batch is then disposed and cleared,
        /// all before the base disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_pingCommands != null)
            {
                _pingCommands.SubCommandFinished -= new EventHandler<TwinCAT.Core.SubCommandFinishedEventArgs>(_pingCommands_SubCommandFinished);
                _pingCommands.ProcessingFinished -= new EventHandler<TwinCAT.Core.ProcessingFinishedEventArgs>(_pingCommands_ProcessingFinished);
                _pingCommands.Dispose();
                _pingCommands = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Overridden to listen to <see cref="SystemService.ActualRoutesChanged"/>
        /// </summary>
        /// <param name="e">Empty EventArgs</param>
        protected override void OnHandleCreated(EventArgs e)
        {
            // Subscribing after the handle exists matters because the handlers use BeginInvoke,
            // which needs a created window handle.
            base.OnHandleCreated(e);

            if (!DesignModeEvaluator.DesignMode)
            {
                systemService.ActualRoutesChanged += new EventHandler<TwinCAT.Management.RoutesChangedArgs>(_systemService_ActualRoutesChanged);
                // Device-state events are only subscribed when the service is not offline;
                // OnHandleDestroyed checks the same condition before removing them.
                if (systemService.OnlineMode != TwinCAT.Services.OnlineModeType.Offline)
                {
                    systemService.DeviceStateController.DeviceStateChanged += new EventHandler<DeviceStateChangedEventArgs>(DeviceStateController_DeviceStateChanged);
                }
            }
        }
        /// <summary>
        /// Overridden to stop listening to <see cref="SystemService.ActualRoutesChanged"/>
        /// </summary>
        /// <param name="e">Empty EventArgs</param>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Pairs with OnHandleCreated: once the handle is gone, the handlers could no longer
            // post their updates through BeginInvoke.
            systemService.ActualRoutesChanged -= new EventHandler<TwinCAT.Management.RoutesChangedArgs>(_systemService_ActualRoutesChanged);
            if (systemService.OnlineMode != TwinCAT.Services.OnlineModeType.Offline)
            {
                systemService.DeviceStateController.DeviceStateChanged -= new EventHandler<DeviceStateChangedEventArgs>(DeviceStateController_DeviceStateChanged);
            }
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Listens to <see cref="SystemService.ActualRoutesChanged"/>
        /// </summary>
        /// <param name="sender">no relevance</param>
        /// <param name="e">Change information</param>
        private void _systemService_ActualRoutesChanged(object sender, TwinCAT.Management.RoutesChangedArgs e)
        {
            // Events may be raised off the UI thread. BeginInvoke posts the update to the UI
            // thread without blocking the raiser; on the UI thread the update runs directly.
            if (InvokeRequired)
            {
                Action<RouteTargetCollection> onActualRoutesChanged = delegate(RouteTargetCollection targets)
                {
                    OnActualRoutesChanged(targets);
                };
                this.BeginInvoke(onActualRoutesChanged, e.ChangedTargets);
            }
            else
            {
                OnActualRoutesChanged(e.ChangedTargets);
            }
        }

        private void DeviceStateController_DeviceStateChanged(object sender, DeviceStateChangedEventArgs e)
        {
            // Collects the route targets of devices reported with port 10000 whose NetId is found
            // among the actual routes. Devices without a matching route are skipped, so the
            // collection passed on may be empty.
            RouteTargetCollection coll = new RouteTargetCollection();
            foreach (var device in e.DeviceInfos)
            {
                if (device.Address.Port == 10000)
                {
                    RouteTarget target = null;
                    if (systemService.ActualRoutesInternal.TryGetFirst(device.Address.NetId, out target))
                    {
                        coll.Add(target);
                    }
                }
            }
            // The collection is built on the raising thread; only the list update is marshalled to
            // the UI thread.
            if (InvokeRequired)
            {
                Action<RouteTargetCollection> onDeviceStateChanged = delegate(RouteTargetCollection targets)
                {
                    OnDeviceStateChanged(targets);
                };
                this.BeginInvoke(onDeviceStateChanged, coll);
            }
            else
            {
                OnDeviceStateChanged(coll);
            }
        }

        /// <summary>
        /// Virtual hooks let derived views change how route and device-state changes are applied;
        /// both default to Update with the affected targets.
        /// </summary>
        protected virtual void OnActualRoutesChanged(RouteTargetCollection targets)
        {
            this.Update(targets);
        }

        protected virtual void OnDeviceStateChanged(RouteTargetCollection targets)
        {
            this.Update(targets);
        }

        /// <summary>
        /// Items are BroadcastRouteItem, which the connection updates below rely on when casting
        /// route items.
        /// </summary>
        protected override RouteTargetItem OnCreateListItem(RouteTarget target)
        {
            var item = new BroadcastRouteItem(target, systemService, this);
            return item;
        }

        private void updateConnected(RouteTargetCollection coll)
        {
            // Starts at most one ping batch. Nothing happens while a previous batch exists or the
            // control is disposed. Each route gets an ADS ping command in the shared command
            // context.
            if (_pingCommands == null && !IsDisposed)
            {
                _pingCommands = new TwinCAT.Core.CommandCollection("Pings", null);
                foreach (var route in coll)
                {
                    var pingCommand = new Commands.PingCommand(route, PingStrategy.Ads, commandContext);
                    _pingCommands.Add(pingCommand);
                }
                // Handlers are attached before BeginExecute so that no finished event is raised
                // before they are in place.
                _pingCommands.SubCommandFinished += new EventHandler<TwinCAT.Core.SubCommandFinishedEventArgs>(_pingCommands_SubCommandFinished);
                _pingCommands.ProcessingFinished += new EventHandler<TwinCAT.Core.ProcessingFinishedEventArgs>(_pingCommands_ProcessingFinished);
                _pingCommands.BeginExecute(null, new TwinCAT.Core.NullProgress());
            }
        }

        private void _pingCommands_ProcessingFinished(object sender, TwinCAT.Core.ProcessingFinishedEventArgs e)
        {
            // Releasing the batch here lets the next updateConnected call start a new one.
            _pingCommands.SubCommandFinished -= new EventHandler<TwinCAT.Core.SubCommandFinishedEventArgs>(_pingCommands_SubCommandFinished);
            _pingCommands.ProcessingFinished -= new EventHandler<TwinCAT.Core.ProcessingFinishedEventArgs>(_pingCommands_ProcessingFinished);
            _pingCommands.Dispose();
            _pingCommands = null;
        }

        /// <summary>
        /// Maps each finished ping to the item flags: Succeeded sets the target connected, and any
        /// other result sets it disconnected. The change is always posted to the UI thread with
        /// BeginInvoke.
        /// </summary>
        private void _pingCommands_SubCommandFinished(object sender, TwinCAT.Core.SubCommandFinishedEventArgs e)
        {
            Action<RouteTarget> setConnection = null;
            // Each sub-command is a PingCommand built in updateConnected, whose Target is the
            // RouteTarget passed in there.
            var pingCommand = (Commands.PingCommand)e.Command;
            RouteTarget target = (RouteTarget)pingCommand.Target;

            if (e.Result == TwinCAT.Core.CommandResult.Succeeded)
            {
                setConnection = delegate(RouteTarget setTargetConnected)
                {
                    setConnected(setTargetConnected);
                };
            }
            else
            {
                setConnection = delegate(RouteTarget setTargetDisconnected)
                {
                    setDisconnected(setTargetDisconnected);
                };
            }
            this.BeginInvoke(setConnection, target);
        }

        private void updateConnected(RouteTarget target)
        {
            // Pinging only happens for a local target context; otherwise the items are left
            // unchanged.
            if (targetContext.IsLocal)
            {
                using (TwinCAT.Ads.AdsPing ping = new TwinCAT.Ads.AdsPing())
                {
                    var reply = ping.Send(target.NetId);
                    if (reply.Status == TwinCAT.Ads.AdsPingStatus.AmsAuthFailed)
                    {
                        updateConnected(target, true);
                    }
                    else
                    {
                        updateConnected(target, false);
                    }
                }
            }
        }

        private void updateConnected(RouteTarget target, bool set)
        {
            // Looks up all list items shown for this target and sets their connected flag. The
            // foreach casts each one to BroadcastRouteItem, which holds because OnCreateListItem
            // creates only that type.
            var routes = this.routes[target];
            foreach (BroadcastRouteItem route in routes)
            {
                route.SetConnected(set);
            }
        }

        /// <summary>
        /// Named wrappers called by the delegates that ping results post to the UI thread.
        /// </summary>
        private void setConnected(RouteTarget target)
        {
            updateConnected(target, true);
        }

        private void setDisconnected(RouteTarget target)
        {
            updateConnected(target, false);
        }
        /// <summary>
        /// Implements the ContextMenu of the list
        /// </summary>
        /// <param name="selected">The selected routes</param>
        /// <param name="strip">The strip to be build</param>
        protected override void OnAddContextMenu(RouteTargetCollection selected, ContextMenuStrip strip)
        {
            // Refresh is offered only when at least one route is selected, and it is placed ahead
            // of the entries the base class adds.
            if (selected.Count > 0)
            {
                ToolStripMenuItem refresh = new ToolStripMenuItem(Properties.Resources.RouteTargetsListView_Refresh_ContextMenu);
                refresh.ImageIndex = SystemServiceIconManager.Instance.GetContextImageIndex("RouteTargetsListView.Refresh.ContextMenu");
                refresh.Click += new EventHandler(refresh_Click);
                ToolStripSeparator separator = new ToolStripSeparator();
                strip.Items.Add(refresh);
            }
            base.OnAddContextMenu(selected, strip);
        }

        void refresh_Click(object sender, EventArgs e)
        {
            OnRefresh();
        }
        /// <summary>
        /// handles the refresh action
        /// </summary>
        void OnRefresh()
        {
            // Refreshes the selected items under an HourGlass scope. The using block ends that
            // scope even when RefreshItems throws, and the exception is reported rather than
            // propagated to the menu click.
            try
            {
                using (new HourGlass())
                {
                    RefreshItems(this.SelectedItems);
                }
            }
            catch (Exception ex)
            {
                Report.ReportError(ex);
            }
        }
    }

    /// <summary>
    /// <see cref="RouteTargetItem"/> with a generic implementation to determine 
    /// the the reachability and connection flags.
    /// </summary>
    public class BroadcastRouteItem : RouteTargetItem
    {
        #region fields
        /// <summary>
        /// Used by Refresh to test reachability and read the target state; when it is null, both
        /// flags stay false.
        /// </summary>
        private TwinCAT.SystemService.SystemServiceClass _systemService;
        /// <summary>
        /// Cached flags returned by IsConnected and IsReachable. Refresh recomputes both, while
        /// SetConnected changes only the connected one.
        /// </summary>
        private bool _isConnected = false;
        private bool _isReachable = false;
        #endregion

        /// <summary>
        /// Default C'tor
        /// </summary>
        /// <param name="target">Associated <see cref="RouteTarget"/></param>
        /// <param name="systemService">Associated system service</param>
        /// <param name="view">Associated list view</param>
        public BroadcastRouteItem(RouteTarget target, TwinCAT.SystemService.SystemServiceClass systemService, BroadcastRouteListView view)
        {
            // Fields are set before Refresh because Refresh reads targetRoute and _systemService.
            this.targetRoute = target;
            this.Text = target.Name;
            this.targetsListView = view;
            _systemService = systemService;
            Refresh();
        }
        /// <summary>
        /// Refreshes the item
        /// </summary>
        public override void Refresh()
        {
            // Both flags start false, so any failed check leaves them false. Connected is only set
            // after reachability succeeds, only for a local context, and only when the current
            // target state is anything but Invalid.
            _isConnected = false;
            _isReachable = false;

            if (_systemService != null && _systemService.IsReachableFrom(this.targetRoute.Context, this.targetRoute.NetId, null))
            {
                _isReachable = true;

                if (this.targetRoute.Context.IsLocal)
                {
                    TwinCAT.Ads.AdsState state = _systemService.GetCurrentTargetState(this.targetRoute.NetId);
                    if (state != Ads.AdsState.Invalid)
                    {
                        _isConnected = true;
                    }
                }
            }
            // base.Refresh runs after the flags are updated, so any read of IsConnected or
            // IsReachable there sees the new values.
            base.Refresh();
        }
        /// <summary>
        /// Gets a value indicating derived classes that the item is connected to
        /// the requested target.
        /// </summary>
        public override bool IsConnected
        {
            get { return this._isConnected; }
        }
        /// <summary>
        /// Gets a value indicating derived classes that the item is reachable to
        /// the requested target.
        /// </summary>
        public override bool IsReachable
        {
            get { return this._isReachable; }
        }
        /// <summary>
        /// Internal setter for <see cref="IsConnected"/>
        /// </summary>
        /// <param name="set">new value</param>
        internal void SetConnected(bool set)
        {
            // Calls base.Refresh rather than this class's override, so the ping result is not
            // replaced by recomputing both flags.
            _isConnected = set;
            base.Refresh();
        }
    }
}
