/*
 * Shows route target systems as rows of a WinForms ListView hosted in a user control. Each
 * RouteTarget gets one or more RouteTargetItem rows, and the routes collection stays in step with
 * the list's Items. Targets come in through Add, AddRange or the Routes setter and must match the
 * target context's NetId. When the system service reports route or device-state changes, existing
 * rows are refreshed on the GUI thread. Columns are built once in OnLoad from the ColumnsActivated
 * flags, and selection can be read or written as items, targets or NetIds. Mouse, double-click and
 * key input become context menus, column sorting and the SelectedItemsChanged,
 * RoutesSelectionEntered and RoutesSelectionEscaped events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using TwinCAT.Management;
using TwinCAT.Services;
using TwinCAT.Ads;
using TwinCAT.SystemService;
using TwinCAT.SystemService.Services;
using TwinCAT.SystemService.Commands;
using TwinCAT.Security;
using TwinCAT.PlugInFramework;
using TwinCAT.Utilities;
using TwinCAT.Utilities.UI;
using TwinCAT.Core;

namespace TwinCAT.SystemService.UI
{
    using SortOrder = System.Windows.Forms.SortOrder;
    /// <summary>
    /// List view that displays route target systems.
    /// </summary>
    public class RouteTargetsSimpleListView : SystemServiceBaseControl, IUIRouteRegistrar
    {
        /// <summary>
        /// Built from systemService inside the constructor's ProcessingMode block, so it stays null
        /// when that block is skipped.
        /// </summary>
        protected TwinCAT.SystemService.Commands.SystemServiceContext commandContext;
        /// <summary>
        /// Set by OnCreateColumns after the headers are added. AutoSizeColumns checks it because
        /// every header field is null until CreateColumns has run.
        /// </summary>
        protected bool columnsCreated;
        /// <summary>
        /// Holds the Allow* switches and fills the context menu. The constructor passes this
        /// control as both of its first two arguments, and TargetContext changes are forwarded to
        /// it.
        /// </summary>
        protected RouteTargetContextMenuHandler contextMenuHandler;
        private System.Windows.Forms.ListView listView1;
        /// <summary>
        /// CreateColumns creates all nine headers, even those left out of the list. AutoSizeColumns
        /// can therefore set every width without null checks once columnsCreated is true.
        /// </summary>
        private RouteTargetsColumnHeader nameHeader;
        private RouteTargetsColumnHeader netIDHeader;
        private RouteTargetsColumnHeader connectedHeader;
        private RouteTargetsColumnHeader registeredHeader;
        private RouteTargetsColumnHeader ipAddressHeader;
        private RouteTargetsColumnHeader addressHeader;
        private RouteTargetsColumnHeader hostNameHeader;
        private RouteTargetsColumnHeader versionHeader;
        private RouteTargetsColumnHeader osVersionHeader;
        /// <summary>
        /// Decides which optional columns CreateColumns adds. It is only assigned from
        /// OnGetDefaultColumnMask inside the constructor's ProcessingMode block, or through
        /// ColumnsActivated.
        /// </summary>
        protected RouteTargetColumnFlags columnFlags;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Uses the local system as the target context.
        /// </summary>
        public RouteTargetsSimpleListView()
            : this(RouteTarget.Local)
        {
        }

        /// <summary>
        /// The system whose routes are listed. OnAddTarget rejects any target whose Context differs
        /// from this NetId, and only a local context subscribes to service events.
        /// </summary>
        protected RouteTarget targetContext = RouteTarget.Local;
        /// <summary>
        /// Pairs each RouteTarget with its RouteTargetItem rows. Its indexer returns a collection,
        /// so one target may own several rows, and every lookup and refresh goes through it.
        /// </summary>
        protected RouteTargetItemCollection routes = new RouteTargetItemCollection();
        public RouteTargetsSimpleListView(RouteTarget targetContext)
        {
            this.targetContext = targetContext;
            // The handler is created before InitializeComponent, so the Allow* properties already
            // have a handler to forward to.
            this.contextMenuHandler = new RouteTargetContextMenuHandler(this, this, targetContext, iconManager);

            InitializeComponent();

            // Suppress in design mode.
            if (DesignModeEvaluator.ProcessingMode)
            {
                this.contextMenuHandler = new RouteTargetContextMenuHandler(this, this, targetContext, iconManager);

                this.commandContext = new SystemServiceContext(systemService);
                this.SmallImageList = iconManager.SmallImageList;

                // Context menu defaults: ping is offered, while PLC browsing, remote desktop and
                // web configuration are not.
                this.AllowPing = true;
                this.AllowPlcBrowsing = false;
                this.AllowRemoteDesktop = false;
                this.AllowWebConfig = false;

                // A virtual call from the constructor. A derived override runs before the derived
                // constructor body, so it must not depend on fields set there.
                this.columnFlags = OnGetDefaultColumnMask();
            }
        }

        /// <summary>
        /// Subscribes when the window handle exists. That way BeginInvoke in the handlers always
        /// has a handle to post to.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            if (DesignModeEvaluator.ProcessingMode)
            {
                // only listen to local events
                if (this.targetContext.IsLocal)
                {
                    // ActualRoutesChanged and RemoteSystemStateChanged are raised on the system
                    // service and may arrive on another thread. Both handlers marshal to the GUI
                    // thread.
                    systemService.ActualRoutesChanged += new EventHandler<RoutesChangedArgs>(this.SystemService_ActualRoutesChanged);
                    systemService.RemoteSystemStateChanged += new EventHandler<DeviceStateChangedEventArgs>(this.SystemService_RemoteSystemStateChanged);
                }
            }

            base.OnHandleCreated(e);
        }

        /// <summary>
        /// Unsubscribes on every handle destruction. Because a recreated handle subscribes again in
        /// OnHandleCreated, this pairing keeps the handlers from being attached twice. Removing
        /// through a new delegate works because delegates compare equal by target and method.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            systemService.ActualRoutesChanged -= new EventHandler<RoutesChangedArgs>(this.SystemService_ActualRoutesChanged);
            systemService.RemoteSystemStateChanged -= new EventHandler<DeviceStateChangedEventArgs>(this.SystemService_RemoteSystemStateChanged);

            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Runs OnRemoteSystemStateChanged on the GUI thread. BeginInvoke queues the call without
        /// blocking the service's thread.
        /// </summary>
        private void SystemService_RemoteSystemStateChanged(object sender, DeviceStateChangedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                Action<IList<DeviceStateInfo>> method = delegate(IList<DeviceStateInfo> devices) { this.OnRemoteSystemStateChanged(devices); };
                this.BeginInvoke(method, e.DeviceInfos); // Post the same call to the GUI thread.
            }
            else
            {
                this.OnRemoteSystemStateChanged(e.DeviceInfos);
            }
        }

        /// <summary>
        /// Refreshes only targets that are already listed. A device whose NetId the service cannot
        /// resolve, or that is not in this view, is ignored; no rows are added.
        /// </summary>
        protected virtual void OnRemoteSystemStateChanged(IList<DeviceStateInfo> devices)
        {
            foreach (var dev in devices)
            {
                // Maps the device's AMS NetId back to the service's RouteTarget instance. Update
                // then aligns the stored copy with it.
                RouteTarget target = systemService.LookupTarget(dev.Address.NetId);
                if (target != null && this.Contains(target))
                    this.Update(target);
            }
        }

        /// <summary>
        /// Same GUI-thread marshalling as the state handler, passing the whole event args through.
        /// </summary>
        private void SystemService_ActualRoutesChanged(object sender, RoutesChangedArgs e)
        {
            if (this.InvokeRequired)
            {
                Action<RoutesChangedArgs> method = delegate(RoutesChangedArgs args) { this.OnActualRoutesChanged(args); };
                this.BeginInvoke(method, e); // Post the same call to the GUI thread.
            }
            else
            {
                this.OnActualRoutesChanged(e);
            }
        }

        /// <summary>
        /// Called when the registered or actual set of routes / target systems changed.
        /// </summary>
        /// <param name="args"></param>
        protected virtual void OnActualRoutesChanged(RoutesChangedArgs args)
        {
            // Only refreshes rows already present. None of the RefreshItems overloads adds or
            // removes rows for new or dropped routes.
            this.RefreshItems(args.ChangedTargets);
        }




        /// <summary>
        /// Gets or sets the target context.
        /// </summary>
        /// <value>The target context.</value>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RouteTarget TargetContext
        {
            get { return this.targetContext; }
            set
            {
                // Rows already listed are not checked again against the new context, and service
                // subscriptions made at handle creation are not changed.
                this.targetContext = value;
                this.contextMenuHandler.TargetContext = value;
            }
        }


        private CommunicationService Communication
        {
            get
            {
                // Resolved on each access from the plug-in singleton rather than cached.
                return SingletonPlugIn<CommunicationService>.Instance;
            }
        }

        private AdsSessions Sessions
        {
            get
            {
                // Returns null when no CommunicationService plug-in instance exists, so callers
                // must check for null.
                var comm = this.Communication;
                if (comm != null)
                    return comm.Sessions;
                else
                    return null;
            }
        }

        private HeartbeatService HeartbeatService
        {
            get
            {
                return SingletonPlugIn<HeartbeatService>.Instance;
            }
        }

        /// <summary>
        /// Static, so it is shared by all instances. OnGetDefaultColumnMask returns it unless a
        /// subclass overrides that method.
        /// </summary>
        private static RouteTargetColumnFlags columnFlagsDefault = RouteTargetColumnFlags.MaskSimple;
        /// <summary>
        /// Gets the default column mask.
        /// </summary>
        /// <returns></returns>
        protected virtual RouteTargetColumnFlags OnGetDefaultColumnMask()
        {
            return columnFlagsDefault;
        }

        /// <summary>
        /// Creates the columns and raises the Load event.
        /// </summary>
        /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
        protected override void OnLoad(EventArgs e)
        {
            // Columns are built before base.OnLoad raises Load, so Load handlers already see them.
            // Because OnLoad runs once, flags changed afterwards do not rebuild the columns.
            this.OnCreateColumns();

            base.OnLoad(e);
        }

        /// <summary>
        /// Gets or sets the available routes.
        /// </summary>
        /// <value>The Twincat routes.</value>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public virtual RouteTargetCollection Routes
        {
            get
            {
                // Returns the targets held by the routes collection, not a snapshot of the
                // ListView rows.
                return this.routes.Routes;
            }
            set
            {
                // Replacing the routes clears both the collection and the list first, so assigning
                // the same targets again yields no duplicates.
                this.Clear();
                this.AddRange(value);
            }
        }

        /// <summary>
        /// Called when [create columns].
        /// </summary>
        protected virtual void OnCreateColumns()
        {
            // CreateColumns decides the set and order. Name always comes first, and the optional
            // columns follow in flag order.
            List<RouteTargetsColumnHeader> columns = this.CreateColumns();
            this.listView1.Columns.AddRange(columns.ToArray());
            this.columnsCreated = true;
            // Runs after columnsCreated is set; otherwise AutoSizeColumns would do nothing.
            this.AutoSizeColumns();
        }

        /// <summary>
        /// Gets or sets the image list.
        /// </summary>
        /// <value>The small image list.</value>
        protected ImageList SmallImageList
        {
            get
            {
                return this.listView1.SmallImageList;
            }
            set
            {
                // The list view uses this for row icons. The constructor assigns iconManager's
                // small list here.
                this.listView1.SmallImageList = value;
            }
        }

        public void AutoResizeColumns(ColumnHeaderAutoResizeStyle headerAutoResize)
        {
            this.listView1.AutoResizeColumns(headerAutoResize);
        }

        protected void AutoResizeColumn(RouteTargetsColumnHeader header, ColumnHeaderAutoResizeStyle headerAutoResize)
        {
            // Index is the header's position in the list's Columns. The header must be one of the
            // columns CreateColumns actually added.
            int i = header.Index;

            this.listView1.AutoResizeColumn(i, headerAutoResize);
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // Public entry point; subclasses change behaviour through OnClear.
            this.OnClear();
        }

        /// <summary>
        /// Called when [clear].
        /// </summary>
        protected virtual void OnClear()
        {
            // Both stores are cleared together, keeping the routes collection and the list's rows
            // in step.
            this.routes.Clear();
            this.listView1.Items.Clear();
        }

        /// <summary>
        /// Adds the range.
        /// </summary>
        /// <param name="targets">The targets.</param>
        public void AddRange(IEnumerable<RouteTarget> targets)
        {
            {
                // Bracketing the loop with BeginUpdate and EndUpdate repaints the list once
                // instead of once per target. Columns are resized once after all adds.
                this.listView1.BeginUpdate();
                foreach (RouteTarget target in targets)
                {
                    // Each target goes through OnAddTarget's null and context checks. An exception
                    // stops the loop and leaves earlier targets added.
                    this.OnAddTarget(target);
                }
                this.AutoSizeColumns();
                this.listView1.EndUpdate();
            }
        }

        public void Add(RouteTarget target)
        {
            {
                // A single add resizes the columns immediately, without BeginUpdate batching.
                this.OnAddTarget(target);
                this.AutoSizeColumns();
            }
        }

        protected virtual void OnAddTarget(RouteTarget target)
        {
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            // A target added to this view must belong to the same context system. For example, a
            // view for the local system refuses a route read from a remote system's route table.
            if (this.targetContext.NetId != target.Context) // both message targets must match
            {
                throw new ErrorException("Wrong target context!");
            }

            try
            {
                // Subclasses can supply their own row type through OnCreateListItem.
                RouteTargetItem lvi = this.OnCreateListItem(target);
                // The row goes into the ListView before the routes collection. Refresh runs last
                // so the row is already attached when its cells are filled.
                this.listView1.Items.Add(lvi);
                this.routes.Add(lvi);
                lvi.Refresh();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        protected virtual RouteTargetItem OnCreateListItem(RouteTarget target)
        {
            // Passes this control to the row, which uses it as its owner.
            RouteTargetItem lvi = new RouteTargetItem(target, this);
            return lvi;
        }



        /// <summary>
        /// Removes the range.
        /// </summary>
        /// <param name="targets">The targets.</param>
        public void RemoveRange(RouteTargetCollection targets)
        {
            {
                // Same batching as AddRange. Targets that are not listed return false from
                // OnRemoveTarget and are skipped.
                this.listView1.BeginUpdate();
                foreach (RouteTarget target in targets)
                {
                    this.OnRemoveTarget(target);
                }
                this.AutoSizeColumns();
                this.listView1.EndUpdate();
            }
        }

        /// <summary>
        /// Removes the specified value.
        /// </summary>
        /// <param name="target">The target.</param>
        /// <returns></returns>
        public bool Remove(RouteTarget target)
        {
            {
                // Columns are resized even when nothing was removed.
                bool result = this.OnRemoveTarget(target);
                this.AutoSizeColumns();
                return result;
            }
        }

        /// <summary>
        /// Called when [remove target].
        /// </summary>
        /// <param name="target">The target.</param>
        /// <returns></returns>
        protected virtual bool OnRemoveTarget(RouteTarget target)
        {
            // Takes every row belonging to the target. An empty collection means the target is not
            // listed, and the method falls through to return false without touching the list.
            ICollection<RouteTargetItem> ritems = this.routes[target];
            if (ritems.Count > 0)
            {
                // The collection entry is removed first, then each of the target's rows is taken
                // out of the ListView.
                bool result = this.routes.Remove(target);

                this.listView1.BeginUpdate();
                {
                    try
                    {
                        foreach (RouteTargetItem rti in ritems)
                        {
                            this.listView1.Items.Remove(rti);
                        }
                        // The finally block still runs EndUpdate after this return, so an
                        // exception while removing rows cannot leave the list frozen.
                        return result;
                    }
                    finally
                    {
                        this.listView1.EndUpdate();
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Determines whether the specified target contains target.
        /// </summary>
        /// <param name="target">The item.</param>
        /// <returns>
        /// 	<c>true</c> if the specified target contains target; otherwise, <c>false</c>.
        /// </returns>
        public bool Contains(RouteTarget target)
        {
            // Null is rejected here rather than passed to the collection lookup.
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            return this.routes.Contains((RouteTarget)target);
        }

        protected void RefreshItem(RouteTarget target)
        {
            {
                // Refreshes every row that shows this target; a target with no rows does nothing.
                foreach (RouteTargetItem item in this.routes[target])
                {
                    item.Refresh();
                }
            }
        }

        public bool Update(RouteTarget target)
        {
            // IndexOf searches the stored targets. It returns a negative value for a target that
            // is not listed, and then the method returns false.
            int i = this.Routes.IndexOf(target);
            if (i >= 0)
            {
                // Align is called on the stored instance with the incoming target, and then the
                // target's rows are redrawn. The stored object stays the one the rows refer to.
                this.Routes[i].Align(target);
                this.RefreshItem(target);
                return true;
            }
            
            return false;
        }

        protected void RefreshItems(RouteTargetCollection coll)
        {
            {
                // Batches the repaint over all targets in the collection.
                listView1.BeginUpdate();
                foreach (RouteTarget t in coll)
                {
                    RefreshItem(t);
                }
                listView1.EndUpdate();
            }
        }

        public void Update(RouteTargetCollection coll)
        {
            // Each target is handled on its own; unlisted ones are skipped by the single-target
            // Update.
            foreach (RouteTarget target in coll)
            {
                this.Update(target);
            }
        }

        protected void RefreshItems(IEnumerable<AmsAddress> addresses)
        {
            if ((this.ColumnsActivated | RouteTargetColumnFlags.Connected) > 0)
            {
                listView1.BeginUpdate();
                {
                    try
                    {
                        RouteTarget target = null;
                        foreach (AmsAddress address in addresses)
                        {
                            // Only addresses on the system service port are taken as a change of
                            // the target system itself. Other ports on the same NetId are ignored.
                            if (address.Port == (int)AmsPort.SystemService)
                            {
                                // A NetId can match several targets; TryGetFirstValue takes the
                                // first, and only that target's rows are refreshed.
                                if (this.routes.TryGetFirstValue(address.NetId, out target))
                                {
                                    this.RefreshItem(target);
                                }
                            }
                        }
                    }
                    finally
                    {
                        listView1.EndUpdate();
                    }
                }
            }
        }

        protected void RefreshItems(IEnumerable<AmsNetId> netIds)
        {
            if ((this.ColumnsActivated | RouteTargetColumnFlags.Connected) > 0)
            {
                listView1.BeginUpdate();
                {
                    try
                    {
                        RouteTarget target = null;
                        foreach (AmsNetId netId in netIds)
                        {
                            // Unlike the address overload, every NetId counts regardless of port.
                            if (this.routes.TryGetFirstValue(netId, out target))
                            {
                                this.RefreshItem(target);
                            }
                        }
                    }
                    finally
                    {
                        listView1.EndUpdate();
                    }
                }
            }
        }

        protected void RefreshItems(IEnumerable<RouteTargetItem> items)
        {
            // Refreshes the given rows directly, without looking them up in the routes collection.
            this.listView1.BeginUpdate();
            {
                try
                {
                    foreach (RouteTargetItem item in items)
                    {
                        item.Refresh();
                    }
                }
                finally
                {
                    listView1.EndUpdate();
                }
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RouteTargetItemCollection SelectedItems
        {
            get
            {
                // Returns a new collection each time, so changing it does not change the
                // selection.
                RouteTargetItemCollection selected = this.GetSelectedItems();
                return selected;
            }
            set
            {
                this.listView1.BeginUpdate();   //Prevents two notifications if the notification handler is registered
                {
                    // Clears the current selection first, so the value replaces the selection
                    // rather than adding to it.
                    ListView.SelectedListViewItemCollection itemCol =  this.listView1.SelectedItems;
                    foreach (RouteTargetItem sel in itemCol)
                    {
                        sel.Selected = false;
                    }
                    // A null value only clears the selection.
                    if (value != null)
                    {
                        foreach (RouteTargetItem item in value)
                        {
                            item.Selected = true;
                        }
                    }

                }
                this.listView1.EndUpdate(); //here is the notification being called
            }
        }

        protected RouteTargetItemCollection GetSelectedItems()
        {
            ListView.SelectedListViewItemCollection list = this.listView1.SelectedItems;
            RouteTargetItemCollection routes = new RouteTargetItemCollection();
            // The foreach casts each selected row to RouteTargetItem, the type OnCreateListItem
            // produces.
            foreach (RouteTargetItem route in list)
            {
                routes.Add(route);
            }
            return routes;
        }

        /// <summary>
        /// Selects the specified target system.
        /// </summary>
        /// <param name="target">The target system.</param>
        public void Select(RouteTarget target)
        {
            // A single target becomes a one-element selection. Null clears it, and SelectedRoutes
            // handles both cases.
            if (target != null)
            {
                RouteTargetCollection sel = new RouteTargetCollection();
                sel.Add(target);
                this.SelectedRoutes = sel;
            }
            else
            {
                this.SelectedRoutes = null;
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RouteTargetCollection SelectedRoutes
        {
            get
            {
                // Built from the selected rows. A target with two selected rows appears twice.
                RouteTargetCollection routes = new RouteTargetCollection();

                foreach (RouteTargetItem item in this.SelectedItems)
                {
                    routes.Add(item.Target);
                }
                return routes;
            }
            set
            {
                RouteTargetCollection added = null;
                RouteTargetCollection removed = null;

                // When Delta returns false, the setter returns and the current selection is left
                // as it is.
                if (!this.SelectedRoutes.Delta(value, RouteTargetEqualityComparer<RouteTarget>.Default, out added, out removed))
                {
                    return;
                }

                // Deselects every row, not just the selected ones.
                foreach (RouteTargetItem item in this.listView1.Items)
                {
                    item.Selected = false;
                }

                if (value == null)
                {
                    this.SelectedItems = null;
                }
                else
                {
                    RouteTargetItemCollection items = this.SelectedItems;
                    {
                        RouteTargetItemCollection newItems = new RouteTargetItemCollection();
                        foreach (RouteTarget a in value)
                        {
                            // Targets that are not listed are skipped silently, so a value made
                            // only of unknown targets ends with nothing selected.
                            if (this.routes.Contains(a))
                            {
                                // All rows of a matching target are selected, not only the first.
                                foreach (RouteTargetItem item in this.routes[a])
                                {
                                    item.Selected = true;
                                    newItems.Add(item);
                                }
                            }
                        }

                        // Goes through the SelectedItems setter, which clears and reselects these
                        // rows inside BeginUpdate and EndUpdate.
                        this.SelectedItems = newItems;

                        if (newItems != null && newItems.Count > 0)
                        {
                            // Scrolls the first newly selected row into view.
                            this.listView1.EnsureVisible(newItems[0].Index);
                        }
                    }
                }
            }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public IList<AmsNetId> SelectedSystems
        {
            get
            {
                List<AmsNetId> netIds = new List<AmsNetId>();
                foreach (RouteTargetItem item in this.SelectedItems)
                {
                    // One NetId per selected row, so a target with several selected rows gives
                    // duplicate ids.
                    netIds.Add(item.Target.NetId);
                }
                return netIds;
            }
            set
            {
                if (value == null)
                {
                    this.SelectedItems = null;
                }
                else
                {
                    RouteTargetCollection sel = new RouteTargetCollection();
                    RouteTarget target = null;
                    foreach (AmsNetId netId in value)
                    {
                        // Each NetId resolves to the first listed target with that id. Ids with no
                        // listed target are dropped before the selection is set.
                        if (this.routes.TryGetFirstValue(netId, out target))
                        {
                            sel.Add(target);
                        }
                    }
                    this.SelectedRoutes = sel;
                }
            }
        }

        private void listView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Forwards every ListView selection change to the public SelectedItemsChanged event.
            this.OnSelectedRoutesChanged();
        }

        public event EventHandler<RouteTargetItemCollectionEventArgs> SelectedItemsChanged;
        protected void OnSelectedRoutesChanged()
        {
            if (this.SelectedItemsChanged != null)
            {
                // The event args carry a fresh snapshot of the selected rows. Handlers can keep it
                // without it changing under them.
                RouteTargetItemCollectionEventArgs en = new RouteTargetItemCollectionEventArgs(this.GetSelectedItems());
                this.SelectedItemsChanged(this, en);
            }
        }

        private void listView1_MouseDown(object sender, MouseEventArgs e)
        {
            // The mouse point is in listView1 coordinates but is shown relative to this control.
            // The two coincide because the list is docked to fill from (0, 0).
            Point pt = new Point(e.X, e.Y);

            if (e.Button == MouseButtons.Right)
            {
                // The menu is built anew on every right click from the current selection.
                ContextMenuStrip cms = this.GetContextMenuStrip(this.SelectedRoutes);
                if (cms != null)
                {
                    cms.Show(this, pt);
                }
            }

        }

        protected ContextMenuStrip GetContextMenuStrip(RouteTargetCollection selected)
        {
            try
            {
                // Create a new context menu strip
                ContextMenuStrip strip = new ContextMenuStrip();

                // Menu icons come from iconManager's context menu image list.
                strip.ImageList = this.iconManager.ContextMenuImageList;

                this.OnAddContextMenu(selected, strip);

                return strip;
            }
            catch (Exception ex)
            {
                // Any failure while building the menu is reported, and null is returned, so the
                // right click shows nothing.
                Report.ReportError(ex);
            }
            return null;
        }

        /// <summary>
        /// The four Allow* properties store nothing here; each one reads and writes the context
        /// menu handler.
        /// </summary>
        public bool AllowWebConfig
        {
            get
            {
                return this.contextMenuHandler.AllowWebConfig;
            }
            set
            {
                this.contextMenuHandler.AllowWebConfig = value;
            }
        }

        public bool AllowRemoteDesktop
        {
            get
            {
                return this.contextMenuHandler.AllowRemoteDesktop;
            }
            set
            {
                this.contextMenuHandler.AllowRemoteDesktop = value;
            }
        }

        public bool AllowPing
        {
            get
            {
                return this.contextMenuHandler.AllowPing;
            }
            set
            {
                this.contextMenuHandler.AllowPing = value;
            }
        }

        public bool AllowPlcBrowsing
        {
            get
            {
                return this.contextMenuHandler.AllowPlcBrowsing;
            }
            set
            {
                this.contextMenuHandler.AllowPlcBrowsing = value;
            }
        }

        protected virtual void OnAddContextMenu(RouteTargetCollection selected, ContextMenuStrip strip)
        {
            // The menu content comes from the context menu handler, not from this method's
            // selected argument.
            this.contextMenuHandler.OnAddContextMenuItems(strip, null);
        }

        /// <summary>
        /// Sizes the columns to their content or header.
        /// </summary>
        protected void AutoSizeColumns()
        {
            if (this.columnsCreated)
            {
                // In WinForms, a width of -1 fits a column to its longest item and -2 fits it to
                // its header text. With no rows, -1 would shrink a column below its caption, so -2
                // is used. For example, an empty list sizes Name to its header, and adding one row
                // switches it to the row text.
                this.nameHeader.Width = this.listView1.Items.Count > 0 ? -1 : -2;
                this.netIDHeader.Width = this.listView1.Items.Count > 0 ? -1 : -2;
                // Connected and Registered always size to their headers.
                this.connectedHeader.Width = -2;
                this.registeredHeader.Width = -2;
                this.ipAddressHeader.Width = this.listView1.Items.Count > 0 ? -1 : -2;
                this.addressHeader.Width = this.listView1.Items.Count > 0 ? -1 : -2;
                this.hostNameHeader.Width = this.listView1.Items.Count > 0 ? -1 : -2;
                this.versionHeader.Width = this.listView1.Items.Count > 0 ? -1 : -2;
                this.osVersionHeader.Width = this.listView1.Items.Count > 0 ? -1 : -2;
            }
        }

        /// <summary>
        /// Every header gets a caption from resources, an initial width and a comparer that
        /// OnColumnClick installs when its column is clicked.
        /// </summary>
        protected virtual List<RouteTargetsColumnHeader> CreateColumns()
        {
            List<RouteTargetsColumnHeader> columns = new List<RouteTargetsColumnHeader>();

            this.nameHeader = new RouteTargetsColumnHeader();
            this.netIDHeader = new RouteTargetsColumnHeader();
            this.connectedHeader = new RouteTargetsColumnHeader();
            this.registeredHeader = new RouteTargetsColumnHeader();
            this.ipAddressHeader = new RouteTargetsColumnHeader();
            this.addressHeader = new RouteTargetsColumnHeader();
            this.hostNameHeader = new RouteTargetsColumnHeader();
            this.versionHeader = new RouteTargetsColumnHeader();
            this.osVersionHeader = new RouteTargetsColumnHeader();

            this.nameHeader.Text = TwinCAT.SystemService.Properties.Resources.RouteTargetListView_NameHeader_Text;
            // The initial widths follow the same -1 and -2 rule as AutoSizeColumns.
            this.nameHeader.Width = -1;
            this.nameHeader.Sorter = new SorterRouteName();

            this.connectedHeader.Text = TwinCAT.SystemService.Properties.Resources.RouteTargetListView_ConnectedColumn_Text;
            this.connectedHeader.Width = -2;
            this.connectedHeader.Sorter = new SorterReachable();

            this.registeredHeader.Text = TwinCAT.SystemService.Properties.Resources.RouteTargetListView_RegisteredColumn_Text;
            this.registeredHeader.Width = -2;
            this.registeredHeader.Sorter = new SorterReachable();

            this.netIDHeader.Text = TwinCAT.SystemService.Properties.Resources.RouteTargetListView_NetIDHeader_Text;
            this.netIDHeader.Width = -1;
            this.netIDHeader.Sorter = new SorterRouteNetId();

            this.ipAddressHeader.Text = TwinCAT.SystemService.Properties.Resources.RouteTargetListView_IPAddressHeader_Text;
            this.ipAddressHeader.Width = -1;
            this.ipAddressHeader.Sorter = new SorterRouteIP();

            this.addressHeader.Text = TwinCAT.SystemService.Properties.Resources.RouteTargetListView_AddressHeader_Text;
            this.addressHeader.Width = -1;
            // Address and host name sort with the same comparer type as Name.
            this.addressHeader.Sorter = new SorterRouteName();

            this.hostNameHeader.Text = TwinCAT.SystemService.Properties.Resources.RouteTargetListView_HostNameHeader_Text;
            this.hostNameHeader.Width = -1;
            this.hostNameHeader.Sorter = new SorterRouteName();

            this.versionHeader.Text = TwinCAT.SystemService.Properties.Resources.RouteTargetListView_VersionHeader_Text;
            this.versionHeader.Width = -1;
            this.versionHeader.Sorter = new SorterRouteTwinCATVersion();

            this.osVersionHeader.Text = TwinCAT.SystemService.Properties.Resources.RouteTargetListView_OsVersionHeader_Text;
            this.osVersionHeader.Width = -1;
            this.osVersionHeader.Sorter = new SorterOSVersion();
            
            // Add the columns.
            columns.Add(this.nameHeader);

            // HasFlag requires all bits of the tested flag to be set in ColumnsActivated.
            if (this.ColumnsActivated.HasFlag(RouteTargetColumnFlags.Connected))
            {
                columns.Add(this.connectedHeader);
            }

            if (this.ColumnsActivated.HasFlag(RouteTargetColumnFlags.Registered))
            {
                columns.Add(this.registeredHeader);
            }

            if (this.ColumnsActivated.HasFlag(RouteTargetColumnFlags.NetId))
            {
                columns.Add(this.netIDHeader);
            }

            if (this.ColumnsActivated.HasFlag(RouteTargetColumnFlags.IPAddresses))
            {
                columns.Add(this.ipAddressHeader);
            }

            if (this.ColumnsActivated.HasFlag(RouteTargetColumnFlags.Address))
            {
                columns.Add(this.addressHeader);
            }

            if (this.ColumnsActivated.HasFlag(RouteTargetColumnFlags.HostName))
            {
                columns.Add(this.hostNameHeader);
            }

            if (this.ColumnsActivated.HasFlag(RouteTargetColumnFlags.TwinCATVersion))
            {
                columns.Add(this.versionHeader);
            }

            if (this.ColumnsActivated.HasFlag(RouteTargetColumnFlags.OSVersion))
            {
                columns.Add(this.osVersionHeader);
            }

            return columns;
        }


        private void listView1_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // The column's index in the list maps back to its header, so the clicked column
            // supplies its own comparer.
            RouteTargetsColumnHeader ch = (RouteTargetsColumnHeader)this.listView1.Columns[e.Column];
            
            this.OnColumnClick(ch);
        }

        protected virtual void OnColumnClick(RouteTargetsColumnHeader column)
        {
            // Toggles the order. None or Descending becomes Ascending, and Ascending becomes
            // Descending. Because InitializeComponent starts at Ascending, the first click sorts
            // descending.
            if (this.listView1.Sorting == SortOrder.Descending || this.listView1.Sorting == SortOrder.None)
            {
                this.listView1.Sorting = SortOrder.Ascending;
            }
            else
            {
                this.listView1.Sorting = SortOrder.Descending;
            }

            // Only comparers that carry a sort order are told about the direction. Any other
            // comparer sorts the same way whatever the toggle shows.
            ComparerWithSortOrder com = column.Sorter as ComparerWithSortOrder;
            if (com != null)
            {
                com.SortOrder = this.listView1.Sorting;
            }

            // Assigning ListViewItemSorter makes the ListView re-sort its rows with this comparer.
            this.listView1.ListViewItemSorter = column.Sorter;
        }

        protected System.Collections.IComparer Sorter
        {
            get
            {
                return this.listView1.ListViewItemSorter;
            }
            set
            {
                // Copies the comparer's order into Sorting before installing it, so the next
                // column click toggles from that direction.
                if (value is ComparerWithSortOrder)
                {
                    this.listView1.Sorting = ((ComparerWithSortOrder)value).SortOrder;
                }

                this.listView1.ListViewItemSorter = value;
            }
        }

        /// <summary>
        /// Stores the flags only. They shape the columns solely when set before OnCreateColumns
        /// runs from OnLoad, and RefreshItems also reads them.
        /// </summary>
        public RouteTargetColumnFlags ColumnsActivated
        {
            get { return this.columnFlags; }
            set
            {
                this.columnFlags = value;
            }
        }


        private void listView1_DoubleClick(object sender, EventArgs e)
        {
            this.OnDoubleClick();
        }

        public event EventHandler<RouteTargetItemCollectionEventArgs> RoutesSelectionEntered;

        /// <summary>
        /// A double-click raises RoutesSelectionEntered with the current selection, the same as
        /// pressing Enter without modifiers.
        /// </summary>
        protected virtual void OnDoubleClick()
        {
            this.OnRoutesSelectionEntered(this.SelectedItems);
        }

        protected virtual void OnRoutesSelectionEntered(RouteTargetItemCollection items)
        {
            // Raised even when nothing is selected, with an empty collection.
            if (this.RoutesSelectionEntered != null)
            {
                this.RoutesSelectionEntered(this, new RouteTargetItemCollectionEventArgs(items));
            }
        }

        /// <summary>
        /// Only unmodified Escape and Enter are handled. Any Shift, Ctrl or Alt combination is
        /// ignored.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);

            if (e.Modifiers != Keys.None)
                return;

            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = this.OnEscapeKeyUp();
            }
            else if (e.KeyCode == Keys.Return)
            {
                e.Handled = this.OnEnterKeyUp();
            }
        }

        /// <summary>
        /// Returns true so Enter counts as handled once the event is raised.
        /// </summary>
        protected virtual bool OnEnterKeyUp()
        {
            this.OnRoutesSelectionEntered(this.SelectedItems);
            return true;
        }

        public event EventHandler RoutesSelectionEscaped;
        protected virtual void OnRoutesSelectionEscaped()
        {
            if (this.RoutesSelectionEscaped != null)
            {
                this.RoutesSelectionEscaped(this, new EventArgs());
            }
        }

        /// <summary>
        /// Always marks Escape handled after raising RoutesSelectionEscaped.
        /// </summary>
        protected virtual bool OnEscapeKeyUp()
        {
            OnRoutesSelectionEscaped();
            return true;
        }

        /// <summary>
        /// On key down, the default hooks return false, so Escape and Enter stay unhandled here and
        /// are acted on when the key comes up. Subclasses can claim the key earlier by returning
        /// true.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);

            if (e.Modifiers != Keys.None)
                return;

            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = this.OnEscapeKeyDown();
            }
            else if (e.KeyCode == Keys.Return)
            {
                e.Handled = this.OnEnterKeyDown();
            }
        }

        protected virtual bool OnEnterKeyDown()
        {
            return false;
        }

        protected virtual bool OnEscapeKeyDown()
        {
            return false;
        }

        /// <summary>
        /// DefaultValue only tells the designer the default; the actual value is whatever listView1
        /// holds.
        /// </summary>
        [DefaultValue(true)]
        public bool MultiSelect
        {
            get
            {
                return this.listView1.MultiSelect;
            }
            set
            {
                this.listView1.MultiSelect = value;
            }
        }

        public bool AllowRouteChange
        {
            get
            {
                // True when at least one route is selected. The selected routes are built afresh
                // on every read.
                if (this.SelectedRoutes.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Gets the selected.
        /// </summary>
        /// <returns></returns>
        public RouteTargetCollection GetSelectedRoutes()
        {
            // Returns a new collection each call, like SelectedRoutes.
            return this.SelectedRoutes;
        }

        private PasswordSafeService PasswordSafe
        {
            get
            {
                // Resolved by service name on each access, and null when no such service is
                // registered.
                return (PasswordSafeService)ServiceContainer.LookupService("TwinCAT.PasswordSafe");
            }
        }

        public bool TryGetCredentials(RouteTarget target, out string userName, out System.Security.SecureString password)
        {
            // PasswordSafe is looked up twice in this method, once for the null check and once for
            // the lookup by NetId.
            if (this.PasswordSafe != null)
            {
                UserCredentials creds = this.PasswordSafe.LookupCredentials(target.NetId);
                if (creds != null)
                {
                    userName = creds.User;
                    password = creds.Password;
                    return true;
                }
            }

            // With no password safe or no stored credentials, the user name is empty and the
            // password is null, and false is returned.
            userName = string.Empty;
            password = null;
            return false;
        }

        internal bool IsConnected(RouteTarget target)
        {
            // A non-local context always gives false without asking the service. The service's
            // state describes the local system's view of its targets.
            return this.TargetContext.IsLocal && this.systemService.IsConnected(target);
        }

        internal bool IsReachable(RouteTarget target)
        {
            // Same rule as IsConnected: only a local context asks the service.
            return this.TargetContext.IsLocal && this.systemService.IsReachable(target);
        }

        internal bool IsOnline(RouteTarget target)
        {
            // Same rule as IsConnected: only a local context asks the service.
            return this.TargetContext.IsLocal && this.systemService.IsOnline(target);
        }

        public RouteTarget FindGateway(RouteTarget subRoute)
        {
            return null;
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes designer components only when called from Dispose rather than a finalizer,
            // then lets the base control clean up.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets up the inner list: details view with full-row selection and grid lines, columns
        /// that can be reordered, an initial ascending sort, and a selection that stays visible
        /// without focus. It also wires the selection, double-click, column-click and mouse-down
        /// handlers this control uses.
        /// </summary>
        private void InitializeComponent()
        {
            this.listView1 = new System.Windows.Forms.ListView();
            this.SuspendLayout();
            // 
            // listView1
            // 
            this.listView1.AllowColumnReorder = true;
            this.listView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.listView1.FullRowSelect = true;
            this.listView1.GridLines = true;
            this.listView1.HideSelection = false;
            this.listView1.Location = new System.Drawing.Point(0, 0);
            this.listView1.Name = "listView1";
            this.listView1.ShowGroups = false;
            this.listView1.Size = new System.Drawing.Size(355, 429);
            this.listView1.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.listView1.TabIndex = 0;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = System.Windows.Forms.View.Details;
            this.listView1.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
            this.listView1.DoubleClick += new System.EventHandler(this.listView1_DoubleClick);
            this.listView1.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.listView1_ColumnClick);
            this.listView1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.listView1_MouseDown);
            // 
            // RouteTargetsSimpleListView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.listView1);
            this.Name = "RouteTargetsSimpleListView";
            this.Size = new System.Drawing.Size(355, 429);
            this.ResumeLayout(false);
        }

    }
}
