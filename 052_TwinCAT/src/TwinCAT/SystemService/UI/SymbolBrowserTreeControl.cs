/*
 * Shows route targets as root nodes of a TreeView and, under the selected target, that target's
 * router ports as child nodes. Targets come in through the SetContext overloads, which resolve
 * NetIds or ask the system service for remote routes. They also come in through system service
 * events, which are moved onto the UI thread before nodes are added, removed or refreshed.
 * _targetDict maps each displayed target to its node and is the shared state every tree operation
 * checks first. Selecting a target node sets SelectedRouteTarget, which refreshes that node,
 * queries its ports through RouterClass with _portFilter and rebuilds the child port nodes;
 * selecting a port node sets SelectedPort, and each change raises its own event.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Management;
using TwinCAT.Router;
using TwinCAT.SystemService;
using TwinCAT.Utilities;
using TwinCAT.Utilities.UI;
using TwinCAT.SystemService.Commands;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;

namespace TwinCAT.SystemService.UI
    {
    /// <summary>
    /// The targetbrowser main control
    /// </summary>
    public class SymbolBrowserTreeControl : SystemServiceBaseControl, IUIRouteRegistrar
        {
        /// <summary>
        /// The tree nodes of the displayed route targets
        /// </summary>
        Dictionary<RouteTarget, TargetTreeNode> _targetDict = new Dictionary<RouteTarget, TargetTreeNode>();

        /// <summary>
        /// The router port filter
        /// </summary>
        Filter<RouterPort> _portFilter;

        /// <summary>
        /// Dependent plugins
        /// </summary>
        SymbolsService _symbolService = null;

        /// <summary>
        /// The context menu handler
        /// </summary>
        protected RouteTargetContextMenuHandler contextMenuHandler;

        /// <summary>
        /// The SystemService context
        /// </summary>
        protected SystemServiceContext commandContext;

        /// <summary>
        /// Gets/Sets the selected route target
        /// </summary>
        RouteTarget _selectedRouteTarget = null;

        /// <summary>
        /// Gets/sets the target context for this Symbol Browser
        /// </summary>
        protected RouteTarget targetContext = RouteTarget.Local;

        /// <summary>
        /// Gets/sets the ports for the selected route target
        /// </summary>
        List<RouterPort> _selectedTargetsPorts = null;

        /// <summary>
        /// Port IDs that pass the first set of _portFilter; set through VisiblePortNumbers, where
        /// null lets every port ID pass that set.
        /// </summary>
        int[] _visiblePortNumbers;

        /// <summary>
        /// returns the selected ports
        /// </summary>
        RouterPort _selectedPort = null;

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// The one TreeView of the control: target nodes sit at root level and port nodes are
        /// children of the selected target's node.
        /// </summary>
        private System.Windows.Forms.TreeView tree;


        /// <summary>
        /// Constructor
        /// </summary>
        public SymbolBrowserTreeControl()
            : this(RouteTarget.Local)
            {
            }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="targetContext"></param>
        public SymbolBrowserTreeControl(RouteTarget targetContext)
            {

            // Default list matched against RouterPort.PortID; a port whose ID is not in this array
            // is not shown.
            _visiblePortNumbers = new int[] { 300, 301, 302, 303, 501, 801, 811, 821, 831, 850, 851, 852, 853, 854, 855, 27905, 27906, 27907, 27908, 27909, 27910 };

            // The filter holds two sets: index 0 checks PortID membership and is rebound by
            // OnVisiblePortNumbersChanged, index 1 is joined with AND and requires IsServerPort,
            // so a port with a listed ID that is not a server port is still dropped.
            _portFilter = new Filter<RouterPort>();
            // The lambda reads the _visiblePortNumbers field each time it runs, not the array that
            // existed at construction.
            _portFilter.Add(new FilterSet<RouterPort>(port => _visiblePortNumbers.Contains(port.PortID)));
            _portFilter.Add(new FilterSet<RouterPort>(port => port.IsServerPort, FilterLogic.AND));

            this.targetContext = targetContext;

            // Built before InitializeComponent so that contextMenuHandler is never null; the
            // Allow* properties and the TargetContext setter write straight into it.
            contextMenuHandler = new RouteTargetContextMenuHandler(this, this, targetContext, this.iconManager);
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();

            // Only in this mode are the command context and image list set up and the menu flags
            // fixed: ping, route assignment and target control on, PLC browsing, remote desktop
            // and web config off.
            if (DesignModeEvaluator.ProcessingMode)
                {
                contextMenuHandler = new RouteTargetContextMenuHandler(this, this, targetContext, iconManager);
                commandContext = new SystemServiceContext(systemService);
                // The ImageIndex values that TargetTreeNode and PortTreeNode assign are indexes
                // into this list.
                ImageList = iconManager.SmallSymbolBrowseImageList;

                AllowPing = true;
                AllowRouteAssignment = true;
                AllowTargetControl = true;
                AllowPlcBrowsing = false;
                AllowRemoteDesktop = false;
                AllowWebConfig = false;
                }
            }


        /// <summary>
        /// OnHandleCreated
        /// </summary>
        /// <param name="e">event arguments</param>
        protected override void OnHandleCreated(EventArgs e)
            {
            // Live updates are subscribed only for a local context; for any other context the tree
            // changes only through SetContext calls, which matches IsConnected, IsReachable,
            // IsOnline and AdsState answering false or Invalid there.
            if (DesignModeEvaluator.ProcessingMode && targetContext.IsLocal)
                {
                // Each of these handlers may run off the UI thread and re-posts its work with
                // BeginInvoke before touching the tree.
                systemService.ActualRoutesChanged += new EventHandler<RoutesChangedArgs>(SystemService_ActualRoutesChanged);
                systemService.ServiceStatusChanged += new EventHandler<ServiceStatusChangedEventArgs>(SystemService_ServiceStatusChanged);
                systemService.RemoteSystemStateChanged += new EventHandler<DeviceStateChangedEventArgs>(SystemService_RemoteSystemStateChanged);
                systemService.LocalSystemStateChanged += new EventHandler<DeviceStateChangedEventArgs>(SystemService_LocalSystemStateChanged);
                
                }
            base.OnHandleCreated(e);
            }

        /// <summary>
        /// OnHandleDestroyed
        /// </summary>
        /// <param name="e">event arguments</param>
        protected override void OnHandleDestroyed(EventArgs e)
            {
            // Removing with a fresh delegate works because delegate removal matches on target and
            // method, and removing a handler that was never added has no effect.
            systemService.ActualRoutesChanged -= new EventHandler<RoutesChangedArgs>(SystemService_ActualRoutesChanged);
            systemService.ServiceStatusChanged -= new EventHandler<ServiceStatusChangedEventArgs>(SystemService_ServiceStatusChanged);
            systemService.RemoteSystemStateChanged -= new EventHandler<DeviceStateChangedEventArgs>(SystemService_RemoteSystemStateChanged);
            systemService.LocalSystemStateChanged -= new EventHandler<DeviceStateChangedEventArgs>(SystemService_LocalSystemStateChanged);
            base.OnHandleDestroyed(e);
            }
        /// <summary>
        /// OnLoad
        /// </summary>
        /// <param name="e"></param>
        protected override void OnLoad(EventArgs e)
            {
            base.OnLoad(e);
            }

        /// <summary>
        /// Browse the local devices
        /// </summary>
        public void SetLocalContext()
            {

            // The local registered route becomes the context, and its actual routes become the
            // targets listed beneath it.
            SetContext((RouteTarget)RegisteredRoute.Local, RouteType.Actual);
            }

        /// <summary>
        /// Set the context for this control
        /// </summary>
        /// <param name="context">the context</param>
        /// <param name="type">the route type of the targets</param>
        public void SetContext(RouteTarget context, RouteType type)
            {
            // A null negative filter keeps every route except loopback routes.
            SetContextWithNegativeFilter(context, null, type);
            }

        /// <summary>
        /// Set the context for this control
        /// </summary>
        /// <param name="context">the route context</param>
        /// <param name="targetSystems">list of target systems</param>
        public void SetContext(RouteTarget context, IEnumerable<AmsNetId> targetSystems)
            {
            // Each NetId turns into exactly one target. AmsNetId.Local maps to
            // RegisteredRoute.Local and other NetIds are looked up among reachable routes. A NetId
            // with no reachable route gets a new RegisteredRoute named after the NetId's string,
            // with context.NetId as its last argument.
            RouteTargetCollection targets = new RouteTargetCollection();

            foreach (var netId in targetSystems)
                {
                RouteTarget route = null;
                if (netId != AmsNetId.Local)
                    route = systemService.LookupReachableRoute(netId);
                else
                    route = RegisteredRoute.Local;

                if (route != null)
                    targets.Add(route);
                else
                    targets.Add(new RegisteredRoute(netId.ToString(), netId, string.Empty, string.Empty, context.NetId));
                }

            // Hands the resolved collection to the RouteTargetCollection overload, which adds the
            // context node first.
            this.SetContext(context, targets);

            }

        /// <summary>
        /// Set the context for this control
        /// </summary>
        /// <param name="sourceRoute">the route context</param>
        /// <param name="targetSystems">list of target systems</param>
        public void SetContext(RouteTarget sourceRoute, RouteTargetCollection targetSystems)
            {
            // Assigns the field directly, so contextMenuHandler.TargetContext is not changed here,
            // unlike with the TargetContext property.
            this.targetContext = sourceRoute;
            // The source route gets its node first, so it sits above the targets at root level.
            // Nothing is removed, so nodes from an earlier SetContext call stay in the tree.
            this.AddLocalRoute(sourceRoute);
            this.AddTargetRoutes(targetSystems);
            }

        /// <summary>
        /// Set the context for this control
        /// </summary>
        /// <param name="context">the route context</param>
        /// <param name="negativeFilter">systems to ignore</param>
        /// <param name="type">the route type of the targets</param>
        public void SetContextWithNegativeFilter(RouteTarget context, IList<AmsNetId> negativeFilter, RouteType type)
            {
            // Starts empty, so if the query below throws, only the context node is added.
            RouteTargetCollection targets = new RouteTargetCollection();
            RouteTargetCollection routes = new RouteTargetCollection();
            try
                {
                // Any exception from the remote route query is swallowed, so an unreachable
                // context gives an empty target list rather than an error.
                routes = systemService.GetRemoteRoutes(context.NetId, type, null);
            }
            catch (Exception) { }
            foreach (var target in routes)
                {
                // A route is kept only if it is not loopback and its NetId is not in
                // negativeFilter; for example, with the filter [A], routes A, B and a loopback
                // route leave only B.
                if ((negativeFilter == null || !negativeFilter.Contains(target.NetId)) && !target.IsLoopback)
                    targets.Add(target);
                }

            this.SetContext(context, targets);
            }

        /// <summary>
        /// Get the target context
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RouteTarget TargetContext
            {
            get
                {
                return this.targetContext;
                }
            set
                {
                this.targetContext = value;
                // Keeps the handler's context in step with the control's, so menus act on the same
                // context.
                this.contextMenuHandler.TargetContext = value;
                }
            }

        /// <summary>
        /// Gets/sets the visibility of the Ping RightClick menu item
        /// </summary>
        public bool AllowPing
            {
            get
                {
                // The Allow* properties keep no value of their own; each one reads and writes the
                // matching flag on contextMenuHandler.
                return contextMenuHandler.AllowPing;
                }
            set
                {
                contextMenuHandler.AllowPing = value;
                }
            }

        /// <summary>
        /// Gets/sets the visibility of the PLC browsing RightClick menu item
        /// </summary>
        public bool AllowPlcBrowsing
            {
            get
                {
                return contextMenuHandler.AllowPlcBrowsing;
                }
            set
                {
                contextMenuHandler.AllowPlcBrowsing = value;
                }
            }

        /// <summary>
        /// Gets/sets the visibility of the Web confihguration RightClick menu item
        /// </summary>
        public bool AllowWebConfig
            {
            get
                {
                return contextMenuHandler.AllowWebConfig;
                }
            set
                {
                contextMenuHandler.AllowWebConfig = value;
                }
            }

        /// <summary>
        /// Gets/sets the visibility of the Remote Desktop RightClick menu item
        /// </summary>
        public bool AllowRemoteDesktop
            {
            get
                {
                return contextMenuHandler.AllowRemoteDesktop;
                }
            set
                {
                contextMenuHandler.AllowRemoteDesktop = value;
                }
            }

        /// <summary>
        /// Gets/sets the visibility of the Start/Stop/Restart RightClick menu item
        /// </summary>
        public bool AllowTargetControl
            {
            get
                {
                return contextMenuHandler.AllowTargetControl;
                }
            set
                {
                contextMenuHandler.AllowTargetControl = value;
                }
            }

        /// <summary>
        /// Gets/sets the visibility of the Route assignment RightClick menu item
        /// </summary>
        public bool AllowRouteAssignment
            {
            get
                {
                return contextMenuHandler.AllowRouteAssignment;
                }
            set
                {
                contextMenuHandler.AllowRouteAssignment = value;
                }
            }

        /// <summary>
        /// Maps straight onto the inner tree's ImageList, which the node image indexes refer to.
        /// </summary>
        protected ImageList ImageList
            {
            get
                {
                return this.tree.ImageList;
                }
            set
                {
                this.tree.ImageList = value;
                }
            }

        /// <summary>
        /// Gets/Sets the selected route target
        /// </summary>
        public RouteTarget SelectedRouteTarget
            {
            get
                {
                return _selectedRouteTarget;
                }

            set
                {
                // Assigning the current value again does nothing, so no refresh, port query or
                // event happens.
                if (_selectedRouteTarget != value)
                    {
                    _selectedRouteTarget = value;
                    OnSelectedRouteTargetChanged();
                    }
                }
            }

        /// <summary>
        /// This event is raised when the selected (displayed) system target changes
        /// </summary>
        public event EventHandler SelectedRouteTargetChanged;

        /// <summary>
        /// Raise the SelectedRouteTargetChanged event
        /// </summary>
        protected internal virtual void OnSelectedRouteTargetChanged()
            {
            // For a non-null target the indexer needs the target to be in _targetDict, which holds
            // for targets coming from tree nodes. GetRouterPorts then sets SelectedTargetsPorts,
            // and that rebuilds the port nodes.
            if (_selectedRouteTarget != null)
                {
                _targetDict[_selectedRouteTarget].Refresh();
                GetRouterPorts();
                }
            else
                SelectedTargetsPorts = null;

            // lazy reset
            SelectedPort = null;

            // Raised last, so subscribers already see the new port list and a cleared
            // SelectedPort.
            if (SelectedRouteTargetChanged != null)
                SelectedRouteTargetChanged(this, EventArgs.Empty);
            }

        /// <summary>
        /// Gets/sets the ports for the selected route target
        /// </summary>
        public List<RouterPort> SelectedTargetsPorts
            {
            get
                {
                return this._selectedTargetsPorts;
                }
            set
                {
                // GetRouterPorts always builds a new list, so after a target selection this check
                // passes and the port nodes are rebuilt every time.
                if (this._selectedTargetsPorts != value)
                    {
                    this._selectedTargetsPorts = value;
                    this.OnSelectedTargetsPortsChanged();
                    }
                }
            }

        /// <summary>
        /// This event is raised when the selected (displayed) targets ports change
        /// </summary>
        public event EventHandler SelectedTargetsPortsChanged;

        /// <summary>
        /// Raise the SelectedTargetsPortsChanged event
        /// </summary>
        protected internal virtual void OnSelectedTargetsPortsChanged()
            {
            // A null port list leaves any existing port nodes in place; only the event is raised.
            if (this._selectedTargetsPorts != null)
                SetPortNodes();

            if (this.SelectedTargetsPortsChanged != null)
                this.SelectedTargetsPortsChanged(this, EventArgs.Empty);
            }

        internal bool IsConnected(RouteTarget target)
            {
            // State is only queried for a local context; otherwise every target reports not
            // connected.
            if (targetContext.IsLocal)
                {
                return systemService.IsConnected(target);
                }
            return false;
            }

        internal bool IsReachable(RouteTarget target)
            {
            // As with IsConnected, a non-local context reports every target as unreachable.
            if (targetContext.IsLocal)
                {
                return systemService.IsReachable(target);
                }
            return false;
            }

        internal bool IsOnline(RouteTarget target)
            {
            // A non-local context reports every target as offline.
            if (targetContext.IsLocal)
                {
                return systemService.IsOnline(target);
                }
            return false;
            }

        internal AdsState AdsState(RouteTarget target)
            {
            // Inside a local context the local target uses the service's cached LocalAdsState, and
            // any other target is looked up by NetId; a non-local context gives Invalid.
            if (targetContext.IsLocal)
                {
                if (target.IsLocal)
                    return systemService.LocalAdsState;
                else
                    return systemService.GetCurrentTargetState(target.NetId);
                }
            return TwinCAT.Ads.AdsState.Invalid;
            }

        /// <summary>
        /// Get/Set all visible ports
        /// </summary>
        public int[] VisiblePortNumbers
            {
            get
                {
                return _visiblePortNumbers;
                }
            set
                {

                // A new array instance is needed to trigger the rebind. Changing elements of the
                // current array takes effect anyway, because the predicate reads the field when it
                // runs.
                if (_visiblePortNumbers != value)
                    {
                    _visiblePortNumbers = value;
                    OnVisiblePortNumbersChanged();
                    }
                }
            }

        /// <summary>
        /// Raised when the portnumbers changes
        /// </summary>
        public event EventHandler VisiblePortNumbersChanged;

        /// <summary>
        /// Raise the VisiblePortNumbersChanged event
        /// </summary>
        protected internal virtual void OnVisiblePortNumbersChanged()
            {
            // Only the predicate is replaced; ports already shown are not requeried, so the new
            // filter applies from the next GetRouterPorts call. A null array makes set 0 pass
            // everything, while the IsServerPort set still applies.
            if (this._portFilter != null)
                {
                if (this._visiblePortNumbers != null)
                    {
                    _portFilter[0].ConditionPredicate = port => _visiblePortNumbers.Contains(port.PortID);
                    }
                else
                    {
                    _portFilter[0].ConditionPredicate = port => true;
                    }
                }


            if (VisiblePortNumbersChanged != null)
                VisiblePortNumbersChanged(this, EventArgs.Empty);
            }

        /// <summary>
        /// returns the selected ports
        /// </summary>
        public RouterPort SelectedPort
            {
            get
                {
                return _selectedPort;
                }
            set
                {
                if (_selectedPort != value)
                    {
                    _selectedPort = value;
                    OnSelectedPortChanged();
                    }
                }
            }

        /// <summary>
        /// Occurs when the SelectedPortsChanged
        /// </summary>
        public event EventHandler SelectedPortChanged;

        /// <summary>
        /// Raises the SelectedPortsChanged event
        /// </summary>
        protected internal virtual void OnSelectedPortChanged()
            {
            // Symbol lookup is skipped when the selection is cleared, but the event is still
            // raised.
            if (_selectedPort != null)
                {
                GetPortSymbols();
                }
            if (SelectedPortChanged != null)
                SelectedPortChanged(this, EventArgs.Empty);
            }

        /// <summary>
        /// indicates whether a route change is allowed or not
        /// </summary>
        public bool AllowRouteChange
            {
            get
                {
                // A route change is allowed exactly when a target is selected.
                if (this.SelectedRouteTarget == null)
                    {
                    return false;
                    }
                return true;
                }
            }


        /// <summary>
        /// Get the current selection
        /// </summary>
        /// <returns>list of clicked targets</returns>
        public RouteTargetCollection GetSelectedRoutes()
            {
            // Returns null, not an empty collection, when nothing is selected; otherwise a
            // one-element collection holding the selected target.
            if (SelectedRouteTarget == null)
                {
                return null;
                }

            RouteTargetCollection selected = new RouteTargetCollection();
            selected.Add(SelectedRouteTarget);
            return selected;
            }

        #region PasswordSafe

        TwinCAT.Security.PasswordSafeService PasswordSafe
            {
            get
                {
                // Looked up by name on every access; gives null if nothing is registered under
                // that name, and the cast throws if a different type is registered.
                return (TwinCAT.Security.PasswordSafeService)PlugInFramework.ServiceContainer.LookupService("TwinCAT.PasswordSafe");
                }
            }

        public bool TryGetCredentials(RouteTarget target, out string userName, out SecureString password)
            {
            // Credentials are keyed by the target's NetId. On any miss the outputs are an empty
            // user name and a null password, and the result is false.
            if (PasswordSafe != null)
                {
                TwinCAT.Security.UserCredentials credentials = PasswordSafe.LookupCredentials(target.NetId);
                if (credentials != null)
                    {
                    userName = credentials.User;
                    password = credentials.Password;
                    return true;
                    }
                }

            userName = string.Empty;
            password = null;
            return false;
            }

        #endregion // Password safe



        public RouteTarget FindGateway(RouteTarget subRoute)
            {
            // Returns null for every sub-route, so callers never get a gateway from this control.
            return null;
            }


        #region Event handler Methods

        void Errorhandler(Exception ex)
            {
            // Errors from tree events and menu building go to Report.ReportError instead of
            // escaping the WinForms event handler.
            Report.ReportError(ex);
            }

        void SystemService_RemoteSystemStateChanged(object sender, DeviceStateChangedEventArgs e)
            {
            // BeginInvoke queues the call on the UI thread and returns at once; only the device
            // list is carried over.
            if (this.InvokeRequired)
                {
                this.BeginInvoke(new Action<IList<DeviceStateInfo>>((IList<DeviceStateInfo> devices) =>
                {
                    OnRemoteSystemStateChanged(devices);
                }), e.DeviceInfos);

                return;
                }

            OnRemoteSystemStateChanged(e.DeviceInfos);
            }

        /// <summary>
        /// Service status changes have no effect on the tree.
        /// </summary>
        void SystemService_ServiceStatusChanged(object sender, ServiceStatusChangedEventArgs e)
            {
            }

        void SystemService_LocalSystemStateChanged(object sender, DeviceStateChangedEventArgs e)
            {
            // Marshalled like the other service events, because OnLocalStateChanged refreshes a
            // tree node.
            if (this.InvokeRequired)
                {
                this.BeginInvoke(new Action<DeviceStateChangedEventArgs>((DeviceStateChangedEventArgs args) =>
                {
                    OnLocalStateChanged(args);
                }), e);
                return;
                }

            OnLocalStateChanged(e);
            }

        void SystemService_ActualRoutesChanged(object sender, RoutesChangedArgs e)
            {
            if (this.InvokeRequired)
                {
                // Route additions and removals change tree.Nodes, which has to happen on the UI
                // thread.
                this.BeginInvoke(new Action<RoutesChangedArgs>((RoutesChangedArgs args) =>
                {
                    OnActualRoutesChanged(args);
                }), e);
                return;
                }

            OnActualRoutesChanged(e);
            }



        #endregion // Event handler methods

        #region TreeView events

        private void tree_MouseDown(object sender, MouseEventArgs e)
            {
            // Hit-tests in the tree's client coordinates. The tree is docked to fill the control
            // at (0,0), so the same point also places the menu relative to this control.
            Point p = new Point(e.X, e.Y);
            var node = tree.GetNodeAt(p);
            // Only target nodes are selected and get a menu here; clicks on port nodes or on empty
            // space are left to the TreeView.
            if (node is TargetTreeNode)
                {
                // Setting SelectedNode raises AfterSelect, which updates SelectedRouteTarget
                // before GetSelectedRoutes is called below, so the menu refers to the clicked
                // node.
                tree.SelectedNode = node;

                if (e.Button == MouseButtons.Right)
                    {
                    var menu = GetContextMenuStrip(GetSelectedRoutes());
                    if (menu != null)
                        {
                        menu.Show(this, p);
                        }
                    }
                }
            }

        private void tree_AfterSelect(object sender, TreeViewEventArgs e)
            {
            // Port queries started by a selection change may throw; the exception is reported
            // rather than propagated out of the event.
            try
                {
                if (e.Node is TargetTreeNode)
                    {
                    SelectedRouteTarget = (e.Node as TargetTreeNode).Target;
                    }
                else if (e.Node is PortTreeNode)
                    {
                    SelectedPort = (e.Node as PortTreeNode).Port;
                    }
                }
            catch (Exception ex)
                {
                Errorhandler(ex);
                }
            }
        #endregion


        #region Context Menu

        /// <summary>
        /// Sets up the context menu, depending on permissions, etc.
        /// </summary>
        /// <returns>the construced context menu</returns>
        /// <param name="selected">selected route</param>
        protected ContextMenuStrip GetContextMenuStrip(RouteTargetCollection selected)
            {
            try
                {
                // A new menu is built for each right-click, using the context menu image list; if
                // building fails the error is reported and null is returned, which the caller
                // checks.
                ContextMenuStrip menu = new ContextMenuStrip();
                menu.ImageList = this.iconManager.ContextMenuImageList;

                OnAddContextMenu(selected, menu);

                return menu;
                }
            catch (Exception exception)
                {
                Errorhandler(exception);
                }
            return null;
            }
        #endregion // Context Menu

        #region OnXXX Methods

        protected virtual void OnAddContextMenu(RouteTargetCollection selected, ContextMenuStrip strip)
            {
            // The base version hands item creation to contextMenuHandler and does not use
            // selected; overrides can add their own items.
            contextMenuHandler.OnAddContextMenuItems(strip, null);
            }

        protected virtual void OnRemoteSystemStateChanged(IList<DeviceStateInfo> devices)
            {
            // Each device's NetId is mapped back to a target, and only targets that already have a
            // node are refreshed; other devices are ignored.
            foreach (var device in devices)
                {
                var target = systemService.LookupTarget(device.Address.NetId);
                if (Contains(target))
                    {
                    Update(target);
                    }
                }
            }

        protected virtual void OnActualRoutesChanged(RoutesChangedArgs args)
            {
            // Added targets are added or refreshed, removed ones are deleted, changed ones are
            // refreshed, and any other reason is ignored.
            switch (args.Reason)
                {
                case RouteTargetChangedReason.Added:
                    AddTargetRoutes(args.ChangedTargets);
                    break;
                case RouteTargetChangedReason.Removed:
                    RemoveTargetRoutes(args.ChangedTargets);
                    break;
                case TwinCAT.Management.RouteTargetChangedReason.Changed:
                    UpdateTargetRoutes(args.ChangedTargets);
                    break;
                default:
                    break;
                    }
            }

        void OnLocalStateChanged(DeviceStateChangedEventArgs e)
            {
            // Any local state change refreshes only the node of RouteTarget.Local, if it has one;
            // the event data is not used.
            RouteTargetCollection targets = new RouteTargetCollection();
            targets.Add(RouteTarget.Local);
            UpdateTargetRoutes(targets);
            }

        #endregion // OnXXX Methods

        #region Managed routes Methods

        protected virtual bool Contains(RouteTarget target)
            {
            // Whether a target is shown depends on the dictionary key equality of RouteTarget.
            return _targetDict.ContainsKey(target);
            }

        void UpdateTargetRoutes(RouteTargetCollection routeTargetCollection)
            {
            // BeginUpdate and EndUpdate are paired in try/finally, so painting resumes even when a
            // refresh throws.
            tree.BeginUpdate();
            try
                {
                foreach (RouteTarget target in routeTargetCollection)
                    if (Contains(target))
                        Update(target);
                }
            finally
                {
                tree.EndUpdate();
                }
            }

        void Update(RouteTarget target)
            {
            // The indexer throws for an unknown target, so callers check Contains first.
            _targetDict[target].Refresh();
            }

        void AddTargetRoutes(RouteTargetCollection routeTargetCollection)
            {
            tree.BeginUpdate();
            try
                {
                foreach (RouteTarget target in routeTargetCollection)
                    {
                    // Targets that already have a node are refreshed instead of getting a
                    // duplicate node.
                    if (Contains(target))
                        Update(target);
                    else
                        AddTarget(target);
                    }
                }
            finally
                {
                tree.EndUpdate();
                }
            }

        // Adds an UI-repesentation to the tree
        void AddTarget(RouteTarget target)
            {
            // Adding an existing target does nothing. A new node goes at the end of the root nodes
            // and into _targetDict; its constructor sets its icon at once.
            if (Contains(target))
                return;

            TargetTreeNode node = new TargetTreeNode(this, target);
            tree.Nodes.Add(node);
            _targetDict.Add(target, node);
            }

        void AddLocalRoute(RouteTarget target)
            {
            // Does the same as AddTarget; SetContext uses it to put the context route at the top.
            if (Contains(target))
                return;

            TargetTreeNode node = new TargetTreeNode(this, target);
            tree.Nodes.Add(node);
            _targetDict.Add(target, node);
            }

        void RemoveTargetRoutes(RouteTargetCollection routeTargetCollection)
            {
            tree.BeginUpdate();
            try
                {
                foreach (RouteTarget target in routeTargetCollection)
                    if (Contains(target))
                        RemoveTarget(target);
                }
            finally
                {
                tree.EndUpdate();
                }
            }

        void RemoveTarget(RouteTarget target)
            {
            // Null or unknown targets are ignored.
            if (target == null)
                return;
            if (!Contains(target))
                return;

            // The selection is cleared while the node still exists, so SelectedRouteTarget never
            // points at a target that has no node, and listeners hear of the change first.
            if (target == SelectedRouteTarget)
                SelectedRouteTarget = null;

            // The dictionary entry and the tree node are removed together to keep _targetDict and
            // tree.Nodes matched.
            TargetTreeNode node = _targetDict[target];
            _targetDict.Remove(target);
            // Remove it from the UI
            tree.Nodes.Remove(node);
            }

        #endregion // Managed routes

        #region Managed subroutes(port) Methods

        /// <summary>
        /// Gets the ports for the selected target
        /// </summary>
        protected virtual void GetRouterPorts()
            {
            // With no selected target the port list becomes null, which leaves the port nodes
            // untouched.
            if (_selectedRouteTarget == null)
                {
                this.SelectedTargetsPorts = null;
                return;
                }
            // Asks the router at the selected target's NetId for its ports. Only ports passing
            // _portFilter are kept, and they are copied into a new list so that the
            // SelectedTargetsPorts setter always fires.
            RouterClass routerClass = new RouterClass(_selectedRouteTarget.NetId);
            this.SelectedTargetsPorts = new List<RouterPort>(routerClass.GetFilteredPorts(_portFilter));
            }

        protected virtual void SetPortNodes()
            {
            if (_selectedRouteTarget != null)
                {
                if (Contains(_selectedRouteTarget))
                    {
                    var targetNode = _targetDict[_selectedRouteTarget];
                    // Old port nodes are discarded before the new ones are added, so each port
                    // appears once and a previously selected port node goes away.
                    targetNode.Nodes.Clear();
                    foreach (RouterPort port in _selectedTargetsPorts)
                        {
                        targetNode.Nodes.Add(new PortTreeNode(this, port));
                        }
                    // Expands the target node so the new ports are visible straight away.
                    targetNode.Expand();
                    }
                }
            }

        PortTreeNode FindPortNode(RouterPort port)
            {
            if (_selectedRouteTarget == null)
                return null;
            // Searches only the selected target's children; every child is a PortTreeNode, because
            // SetPortNodes adds nothing else.
            var targetNode = _targetDict[_selectedRouteTarget];
            if (targetNode == null)
                return null;
            foreach (PortTreeNode portNode in targetNode.Nodes)
                {
                // Ports are matched with the RouterPort equality operator; the first match wins,
                // and null is returned if none match.
                if (portNode.Port == port)
                    return portNode;
                }
            return null;
            }

        /// <summary>
        /// Gets the symbols for the selected port
        /// </summary>
        protected virtual void GetPortSymbols()
            {
            if (_selectedPort != null)
                {
                PortTreeNode selectedPortNode = null;
                // The currently selected tree node is used when it is a port node; otherwise the
                // node for _selectedPort is searched for.
                if (this.tree.SelectedNode is PortTreeNode)
                    selectedPortNode = (PortTreeNode)this.tree.SelectedNode;
                else
                    selectedPortNode = FindPortNode(_selectedPort);

                if (selectedPortNode != null)
                    {
                    // Once a port node is found, the shared SymbolsService instance is kept in
                    // _symbolService.
                    _symbolService = SingletonPlugIn<SymbolsService>.Instance;
                    }
                }
            }

        #endregion // Managed subroutes

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
            {
            // The designer container is disposed only on an explicit Dispose, not during
            // finalization.
            if (disposing && (components != null))
                {
                components.Dispose();
                }
            base.Dispose(disposing);
            }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
            {
            this.tree = new System.Windows.Forms.TreeView();
            this.SuspendLayout();
            // 
            // tree
            // 
            this.tree.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tree.ItemHeight = 18;
            this.tree.Location = new System.Drawing.Point(0, 0);
            this.tree.Name = "tree";
            this.tree.ShowRootLines = false;
            this.tree.Size = new System.Drawing.Size(300, 543);
            this.tree.TabIndex = 0;
            this.tree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tree_AfterSelect);
            this.tree.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tree_MouseDown);
            // 
            // SymbolBrowserTreeControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.tree);
            this.Name = "SymbolBrowserTreeControl";
            this.Size = new System.Drawing.Size(300, 543);
            this.ResumeLayout(false);

            }
        #endregion

        }
    }
