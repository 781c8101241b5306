/*
 * Shows the local system and all current routes with their live ADS state. It owns a
 * DeviceStateController, which every RemoteSystemItem uses as its state observer. register(true)
 * creates the controller and subscribes to its events and to the heartbeat service;
 * register(false) stops and releases them. Registration happens at run-time construction and
 * whenever the system service reaches Running, and is undone on other service states and on
 * dispose. Adding, removing and clearing targets keep the controller's NetId set in step with the
 * list. Controller state changes are marshalled to the UI thread and refresh the affected items.
 * Heartbeat route changes update matching targets in place.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.ServiceProcess;
using TwinCAT.TypeSystem;
using System.Diagnostics;
using TwinCAT.SystemService.Services;
using TwinCAT.Management;
using TwinCAT.Ads;
using TwinCAT.Core;

namespace TwinCAT.SystemService.UI
{
    #region System State -> Local And Remote Devices

    /// <summary>
    /// System state list view. Displays the TwinCAT system's state.
    /// </summary>
    public class SystemStateListView : LocalRouteTargetsListView
    {
        #region Fields

        /// <summary>
        /// Static, so every instance reports the same default column mask through
        /// OnGetDefaultColumnMask.
        /// </summary>
        private static RouteTargetColumnFlags columnFlagsDefault = RouteTargetColumnFlags.MaskRouteStates;
        private HeartbeatService _heartbeatService;
        private DeviceStateController _deviceController;
        /// <summary>
        /// Guards register so the controller is created once and released once, however often it is
        /// called.
        /// </summary>
        private bool _registered = false;
        private RouteTargetsColumnHeader columnState;

        #endregion // Fields

        #region Ctor

        /// <summary>
        /// Initializes a new instance of <see cref="SystemStateListView"/>.
        /// </summary>
        public SystemStateListView()
        {
            base.AllowPing = true;
            base.AllowPlcBrowsing = true;
            base.AllowRemoteCommands = true;
            base.AllowRemoteCommandsEdit = true;
            base.AllowRemoteDesktop = true;
            base.AllowRemoteShutdown = true;
            base.AllowRouteAssignment = true;
            // Goes through this class's own property, which forwards to the context menu handler.
            this.AllowTargetControl = true;
            base.AllowWebConfig = true;

            if (!TwinCAT.Utilities.UI.DesignModeEvaluator.DesignMode)
            {
                this.SmallImageList = this.iconManager.SmallSystemModeImageList;
                // Registration creates the state controller the items read; it runs only at run
                // time, so the designer opens no connections. Each route added below is watched.
                this.register(true);
                RouteTargetCollection currentRoutes = systemService.ActualRoutesInternal;

                // The local route is added to the collection before AddRange, so the local system
                // is listed together with the routes.
                currentRoutes.Add(RegisteredRoute.Local);
                base.AddRange(currentRoutes);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unregisters before base disposal, so the controller is stopped, unsubscribed and
                // disposed and the heartbeat handler is detached.
                register(false);
            }
            base.Dispose(disposing);
        }

        #endregion // Ctor

        #region Overrides

        protected override RouteTargetColumnFlags OnGetDefaultColumnMask()
        {
            return columnFlagsDefault;
        }
        private void _heartbeatService_TargetSystemsChanged(object sender, RoutesChangedArgs e)
        {
            // Heartbeat events are handed to the UI thread with BeginInvoke, which queues the call
            // and returns without waiting for it.
            Action<RoutesChangedArgs> action = (args) => this.OnTargetSystemsChanged(args);

            this.BeginInvoke(action, e);
        }

        /// <summary>
        /// Handles only the Changed and Added reasons. Every listed route equal to a changed target
        /// takes that target's data through Align and has its item refreshed, so the work grows
        /// with changed targets times listed routes.
        /// </summary>
        protected virtual void OnTargetSystemsChanged(RoutesChangedArgs e)
        {
            if (e.Reason == RouteTargetChangedReason.Changed
                || e.Reason == RouteTargetChangedReason.Added)
            {
                foreach (RouteTarget changed in e.ChangedTargets)
                {
                    foreach (RouteTarget target in this.routes.Routes)
                    {
                        if (target.Equals(changed))
                        {
                            target.Align(changed);
                            RefreshItem(target);
                        }
                    }
                }
            }
        }

        protected override void OnLocalSystemStateChanged()
        {
            base.OnLocalSystemStateChanged();
            // The controller is started only when the system service reports itself online.
            if (systemService.IsOnline())
            {
                this.StartDeviceController();
            }
        }
        protected override void OnServiceStatusChanged(ServiceStatusChangedEventArgs e)
        {
            base.OnServiceStatusChanged(e);
            // On Running the list is rebuilt: Clear empties the controller through OnClear, and
            // AddRange re-adds each NetId through OnAddTarget.
            if (e.NewState == ServiceControllerStatus.Running)
            {
                // Registered first, so the items created below read the new state controller.
                this.register(true);
                RouteTargetCollection currentRoutes = systemService.ActualRoutesInternal;

                this.Clear();
                base.AddRange(currentRoutes);
            }
            else
            {
                // Any state other than Running stops and releases the controller and the heartbeat
                // subscription.
                this.register(false);
            }
        }

        protected override void OnActualRoutesChanged(RoutesChangedArgs e)
        {
            // Added and Removed update the list before the base class runs; any other reason goes
            // only to the base class.
            switch (e.Reason)
            {
                case RouteTargetChangedReason.Added:
                    {
                        base.AddRange(e.ChangedTargets);
                    }
                    break;
                case RouteTargetChangedReason.Removed:
                    {
                        base.RemoveRange(e.ChangedTargets);
                    }
                    break;
            }

            base.OnActualRoutesChanged(e);
        }

        protected override void OnAddTarget(RouteTarget target)
        {
            if (_registered)
            {
                // Only the address's NetId is used. The Contains check keeps each NetId once in
                // the controller, even if a target is added twice.
                AmsAddress address = new AmsAddress(target.NetId, AmsPort.SystemService);
                if (!_deviceController.Contains(address.NetId))
                {
                    // Targets added while unregistered are not watched until a later registration
                    // seeds the controller from base.Routes.
                    _deviceController.Add(address.NetId);
                }
            }
            base.OnAddTarget(target);
        }
        protected override bool OnRemoveTarget(RouteTarget target)
        {
            if (_registered)
            {
                // The NetId leaves the controller before the base class removes the item.
                bool rem = _deviceController.Remove(target.NetId);
            }
            return base.OnRemoveTarget(target);
        }
        protected override void OnClear()
        {
            // Empties the controller's NetId set before the items are cleared.
            this._deviceController.Clear();

            base.OnClear();
        }
        #endregion // Overrides

        #region Implementation

        private void register(bool register)
        {
            if (register && !_registered)
            {
                // The new controller is seeded with the NetIds of the routes already listed,
                // updates itself automatically at the observer's default rate and is started below
                // only if the system is online.
                _deviceController = new DeviceStateController(base.Routes.ToNetIds(), DeviceStateUpdateMode.Automatic, DeviceStateObserver.DefaultUpdateRate);
                _deviceController.DeviceStateChanged += new EventHandler<DeviceStateChangedEventArgs>(_deviceController_DeviceStateChanged);

                // Looked up by service name; if none is found, route changes from heartbeats are
                // simply not tracked.
                _heartbeatService = (HeartbeatService)this.LookupService("TwinCAT.SystemService.HeartbeatService");
                if (_heartbeatService != null)
                {
                    _heartbeatService.FoundRoutesChanged += new EventHandler<RoutesChangedArgs>(_heartbeatService_TargetSystemsChanged);
                }

                if (systemService.IsOnline())
                {
                    this.StartDeviceController();
                }
                // Set last, so a second register(true) does nothing.
                _registered = true;
            }
            else
            {
                if (_registered)
                {
                    this.StopDeviceController();

                    if (_deviceController != null)
                    {
                        _deviceController.Stop();
                        _deviceController.DeviceStateChanged -= new EventHandler<DeviceStateChangedEventArgs>(_deviceController_DeviceStateChanged);
                        _deviceController.Dispose();
                    }

                    if (_heartbeatService != null)
                    {
                        _heartbeatService.FoundRoutesChanged -= new EventHandler<RoutesChangedArgs>(_heartbeatService_TargetSystemsChanged);
                    }

                    _registered = false;
                }
            }
        }

        private void StartDeviceController()
        {
            _deviceController.Start();
        }
        private void StopDeviceController()
        {
            if (_deviceController != null)
            {
                _deviceController.Stop();
            }
        }

        void _deviceController_DeviceStateChanged(object sender, DeviceStateChangedEventArgs e)
        {
            // A call from another thread is re-posted to the UI thread with the same arguments and
            // handled there on the next pass.
            if (this.InvokeRequired)
            {
                EventHandler<DeviceStateChangedEventArgs> action = _deviceController_DeviceStateChanged;
                this.BeginInvoke(action, sender, e);
            }
            else
            {
                try
                {
                    // Collects the address of every device whose state changed, so only those
                    // items are refreshed.
                    List<AmsAddress> addresses = new List<AmsAddress>();

                    foreach (DeviceStateInfo stateinfo in e.DeviceInfos)
                    {
                        addresses.Add(stateinfo.Address);
                    }
                    this.RefreshItems(addresses);
                }
                catch (System.Exception)
                {
                    // An exception during the refresh stops the debugger in debug builds and is
                    // swallowed in release builds, where Debug.Assert is removed.
                    Debug.Assert(false);
                }
            }
        }

        protected override RouteTargetItem OnCreateListItem(RouteTarget target)
        {
            // Items take the current controller. RemoteSystemItem throws ArgumentNullException if
            // none has been created yet, which is why registration comes before AddRange.
            RemoteSystemItem remoteSystemItem = new RemoteSystemItem(target, _deviceController, this);
            return remoteSystemItem;
        }

        public DeviceStateController DeviceController
        {
            get { return this._deviceController; }
        }

        protected override List<RouteTargetsColumnHeader> CreateColumns()
        {
            var list = base.CreateColumns();

            // When active, the state column is inserted at position 1 and sorts by state name in
            // ascending order.
            if((this.ColumnsActivated & RouteTargetColumnFlags.SystemState) > 0)
            {
                this.columnState = new RouteTargetsColumnHeader();
                this.columnState.Text = Properties.Resources.LocalSystemStateListView_ColumnState_Text;
                this.columnState.Sorter = new AscendingAdsStateSorter();
                list.Insert(1, this.columnState);
            }
            return list;
        }

        /// <summary>
        /// Gets or sets a flag that determines if this instance will allow target control via SOLLAVEL Engineering.
        /// </summary>
        /// <value>It will allow target control, if its true, otherwise its false.</value>
        [System.ComponentModel.Description("Gets or sets a flag that determines whether this component will allow to target control via SOLLAVEL Engineering.")]
        public bool AllowTargetControl
        {
            get
            {
                // Has no storage of its own; the value lives in the context menu handler.
                return this.contextMenuHandler.AllowTargetControl;
            }
            set
            {
                this.contextMenuHandler.AllowTargetControl = value;
            }
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Name = "SystemStateListView";
            this.Size = new System.Drawing.Size(620, 429);
            this.ResumeLayout(false);
        }
        #endregion // Implementation
    }

    #endregion // System State -> Local And Remote Devices
}
