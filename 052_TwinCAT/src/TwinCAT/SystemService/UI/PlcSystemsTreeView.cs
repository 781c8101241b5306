namespace TwinCAT.SystemService.UI
{
    using PingStrategy = TwinCAT.PingStrategy;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;
    using System.Windows.Forms;
    using TwinCAT.Ads;
    using TwinCAT.Core;
    using TwinCAT.Management;
    using TwinCAT.SystemService.Commands;
    using TwinCAT.Services;
    using TwinCAT.Utilities;
    using TwinCAT.Utilities.UI;

    /// <summary>
    /// Tree view showing the PLC systems of route targets.
    /// </summary>
    public class PlcSystemsTreeView : SystemServiceBaseControl
    {
        /// <summary>
        /// Routes whose systems are listed; every entry gets a node in the tree, and in automatic
        /// actualisation mode added routes are appended here.
        /// </summary>
        RouteTargetCollection _targetRoutes;
        /// <summary>
        /// When null, every runtime of every route is listed; otherwise only runtimes whose PlcInfo
        /// is contained here get a node.
        /// </summary>
        ICollection<PlcInfo> _runtimeFilter;
        /// <summary>
        /// Snapshot of the routes known to the system service; a target needs to be in it, or be
        /// local, before sessions to it are opened.
        /// </summary>
        RouteTargetCollection _localRoutes;

        bool _initialized;
        bool _connected;
        OnlineOfflineMode _mode;
        RoutesActualizationMode _routesMode = RoutesActualizationMode.Manual;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Number of runtime systems per route, filled by addConnection and read by Add and
        /// removeConnection, so a route needs an entry here before its nodes are built.
        /// </summary>
        Dictionary<RouteTarget, int> _routeRTS = new Dictionary<RouteTarget, int>();
        /// <summary>
        /// Route and PLC nodes by ADS address, used to map a state change back to its node; task
        /// nodes are never put here.
        /// </summary>
        Dictionary<AmsAddress, TreeNode> _nodeDict = new Dictionary<AmsAddress, TreeNode>();

        bool _showTasks = true;

        /// <summary>
        /// Live notification handle per task address; an address can only be registered once, so an
        /// old entry has to be removed before its task is registered again.
        /// </summary>
        Dictionary<AmsAddress, TaskEntry> _taskInfoDict = new Dictionary<AmsAddress, TaskEntry>();

        private System.Windows.Forms.TreeView treeView1;

        /// <summary>
        /// Initializes a new instance of the <see cref="PlcSystemsTreeView"/> class.
        /// </summary>
        public PlcSystemsTreeView()
        {
            InitializeComponent();

            // Right clicks are handled here rather than through the ContextMenuStrip property,
            // because the menu is built fresh for the selected node each time.
            this.treeView1.MouseDown += new MouseEventHandler(treeView1_MouseDown);

            if (!DesignModeEvaluator.DesignMode)
            {
                this.treeView1.ImageList = this.iconManager.SmallImageList;
            }
        }

        /// <summary>
        /// See <see cref="OnHandleCreated"/>.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnHandleCreated(EventArgs e)
        {
            if (!DesignModeEvaluator.DesignMode)
            {
                // Connecting is tied to the handle's lifetime, so a recreated handle reconnects
                // and a destroyed one releases sessions and notifications.
                this.Init();
            }

            base.OnHandleCreated(e);
        }

        /// <summary>
        /// See <see cref="OnHandleDestroyed"/>.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            if (!DesignModeEvaluator.DesignMode)
            {
                // Does nothing when not connected, so a handle destroyed before connecting is
                // harmless.
                this.disconnect();
            }

            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Gets or sets the target routes.
        /// </summary>
        /// <value>The target routes.</value>
        public RouteTargetCollection TargetRoutes
        {
            get { return _targetRoutes; }
            set
            {
                // Reference comparison only: assigning the same collection again after changing
                // its contents does not rebuild the tree.
                if (_targetRoutes != value)
                {
                    _targetRoutes = value;
                    if (this._initialized)
                    {
                        this.Init();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the runtime filter.
        /// </summary>
        /// <value>The runtime filter.</value>
        public ICollection<PlcInfo> RuntimeFilter
        {
            get { return _runtimeFilter; }
            set
            {
                _runtimeFilter = value;
                if (this._initialized)
                {
                    this.Init();
                }
            }
        }

        /// <summary>
        /// Init this instance.
        /// </summary>
        void Init()
        {
            // A rebuild first tears everything down through Reset, so sessions, notifications and
            // nodes from the old settings never mix with the new ones.
            if (this._initialized)
            {
                this.Reset();
            }

            if (!this._initialized)
            {
                this._localRoutes = this.systemService.ActualRoutesInternal;

                this.connect();

                this._initialized = true;
            }
        }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        void Reset()
        {
            if (this._initialized)
            {
                this.disconnect();

                this._localRoutes = null;
                this.treeView1.Nodes.Clear();

                this._initialized = false;
            }
        }

        /// <summary>
        /// Connects this instance.
        /// </summary>
        void connect()
        {
            if (!this._connected)
            {
                // Subscribed before any session is made, so route changes during the build are
                // still seen.
                this.systemService.ActualRoutesChanged += _systemService_ActualRoutesChanged;

                // Sessions are only opened when the mode can show live data; in offline mode the
                // nodes are built without any connection.
                if (this._mode == OnlineOfflineMode.Online || this._mode == OnlineOfflineMode.Both)
                {
                    this.addConnections(this._targetRoutes);
                }
                else
                {
                    // Offline: only the placeholder runtime count that Add reads is stored.
                    foreach (RouteTarget target in this._targetRoutes)
                    {
                        this._routeRTS.Add(target, 4);
                    }
                }

                // Subscribed before nodes are added, because Add reads the current state of each
                // new node straight away.
                this.Sessions.AdsStateChanged += this._connections_AdsStateChanged;

                // Must follow addConnections: Add reads the runtime count that addConnection
                // stored for each target.
                this.AddInternal(this._targetRoutes);

                this._connected = true;
            }
        }

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        void disconnect()
        {
            if (this._connected)
            {
                // unregister the task info reads
                foreach (KeyValuePair<AmsAddress, TaskEntry> taskInfo in _taskInfoDict)
                {
                    AmsAddress amsAddr = taskInfo.Key;
                    TaskEntry entry = taskInfo.Value;

                    AdsSession session = this.Sessions[amsAddr];
                    AdsConnection client = session.Connection;
                    client.DeleteDeviceNotification( entry.handle );
                }

                this._taskInfoDict.Clear();

                // Counts and nodes are rebuilt on the next connect.
                this._routeRTS.Clear();
                this._nodeDict.Clear();
                this.treeView1.Nodes.Clear();

                // unregister the state changed handlers
                this.systemService.ActualRoutesChanged -= this._systemService_ActualRoutesChanged;
                this.Sessions.AdsStateChanged -= this._connections_AdsStateChanged;

                // remove all owned sessionsconnections
                Sessions.RemoveOwned(this);

                this._connected = false;
            }
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="T:System.Windows.Forms.Control"/> and its child controls and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Reset disconnects, so sessions and notifications are released even if the handle
                // was never destroyed first.
                this.Reset();

                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Gets or sets the online mode.
        /// </summary>
        /// <value>The online mode.</value>
        public OnlineOfflineMode OnlineMode
        {
            get { return this._mode; }
            set
            {
                if (this._mode != value)
                {
                    this._mode = value;
                    if (this._initialized)
                    {
                        this.Init();
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the actualisation mode.
        /// </summary>
        /// <value>The actualisation mode.</value>
        public RoutesActualizationMode ActualisationMode
        {
            get { return _routesMode; }
            set
            {
                if (_routesMode != value)
                {
                    _routesMode = value;
                    if (_initialized)
                    {
                        Init();
                    }
                }
            }
        }

        /// <summary>
        /// Systems the service_ actual routes changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">See <see cref="RoutesChangedArgs"/>.</param>
        void _systemService_ActualRoutesChanged(object sender, RoutesChangedArgs e)
        {
            // Route changes can arrive on command threads; the tree nodes are changed on the UI
            // thread.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new EventHandler<RoutesChangedArgs>(this._systemService_ActualRoutesChanged), sender, e);
                return;
            }

            // The local route snapshot is refreshed on every change, whatever the actualisation
            // mode, so later connection checks see current routes.
            this._localRoutes = this.systemService.ActualRoutesInternal;

            if (this._routesMode == RoutesActualizationMode.Automatic)
            {
                if (e.Reason == RouteTargetChangedReason.Added)
                {
                    // Sessions are opened, the target list extended and tree nodes added for
                    // these targets.
                    this._targetRoutes.AddRange(e.ChangedTargets);
                    this.addConnections(e.ChangedTargets);
                    this.AddInternal(e.ChangedTargets);
                }
                else if (e.Reason == RouteTargetChangedReason.Removed)
                {
                    // Targets that were never listed have no nodes and no runtime count.
                    RouteTargetCollection listed = new RouteTargetCollection();
                    foreach (RouteTarget target in e.ChangedTargets)
                    {
                        if (this._routeRTS.ContainsKey(target))
                            listed.Add(target);
                    }
                    this.RemoveSystems(listed);
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether to show tasks.
        /// </summary>
        /// <value><c>true</c> if [show tasks]; otherwise, <c>false</c>.</value>
        public bool ShowTasks
        {
            get
            {
                return this._showTasks;
            }
            set
            {
                if (this._showTasks != value)
                {
                    this._showTasks = value;
                    // Every PLC node is refreshed, so layout is suspended to avoid redrawing the
                    // tree once per node.
                    treeView1.SuspendLayout();
                    try
                    {
                        updateTasks();
                    }
                    finally
                    {
                        treeView1.ResumeLayout();
                    }
                }
            }
        }

        /// <summary>
        /// Updates the tasks.
        /// </summary>
        void updateTasks()
        {
            foreach (TreeNode node in this._nodeDict.Values)
            {
                if ((node is PlcNode) == true)
                {
                    // Refreshing a PLC node rebuilds or clears its task children according to the
                    // new ShowTasks value.
                    this.Update((PlcNode)node);
                }
            }
        }

        /// <summary>
        /// Gets the sessions.
        /// </summary>
        /// <value>The sessions.</value>
        AdsSessions Sessions
        {
            get
            {
                // Null when no communication service is available; callers dereference it without
                // a check.
                if(this.communicationService != null)
                    return this.communicationService.Sessions;
                return null;
            }
        }

        /// <summary>
        /// Adds the connections.
        /// </summary>
        /// <param name="coll">The coll.</param>
        void addConnections(RouteTargetCollection coll)
        {
            foreach (RouteTarget target in coll)
            {
                this.addConnection(target);
            }
        }

        /// <summary>
        /// Adds the connection.
        /// </summary>
        /// <param name="target">The target.</param>
        void addConnection(RouteTarget target)
        {
            try
            {
                // Sessions are only opened to routes the system service knows or to the local
                // system; any other target just gets a runtime count for the offline display.
                if (this._localRoutes.Contains(target) || target.IsLocal)
                {
                    // Default runtime count used when the registry read fails outside Both mode;
                    // for example an unreachable target still gets four PLC nodes with this value.
                    int noOfSystems = 4;
                    try
                    {
                        noOfSystems = AdsRegistry.ReadNoOfPlcSystems(target.NetId, this.communicationService.ShortCommunicationTimeout);
                    }
                    catch (Exception exc)
                    {
                        // In Both mode the failure is passed to the outer handler, which records
                        // the offline count instead of opening sessions.
                        if (this._mode == OnlineOfflineMode.Both)
                        {
                            throw exc;
                        }
                    }
                    AmsAddress adr = new AmsAddress(target.NetId, AmsPort.SystemService);
                    if (!this.Sessions.Contains(adr))
                    {
                        // The session to the system service port lets the route's reachability be
                        // tracked alongside its runtimes.
                        this.Sessions.CreateSession(adr, this);
                    }
                    // Throws when the target already has an entry; the outer handler then keeps
                    // the stored count.
                    this._routeRTS.Add(target, noOfSystems);
                    // Runtime numbers are 1-based; PlcRuntimeConverter maps each number to its ADS
                    // port.
                    for (int i = 1; i <= noOfSystems; i++)
                    {
                        AmsPort port = PlcRuntimeConverter.ToPort(i);
                        AmsAddress amsAddress = new AmsAddress(target.NetId, port);
                        if (!this.Sessions.Contains(amsAddress))
                        {
                            this.Sessions.CreateSession(amsAddress, this);
                        }
                    }
                }
                else
                {
                    // Zero runtimes in pure online mode, so an unrouted target shows only its
                    // route node; offline modes show four placeholder runtimes.
                    int temp = 0;
                    if (this._mode == OnlineOfflineMode.Both || this._mode == OnlineOfflineMode.Offline)
                    {
                        temp = 4;
                    }
                    this._routeRTS.Add(target, temp);
                }
            }
            catch (Exception)
            {
                // Same rule as for an unrouted target: any failure leaves the route with no
                // runtimes online and four placeholders otherwise.
                int fallback = 0;
                if (this._mode == OnlineOfflineMode.Both || this._mode == OnlineOfflineMode.Offline)
                {
                    fallback = 4;
                }
                // A count stored before the failure is kept.
                if (!this._routeRTS.ContainsKey(target))
                {
                    this._routeRTS.Add(target, fallback);
                }
            }
        }

        /// <summary>
        /// Removes the connections.
        /// </summary>
        /// <param name="coll">The coll.</param>
        void removeConnections(RouteTargetCollection coll)
        {
            foreach (RouteTarget target in coll)
            {
                this.removeConnection(target);
            }
        }

        /// <summary>
        /// Removes the connection.
        /// </summary>
        /// <param name="target">The target.</param>
        void removeConnection(RouteTarget target)
        {
            AmsAddress containerNetAdr = new AmsAddress(target.NetId, AmsPort.SystemService);

            // Sessions are closed only when this control owns them, so sessions opened by others
            // survive.
            if (this.Sessions.IsOwnedBy(containerNetAdr, this))
            {
                this.Sessions.CloseSession(containerNetAdr);
            }

            // Throws KeyNotFoundException when the target was never added through addConnection.
            int noOfSystems = this._routeRTS[target];
            this._routeRTS.Remove(target);

            for (int i = 1; i <= noOfSystems; i++)
            {
                AmsPort port = PlcRuntimeConverter.ToPort(i);
                AmsAddress amsAddress = new AmsAddress(target.NetId, port);

                if (this.Sessions.IsOwnedBy(amsAddress, this))
                {
                    this.Sessions.CloseSession(amsAddress);
                }
            }
        }

        /// <summary>
        /// Amses the connections_ state changed.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">See <see cref="TwinCAT.Ads.AdsStateChangedEventArgs2"/>.</param>
        void _connections_AdsStateChanged(object sender, AdsStateChangedEventArgs2 e)
        {
            // State changes arrive on ADS threads; BeginInvoke queues the update on the UI thread
            // without blocking the notifying thread.
            if(this.InvokeRequired)
            {
                Action<AmsAddress> invokeMethod = delegate(AmsAddress address)
                                                  {
                                                      this.Update(address);
                                                  };

                // The queued delegate runs on the UI thread, so Update does not marshal a second
                // time.
                this.BeginInvoke(invokeMethod, e.Session.Address);
                return;
            }

            this.Update(e.Session.Address);
        }

        /// <summary>
        /// Adds the internal.
        /// </summary>
        /// <param name="routeTargets">The route targets.</param>
        void AddInternal(RouteTargetCollection routeTargets)
        {
            foreach (RouteTarget target in routeTargets)
            {
                this.Add(target);
            }
        }

        /// <summary>
        /// Adds the specified target.
        /// </summary>
        /// <param name="target">The target.</param>
        void Add(RouteTarget target)
        {
            // The route node is stored under its system service address, the same address used by
            // RemoveInternal to find it.
            RouteNode node = new RouteNode(target);
            this.treeView1.Nodes.Add(node);
            this._nodeDict.Add(node.Address, node);

            this.Update(node);

            int noOfSystems = this._routeRTS[target];
            // One PLC node per runtime number from 1 to the stored count; filtered runtimes get no
            // node and AddPlcNode returns null for them.
            for (int i = 1; i <= noOfSystems; i++)
            {
                PlcNode plcNode = this.AddPlcNode(node, (PlcRuntime)i);
            }
        }

        /// <summary>
        /// Removes the internal.
        /// </summary>
        /// <param name="coll">The coll.</param>
        void RemoveInternal(RouteTargetCollection coll)
        {
            foreach (RouteTarget target in coll)
            {
                this.RemoveInternal(target);
            }
        }

        /// <summary>
        /// Removes the internal.
        /// </summary>
        /// <param name="node">The node.</param>
        void RemoveInternal(TreeNode node)
        {
            if (node is PlcNode)
            {
                this.RemoveInternal((PlcNode)node);
                return;
            }
            if (node is RouteNode)
            {
                this.RemoveInternal((RouteNode)node);
                return;
            }
        }

        /// <summary>
        /// Removes the specified target.
        /// </summary>
        /// <param name="target">The target.</param>
        void RemoveInternal(RouteTarget target)
        {
            AmsAddress containerNetAdr = new AmsAddress(target.NetId, AmsPort.SystemService);

            if (this.Sessions.IsOwnedBy(containerNetAdr, this))
            {
                this.Sessions.CloseSession(containerNetAdr);
            }

            RouteNode node = (RouteNode)this._nodeDict[containerNetAdr];
            // Children are copied to an array first, because removing nodes while enumerating the
            // Nodes collection is not allowed.
            TreeNode[] childNodes = new TreeNode[node.Nodes.Count];
            node.Nodes.CopyTo(childNodes, 0);
            foreach (TreeNode plcNode in childNodes)
            {
                this.RemoveInternal(plcNode);
                node.Nodes.Remove(plcNode);
            }
            this.treeView1.Nodes.Remove(node);

            this._nodeDict.Remove(containerNetAdr);
            this._routeRTS.Remove(target);

            // The target is also dropped from the local route snapshot, so it no longer offers the
            // ADS ping menu or gets sessions.
            this._localRoutes.Remove(target);
        }

        /// <summary>
        /// Adds the plc node.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="plcRuntimeSystem">The plc runtime system.</param>
        /// <returns></returns>
        PlcNode AddPlcNode(RouteNode node, PlcRuntime plcRuntimeSystem)
        {
            PlcNode plcNode = null;

            PlcInfo plcInfo = new PlcInfo(node.Address.NetId, plcRuntimeSystem);

            // A null filter means no filtering; with a filter the runtime is matched by net id and
            // runtime number.
            if (this._runtimeFilter == null || this._runtimeFilter.Contains(plcInfo))
            {
                plcNode = new PlcNode(node.Route.NetId, plcRuntimeSystem);
                this._nodeDict.Add(plcNode.Address, plcNode);
                node.Nodes.Add(plcNode);

                this.Update(plcNode);
            }

            return plcNode;
        }

        /// <summary>
        /// Removes the internal.
        /// </summary>
        /// <param name="plcNode">The plc node.</param>
        void RemoveInternal(PlcNode plcNode)
        {
            // Task notifications and the dictionary entry are removed; the caller detaches the
            // node from the tree.
            foreach (TreeNode child in plcNode.Nodes)
            {
                TaskNode task = child as TaskNode;
                if (task != null && this._taskInfoDict.ContainsKey(task.Address))
                {
                    this.unregisterTaskInfoRead(task);
                }
            }
            AmsAddress adr = plcNode.Address;
            this._nodeDict.Remove(adr);
        }

        /// <summary>
        /// Updates the specified node.
        /// </summary>
        /// <param name="plcNode">The node.</param>
        void Update(PlcNode plcNode)
        {
            // In Both mode a runtime without a session falls back to placeholder data instead of
            // querying the device.
            if (this._mode == OnlineOfflineMode.Offline ||
                (this._mode == OnlineOfflineMode.Both &&
                 !Sessions.Contains(plcNode.Address))
               )
            {
                this.UpdateOffline(plcNode);
            }
            else
            {
                this.UpdateOnline(plcNode);
            }
        }

        /// <summary>
        /// Updates the online.
        /// </summary>
        /// <param name="node">The node.</param>
        void UpdateOnline(PlcNode node)
        {
            StateInfo state = new StateInfo();
            AdsPlcInfo plcData = new AdsPlcInfo();

            // Symbols are only read in Run state; in any other state only the state is shown and
            // the node keeps its task children.
            state = this.Sessions.GetCurrentState(node.Address);
            plcData = new AdsPlcInfo();
            if (state.AdsState == AdsState.Run)
            {
                plcData = this.readPlcData(node.Address);

                updateInternal(node, state.AdsState, plcData.ProjectName);
                if (this._showTasks == true)
                {
                    // Task nodes are rebuilt on every refresh, so their notifications are deleted
                    // first; otherwise registering the same task address again would throw on the
                    // duplicate key.
                    foreach (TaskNode task in node.Nodes)
                    {
                        this.unregisterTaskInfoRead(task);
                    }
                    node.Nodes.Clear();
                    for (int i = 0; i < plcData.NumberOfTasks; i++)
                    {
                        // Task ids start at 1 to match the 1-based .SystemTaskInfoArr indices read
                        // in readPlcData, while TaskInfos is 0-based.
                        TaskNode task = new TaskNode(node.NetId, node.RuntimeSystem, i + 1, plcData.TaskInfos[i]);
                        node.Nodes.Add(task);

                        this.registerTaskInfoRead(task);

                        this.Update(task);
                    }
                }
                else
                {
                    foreach (TaskNode task in node.Nodes)
                    {
                        this.unregisterTaskInfoRead(task);
                    }
                    node.Nodes.Clear();
                }
            }
            else
            {
                updateInternal(node, state.AdsState, plcData.ProjectName);
            }
        }

        /// <summary>
        /// Updates the offline.
        /// </summary>
        /// <param name="node">The node.</param>
        void UpdateOffline(PlcNode node)
        {
            StateInfo state = new StateInfo();
            AdsPlcInfo plcData = new AdsPlcInfo();

            // Task nodes are always dropped here; no notifications exist for them in offline data,
            // so none need deleting.
            node.Nodes.Clear();

            // Placeholder data: one task named MAIN with cycle time 10 and priority 0, shown under
            // the project name "Unknown".
            plcData.NumberOfTasks = 1;
            plcData.ProjectName = "Unknown";
            plcData.TaskInfos = new List<AdsTaskInfo>();

            // A new StateInfo carries the default AdsState, which picks the icon and text of a
            // node that was never queried.
            updateInternal(node, state.AdsState, plcData.ProjectName);

            if (this._showTasks == true)
            {
                AdsTaskInfo taskInfo = new AdsTaskInfo();
                taskInfo.CycleTime = 10;
                taskInfo.Priority = 0;
                taskInfo.TaskName = "MAIN";
                plcData.TaskInfos.Add(taskInfo);

                TaskNode task = new TaskNode(node.NetId, node.RuntimeSystem, 1, plcData.TaskInfos[0]);
                node.Nodes.Add(task);

                this.Update(task);
            }
        }

        /// <summary>
        /// Updates the internal.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="state">The state.</param>
        /// <param name="projectName">Name of the project.</param>
        void updateInternal(PlcNode node, AdsState state, string projectName)
        {
            node.ImageIndex = this.iconManager.GetImageIndexPlc(state);
            node.SelectedImageIndex = node.ImageIndex;

            if (state == AdsState.Run)
            {
                // For example runtime 1 in Run shows its runtime name followed by "(Project:
                // name)"; any other state shows "(State: name)" instead.
                node.Text = string.Format(CultureInfo.CurrentCulture, "{0} (Project: {1})", node.RuntimeSystem.ToString(), projectName);
            }
            else
            {
                node.Text = string.Format(CultureInfo.CurrentCulture, "{0} (State: {1})", node.RuntimeSystem.ToString(), state.ToString());
            }
        }

        /// <summary>
        /// Updates the specified node.
        /// </summary>
        /// <param name="node">The node.</param>
        void Update(RouteNode node)
        {
            bool reachable = this.systemService.IsReachable(node.Route);
            bool online = this.systemService.IsOnline(node.Route);

            // An unreachable route gets the third flag set so the icon manager can mark it
            // separately from a reachable offline one.
            node.ImageIndex = this.iconManager.GetImageIndexDevice(reachable, online, !reachable);
            node.SelectedImageIndex = node.ImageIndex;
        }

        /// <summary>
        /// Updates the specified task node.
        /// </summary>
        /// <param name="taskNode">The task node.</param>
        void Update(TaskNode taskNode)
        {
            taskNode.ImageIndex = this.iconManager.GetImageIndexTask();
            taskNode.SelectedImageIndex = taskNode.ImageIndex;

            // Shows for example "MAIN (Cycle:10, Prio:0)" for the offline placeholder task.
            taskNode.Text = string.Format(CultureInfo.CurrentCulture,
                                          "{0} (Cycle:{1}, Prio:{2})",
                                          taskNode.TaskName, taskNode.CycleTime.ToString(), taskNode.Priority.ToString());
        }

        /// <summary>
        /// Delegate for updating.
        /// </summary>
        private delegate void updateDelegate(AmsAddress address);

        /// <summary>
        /// Updates the specified address.
        /// </summary>
        /// <param name="address">The address.</param>
        void Update(AmsAddress address)
        {
            // Invoke blocks the calling thread until the UI thread has refreshed the node.
            if (this.InvokeRequired)
            {
                updateDelegate refreshMethod = new updateDelegate(this.Update);
                this.Invoke(refreshMethod, address);
                return;
            }

            // Addresses without a node, such as task addresses or sessions of other owners, are
            // ignored.
            if (this._nodeDict.ContainsKey(address))
            {
                TreeNode node = this._nodeDict[address];

                if (node is PlcNode)
                {
                    this.Update((PlcNode)node);
                    return;
                }
                if (node is RouteNode)
                {
                    this.Update((RouteNode)node);
                    return;
                }
            }
        }

        /// <summary>
        /// Gets the selected node.
        /// </summary>
        /// <value>The selected node.</value>
        public PlcSystemsNode SelectedNode 
        {
            get
            {
                // Throws InvalidCastException if a selected node is not a PlcSystemsNode; returns
                // null when nothing is selected.
                return (PlcSystemsNode)this.treeView1.SelectedNode;
            }
        }

        /// <summary>
        /// Gets or sets the selected address.
        /// </summary>
        /// <value>The selected address.</value>
        public AmsAddress SelectedAddress 
        {
            get
            {
                TreeNode node = this.treeView1.SelectedNode;
                if (node is PlcNode)
                {
                    return ((PlcNode)node).Address;
                }
                if (node is RouteNode)
                {
                    return ((RouteNode)node).Address;
                }
                // A task node reports the address of its parent PLC, since the task shares that
                // runtime's session.
                if (node is TaskNode)
                {
                    return ((PlcNode)((TaskNode)node).Parent).Address;
                }
                return null;
            }
            set
            {
                // Throws KeyNotFoundException for an address without a node, including task
                // addresses.
                if (value != null)
                    this.treeView1.SelectedNode = this._nodeDict[value];
                else
                    this.treeView1.SelectedNode = null;
            }
        }

        public RouteTarget SelectedRoute 
        {
            get
            {
                PlcSystemsNode selected = this.SelectedNode;
                if (selected != null)
                {
                    return selected.Route;
                }

                return null;
            }
        }

        /// <summary>
        /// Occurs when [selection changed].
        /// </summary>
        public event EventHandler SelectionChanged;
        /// <summary>
        /// Called when [selection changed].
        /// </summary>
        protected void OnSelectionChanged()
        {
            if (SelectionChanged != null)
            {
                SelectionChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Handles the AfterSelect event of the treeView1 control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TreeViewEventArgs"/> instance containing the event data.</param>
        void treeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            OnSelectionChanged();
        }

        /// <summary>
        /// Begins the add targets.
        /// </summary>
        /// <param name="routeTargetCollection">The route target collection.</param>
        public void AddSystems(RouteTargetCollection routeTargetCollection)
        {
            // Connections first: Add reads the runtime count that addConnection stores.
            this.addConnections(routeTargetCollection);

            this.AddInternal(routeTargetCollection);
        }

        /// <summary>
        /// Begins the remove targets.
        /// </summary>
        /// <param name="routeTargetCollection">The route target collection.</param>
        public void RemoveSystems(RouteTargetCollection routeTargetCollection)
        {
            // RemoveInternal drops the runtime counts that removeConnections still reads.
            Dictionary<RouteTarget, int> runtimeCounts = new Dictionary<RouteTarget, int>(this._routeRTS);
            this.RemoveInternal(routeTargetCollection);
            this._routeRTS = runtimeCounts;

            this.removeConnections(routeTargetCollection);
        }

        /// <summary>
        /// Begins the change targets.
        /// </summary>
        /// <param name="routeTargetCollection">The route target collection.</param>
        public void ChangeSystems(RouteTargetCollection routeTargetCollection)
        {
            // Always throws; callers cannot change targets through this control.
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Registers the task info read.
        /// </summary>
        /// <param name="task">The task.</param>
        void registerTaskInfoRead(TaskNode task)
        {
            AdsSession session = this.Sessions[task.Address];
            AdsConnection client = session.Connection;

            int handle;
            // Notification on change of the task's info element, with 200 as cycle time and 0 as
            // maximum delay; the task node is passed as user data so the handler knows which node
            // to update.
            handle = client.AddDeviceNotificationEx(
                                        string.Format(CultureInfo.InvariantCulture, ".SystemTaskInfoArr[{0}]", task.TaskId),
                                        AdsTransMode.OnChange,
                                        200,
                                        0,
                                        task,
                                        typeof(TaskInfoData));
            // The handler is attached once per registered task, so the same connection can hold it
            // several times; unregistering removes one copy.
            client.AdsNotificationEx += new AdsNotificationExEventHandler(client_AdsNotificationEx);
            TaskEntry entry;
            entry.handle = handle;
            entry.data = new TaskInfoData();
            // Throws ArgumentException if this task address already has a notification.
            this._taskInfoDict.Add(task.Address, entry);
        }

        /// <summary>
        /// Unregister the task info read.
        /// </summary>
        /// <param name="task">The task.</param>
        void unregisterTaskInfoRead(TaskNode task)
        {
            AdsSession session = this.Sessions[task.Address];
            AdsConnection client = session.Connection;

            // Throws KeyNotFoundException if the task was never registered.
            TaskEntry entry = this._taskInfoDict[task.Address];

            client.DeleteDeviceNotification(entry.handle);
            client.AdsNotificationEx -= new AdsNotificationExEventHandler(client_AdsNotificationEx);
            this._taskInfoDict.Remove(task.Address);
        }

        /// <summary>
        /// Handles the AdsNotificationEx event of the client control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TwinCAT.Ads.AdsNotificationExEventArgs"/> instance containing the event data.</param>
        void client_AdsNotificationEx(object sender, AdsNotificationExEventArgs e)
        {
            // Notifications can arrive on ADS threads; they are handled on the UI thread, which
            // also registers and unregisters tasks and owns the tree nodes.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new AdsNotificationExEventHandler(this.client_AdsNotificationEx), sender, e);
                return;
            }

            // The user data given at registration identifies the node; the value arrives already
            // converted to TaskInfoData.
            TaskNode node = (TaskNode)e.UserData;
            TaskInfoData data = (TaskInfoData)e.Value;
            // Access to the shared dictionary is serialised on this control.
            lock (this)
            {
                // TaskEntry is a struct, so this is a copy of the dictionary entry.
                TaskEntry currentEntry;
                if (!this._taskInfoDict.TryGetValue(node.Address, out currentEntry))
                {
                    // The task was unregistered while the notification was queued.
                    return;
                }

                currentEntry.data = data;
                node.ToolTipText = string.Format(CultureInfo.CurrentCulture, "Last execution time: {0} ms; CycleCount: {1}",
                                                 data.lastExecTime, data.cycleCount);
            }
        }

        /// <summary>
        /// Reads the plc data.
        /// </summary>
        /// <param name="address">The address.</param>
        /// <returns></returns>
        AdsPlcInfo readPlcData(AmsAddress address)
        {
            AdsPlcInfo plcInfo = new AdsPlcInfo();

            // Keeps the session owned by this control for the duration of the reads.
            using (new OwnedSessionAdder(address, this))
            {
                // Any read failure is swallowed, so callers get whatever fields were filled before
                // the failure; ProjectName may then be null.
                try
                {
                    AdsConnection connection = null;
                    AdsSession session = this.Sessions[address];
                    connection = session.Connection;
                    connection = session.Connection;

                    plcInfo.ProjectName = (string)connection.ReadSymbol(".SystemInfo.projectName", typeof(string), false);
                    plcInfo.NumberOfTasks = (byte)connection.ReadSymbol(".SystemInfo.numberOfTasks", typeof(byte), false);

                    List<AdsTaskInfo> taskInfos = new List<AdsTaskInfo>();
                    plcInfo.TaskInfos = taskInfos;

                    // Task info array elements are read with 1-based indices, 1 up to the reported
                    // task count.
                    for (int i = 1; i <= plcInfo.NumberOfTasks; i++)
                    {
                        AdsTaskInfo taskInfo = new AdsTaskInfo();
                        taskInfos.Add(taskInfo);

                        taskInfo.TaskName = (string)connection.ReadSymbol(String.Format(CultureInfo.InvariantCulture, ".SystemTaskInfoArr[{0}].taskName", i.ToString()), typeof(string), false);
                        // The boxed value is a uint and must be unboxed as uint before converting
                        // to int; casting the box straight to int throws InvalidCastException.
                        taskInfo.CycleTime = (int)(uint)connection.ReadSymbol(String.Format(CultureInfo.InvariantCulture, ".SystemTaskInfoArr[{0}].cycleTime", i.ToString()), typeof(uint), false);
                        taskInfo.Priority = (byte)connection.ReadSymbol(String.Format(CultureInfo.InvariantCulture, ".SystemTaskInfoArr[{0}].priority", i.ToString()), typeof(byte), false);
                    }
                }
                catch (Exception)
                {
                    // Only the task infos read so far are counted, so TaskInfos covers NumberOfTasks.
                    if (plcInfo.TaskInfos != null)
                    {
                        plcInfo.NumberOfTasks = (byte)plcInfo.TaskInfos.Count;
                    }
                }
            }

            return plcInfo;
        }

        /// <summary>
        /// Handles the MouseDown event of the treeView1 control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseEventArgs"/> instance containing the event data.</param>
        void treeView1_MouseDown(object sender, MouseEventArgs e)
        {
            Point p = new Point(e.X, e.Y);

            if (e.Button == MouseButtons.Right)
            {
                // The menu is for the currently selected node, not necessarily the node under the
                // cursor.
                ContextMenuStrip cm = this.GetContextMenuStrip(this.SelectedNode);
                if (cm != null)
                {
                    // The tree fills the control from its origin, so tree coordinates serve as
                    // control coordinates here.
                    cm.Show(this, p);
                }
            }
        }

        /// <summary>
        /// Gets the context menu strip.
        /// </summary>
        /// <param name="selected">The selected.</param>
        /// <returns></returns>
        protected ContextMenuStrip GetContextMenuStrip(PlcSystemsNode selected)
        {
            // A strip is always returned, even with no items, so callers always get a non-null
            // menu.
            ContextMenuStrip strip = new ContextMenuStrip();
            strip.ImageList = this.iconManager.ContextMenuImageList;

            this.OnAddContextMenu(selected, strip);

            return strip;
        }

        /// <summary>
        /// Called when [add context menu].
        /// </summary>
        /// <param name="selected">The selected.</param>
        /// <param name="strip">The strip.</param>
        protected virtual void OnAddContextMenu(PlcSystemsNode selected, ContextMenuStrip strip)
        {
            if (selected is RouteNode)
            {
                RouteTarget target = ((RouteNode)this.SelectedNode).Route;

                ToolStripMenuItem pingMenu = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_Ping_ContextMenu);
                pingMenu.Click += new EventHandler(ping_Click);
                pingMenu.ImageIndex = this.iconManager.GetContextImageIndex("RouteTargetSimpleListView.Ping.ContextMenu");
                strip.Items.Add(pingMenu);

                // ADS ping is only offered where a route exists or the target is local, the same
                // rule used for opening sessions.
                if (target.IsLocal || this._localRoutes.Contains(target))
                {
                    ToolStripMenuItem adsPingMenu = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_AdsPing_ContextMenu);
                    adsPingMenu.Click += new EventHandler(adsPing_Click);
                    adsPingMenu.ImageIndex = this.iconManager.GetContextImageIndex("RouteTargetSimpleListView.AdsPing.ContextMenu");
                    strip.Items.Add(adsPingMenu);
                }

                strip.Items.Add(new ToolStripSeparator());

                ToolStripMenuItem webMenu = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_Browse_ContextMenu);
                webMenu.Click += new EventHandler(webAccess_Click);
                webMenu.ImageIndex = this.iconManager.GetContextImageIndex("RouteTargetSimpleListView.Browse.ContextMenu");
                strip.Items.Add(webMenu);
            }
        }

        /// <summary>
        /// Pings the specified target.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void ping_Click(object sender, EventArgs e)
        {
            try
            {
                using (new HourGlass())
                {
                    RouteTarget target = this.SelectedNode.Route;
                    PingCommand command = new PingCommand(target, PingStrategy.IP, new SystemServiceContext(systemService));

                    // Finishes asynchronously; the handler reports the result and disposes the
                    // command.
                    command.ProcessingFinished += new EventHandler<TwinCAT.Core.ProcessingFinishedEventArgs>(pingCommand_ExecuteFinished);

                    command.BeginExecute(null, new NullProgress(this.systemService.PlugInManager));
                }
            }
            catch (Exception exc)
            {
                Report.ReportError(exc);
            }
        }

        /// <summary>
        /// Handles the Click event of the adsPing control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void adsPing_Click(object sender, EventArgs e)
        {
            try
            {
                using (new HourGlass())
                {
                    RouteTarget target = this.SelectedNode.Route;
                    PingCommand command = new PingCommand(target, PingStrategy.Ads, new SystemServiceContext(systemService));

                    command.ProcessingFinished += new EventHandler<ProcessingFinishedEventArgs>(pingCommand_ExecuteFinished);

                    command.BeginExecute(null, new NullProgress(this.serviceContainer));
                }
            }
            catch (Exception exc)
            {
                Report.ReportError(exc);
            }
        }

        /// <summary>
        /// Handles the ProcessingFinished event of the pingCommand control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="TwinCAT.Core.ProcessingFinishedEventArgs"/> instance containing the event data.</param>
        void pingCommand_ExecuteFinished(object sender, ProcessingFinishedEventArgs e)
        {
            // Only asynchronously executed commands are expected here; other event args would
            // throw InvalidCastException.
            AsyncProcessingFinishedEventArgs args = (AsyncProcessingFinishedEventArgs)e;
            PingCommand command = (PingCommand)(args).AsyncCommand;
            if (e.Result == CommandResult.Succeeded)
            {
                string message = command.ResultMessage;
                this.messageService.AddMessage(message, MessageType.Info);
            }
            else
            {
                string message = command.ResultMessage;
                // Falls back to the exception message, then to a fixed text, so an error message
                // is never empty.
                if (message == null || message == string.Empty)
                {
                    if (command.Exception != null)
                    {
                        message = command.Exception.Message;
                    }
                    else
                    {
                        message = "Unknown Error";
                    }
                }
                this.messageService.AddMessage(message, MessageType.Error);
            }

            // The command is disposed here because BeginExecute returned before it finished.
            args.AsyncCommand.Dispose();
        }

        /// <summary>
        /// Handles the Click event of the webAccess control.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        void webAccess_Click(object sender, EventArgs e)
        {
            try
            {
                using (new HourGlass())
                {
                    TwinCAT.Utilities.StartWebAccessCommand command = new TwinCAT.Utilities.StartWebAccessCommand((ConfiguredRoute)this.SelectedNode.Route, true, new SystemServiceContext(systemService));
                    command.Execute(new NullProgress());
                }
            }
            catch (ErrorException exc)
            {
                Report.ReportError(exc);
            }
        }

        /// <summary>
        /// Selects the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        public void Select(PlcInfo value)
        {
            foreach (PlcSystemsNode node in this._nodeDict.Values)
            {
                if (node is PlcNode)
                {
                    PlcNode plcNode = (PlcNode)node;
                    // Comparison uses the PlcInfo equality operator; the first matching node is
                    // selected.
                    if (plcNode.PlcInfo == value)
                    {
                        this.treeView1.SelectedNode = plcNode;
                        return;
                    }
                }
            }

            // Thrown when no PLC node matches, including runtimes hidden by the filter.
            throw new ArgumentException();
        }

        /// <summary>
        /// Gets the state of the address.
        /// </summary>
        /// <param name="selectedAddress">The selected address.</param>
        /// <returns></returns>
        public StateInfo GetState(AmsAddress selectedAddress)
        {
            return this.Sessions.GetCurrentState(selectedAddress);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            treeView1 = new System.Windows.Forms.TreeView();
            this.SuspendLayout();
            // 
            // treeView1
            // 
            this.treeView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView1.Location = new System.Drawing.Point(0, 0);
            this.treeView1.Name = "treeView1";
            this.treeView1.ShowNodeToolTips = true;
            this.treeView1.Size = new System.Drawing.Size(352, 243);
            this.treeView1.TabIndex = 0;
            this.treeView1.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeView1_AfterSelect);
            // 
            // PlcSystemsTreeView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.treeView1);
            this.Name = "PlcSystemsTreeView";
            this.Size = new System.Drawing.Size(352, 243);
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Notification handle and last received task data for one task address.
        /// </summary>
        struct TaskEntry
        {
            public int handle;
            public TaskInfoData data;
        }

    }
}
