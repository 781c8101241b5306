/*
 * Builds the right-click menu for the selected route targets and carries out the commands that
 * menu offers. OnAddContextMenuItems reads the current selection from the route registrar and
 * calls one section builder after another. Each section is switched on by an allow flag that the
 * owner sets through the properties, and each appends to the same ContextMenuStrip and returns how
 * many items it added. Each menu item is wired to a click handler that reads SelectedRoutes again,
 * usually asks for confirmation, and runs a command object through the shared
 * SystemServiceContext. Results go to the shared progress provider and message service that the
 * constructor resolves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Globalization;
using System.ComponentModel.Composition;
using System.Net;

using TwinCAT.Core;
using TwinCAT.Ads;
using TwinCAT.Utilities;
using TwinCAT.Utilities.UI;
using TwinCAT.BaseUI;
using TwinCAT.PlugInFramework;
using TwinCAT.Services;
using TwinCAT.Management;
using TwinCAT.SystemService.Commands;
using TwinCAT.SystemService.PlugIns;

namespace TwinCAT.SystemService.UI
{
    using PingStrategy = TwinCAT.PingStrategy;
    /// <summary>
    /// Handles the context menu for the route target.
    /// </summary>
    public class RouteTargetContextMenuHandler : IContextMenuHandler
    {
        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="RouteTargetContextMenuHandler"/> class.
        /// </summary>
        public RouteTargetContextMenuHandler(IUIRouteRegistrar provider, Control control, RouteTarget targetContext, IContextMenuIcons iconManager)
        {
            // The four arguments are stored as given, with no null checks. routeRegistrar supplies
            // the selection and iconManager supplies the image indices for most items.
            this.control = control;
            this.targetCtx = targetContext;
            this.routeRegistrar = provider;
            this.iconManager = iconManager;

            // Services are resolved only when DesignModeEvaluator.ProcessingMode is true.
            // Otherwise progress, messageService and commandContext stay null, and every handler
            // that touches them depends on this branch having run.
            if (DesignModeEvaluator.ProcessingMode)
            {
                IPlugIn plugIn = null;
                // The progress service is optional here: it is fetched with TryGetService and cast
                // to IProgressProvider, while the message service below is fetched with
                // LookupService.
                ServiceContainer.TryGetService(typeof(IMainProgressService), out plugIn);
                this.progress = (IProgressProvider)plugIn;

                this.messageService = (ISystemMessageService)ServiceContainer.LookupService(typeof(ISystemMessageService));

                // One SystemServiceContext is created per handler and passed to every command
                // object the click handlers build.
                this.commandContext = new SystemServiceContext(SingletonPlugIn<SystemServiceClass>.Instance);

                if (this.progress == null)
                {
                    // NullProgress stands in for a missing progress service, so handlers can call
                    // Reset, Status and ProgressPercentage without null checks.
                    this.progress = new NullProgress();
                }
            }
        }
        #endregion

        #region Fields
        /// <summary>
        /// These fields are shared by all click handlers: messageService receives the text of each
        /// outcome, progress receives status text and percentage, and commandContext goes into
        /// every command.
        /// </summary>
        protected ISystemMessageService messageService;
        protected IContextMenuIcons iconManager;
        protected SystemServiceContext commandContext;
        protected IProgressProvider progress;
        protected Control control;

        protected RouteTarget targetCtx;
        protected IUIRouteRegistrar routeRegistrar;

        /// <summary>
        /// The allow flags are read only while OnAddContextMenuItems builds the menu, so a change
        /// takes effect the next time the menu is built. The ten flags declared from here through
        /// allowSubRouteCommands start as false, so a new handler shows only custom items and the
        /// properties entry until the owner enables sections.
        /// </summary>
        protected bool allowTargetCtrl;
        protected bool allowPlcBrowse;
        protected bool allowWebConf;
        protected bool allowRemDesktop;
        protected bool allowRemShutdown;
        protected bool allowRemCommands;
        protected bool allowRemCommandsEdit;
        protected bool allowPingCommands;
        protected bool allowRouteAssignCommands;
        protected bool allowSubRouteCommands;
        /// <summary>
        /// actLocal starts as true and is not changed anywhere in this class. While it stays true,
        /// the search item is offered whenever route assignment is allowed, and OnShowFindDialog
        /// always searches from the local system.
        /// </summary>
        protected bool actLocal = true;
        /// <summary>
        /// allowOpenShareFolder and allowProps start as true. The share-folder item still needs the
        /// browse section to run, and that happens only when PLC browsing, web configuration or
        /// remote desktop is allowed.
        /// </summary>
        protected bool allowOpenShareFolder = true;
        protected bool allowProps = true;
        
        #endregion

        #region Properties

        /// <summary>
        /// Gets or set the target context.
        /// </summary>
        /// <value>
        /// The target context.
        /// </value>
        public RouteTarget TargetContext
        {
            // targetCtx is the system the route commands act on. Reachability and connection of
            // the selection are checked from its NetId, new routes are added on it, and its
            // supported networks decide between offering a route and a sub route.
            get { return this.targetCtx; }
            set { this.targetCtx = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow system control].
        /// </summary>
        /// <value>
        /// <c>true</c> if [allow system control]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowTargetControl
        {
            // The config mode and restart items also need exactly one selected target that
            // SystemService reports as reachable.
            get { return this.allowTargetCtrl; }
            set { this.allowTargetCtrl = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow plc browsing].
        /// </summary>
        public bool AllowPlcBrowsing 
        {
            // Besides this flag, the PLC item needs exactly one selected target that is reachable;
            // it is the only browse item with a reachability check.
            get { return this.allowPlcBrowse; }
            set { this.allowPlcBrowse = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow web configuration].
        /// </summary>
        public bool AllowWebConfig
        {
            // The web configuration item needs exactly one selected target but no reachability
            // check.
            get { return this.allowWebConf; }
            set { this.allowWebConf = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow open share folder].
        /// </summary>
        public bool AllowOpenShareFolder
        {
            // The explore item is never offered for a local target, and it is added only inside
            // the browse section.
            get { return this.allowOpenShareFolder; }
            set { this.allowOpenShareFolder = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow remote desktop].
        /// </summary>
        public bool AllowRemoteDesktop
        {
            // The remote desktop item is never offered for a local target, and it needs exactly
            // one selected target.
            get { return this.allowRemDesktop; }
            set { this.allowRemDesktop = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow system shutdown].
        /// </summary>
        public bool AllowRemoteShutdown
        {
            // The reboot and shutdown items need every selected target to be connected. They can
            // act on several targets at once.
            get { return this.allowRemShutdown; }
            set { this.allowRemShutdown = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow remote commands].
        /// </summary>
        public bool AllowRemoteCommands 
        {
            // Remote command items appear only while a service is registered as
            // TwinCAT.StartProcessList. The start items also need every selected target to be
            // reachable.
            get { return this.allowRemCommands; }
            set { this.allowRemCommands = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow remote commands edit].
        /// </summary>
        public bool AllowRemoteCommandsEdit
        {
            // The edit item is added whenever this flag is set and the start-process service
            // exists, whatever the reachability of the selection.
            get { return this.allowRemCommandsEdit; }
            set { this.allowRemCommandsEdit = value; }
        }
	
        /// <summary>
        /// Gets or sets a value indicating whether [allow ping].
        /// </summary>
        public bool AllowPing 
        {
            // Ping items need exactly one selected target other than RouteTarget.Local.
            get { return this.allowPingCommands; }
            set { this.allowPingCommands = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow route assignment].
        /// </summary>
        /// <value>
        /// <c>true</c> if [allow route assignment]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowRouteAssignment 
        {
            // This flag governs the browse-routes, remove-route, add-route and search items.
            get { return this.allowRouteAssignCommands;}
            set { this.allowRouteAssignCommands = value;}
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow sub route assignment].
        /// </summary>
        /// <value>
        /// <c>true</c> if [allow sub route assignment]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowSubRouteAssignment
        {
            // The sub route item also needs a single selection that is not connected from the
            // target context, networks the target context does not support, and a gateway from the
            // registrar.
            get { return this.allowSubRouteCommands; }
            set { this.allowSubRouteCommands = value; }
        }


        /// <summary>
        /// Gets or sets a value indicating whether [allow properties].
        /// </summary>
        /// <value>
        /// <c>true</c> if [allow properties]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowProperties
        {
            // When true, a separator and the properties item are appended last, after any custom
            // items.
            get { return this.allowProps; }
            set { this.allowProps = value; }
        }

        protected RouteTargetCollection SelectedRoutes
        {
            get
            {
                RouteTargetCollection routeList = new RouteTargetCollection();
                
                // The registrar is asked again on every access. When it does not allow route
                // changes, an empty collection is returned, so every section that needs a
                // selection drops out. A handler that reads this property several times sees the
                // selection as it is at each read.
                if (this.routeRegistrar.AllowRouteChange)
                {                    
                    routeList = this.routeRegistrar.GetSelectedRoutes();
                }                

                return routeList;
            }
        }


        #endregion

        #region IContextMenuHandler Members

        /// <summary>
        /// The return value is the strip's item count after minus before, so it counts every
        /// separator and custom item added here. Example: one remote target that is routed from the
        /// local system, with only ping and properties enabled, gives a separator, Ping and ADS
        /// Ping, then a separator and Properties, which returns 5.
        /// </summary>
        public virtual int OnAddContextMenuItems(ContextMenuStrip strip, ToolStripItem[] customItems)
        {
            int initialItems = strip.Items.Count;
            RouteTargetCollection selected = this.SelectedRoutes;

            int added = 0;

            // Browse, ping, remote command, shutdown and target control sections all need at least
            // one selected target. Route assignment, custom items and properties below are added
            // even for an empty selection.
            if (selected.Count > 0)
            {
                if (this.allowPlcBrowse || this.allowWebConf || this.allowRemDesktop)
                {
                    added = this.OnAddContextBrowseSection(selected, strip);
                }

                if (this.allowPingCommands)
                {
                    added += this.OnAddContextMenuPingSection(selected, strip);
                }

                if (this.allowRemCommands || this.allowRemCommandsEdit)
                {
                    // StartProcessService is looked up here and again inside the section, and both
                    // lookups must return a service for the items to appear.
                    if (this.StartProcessService != null)
                    {
                        added += this.OnAddContextMenuRemoteCommandsSection(selected, strip);
                    }
                }

                if (this.allowRemShutdown)
                {
                    added += this.OnAddContextMenuShutdownSection(selected, strip);
                }

                if (this.allowTargetCtrl)
                {
                    added += this.OnAddTargetControlSection(selected, strip);
                }
            }

            // Route assignment also runs for an empty selection, so the search item can be offered
            // when nothing is selected.
            if (this.allowRouteAssignCommands || this.allowSubRouteCommands)
            {
                added += this.OnAddContextMenuRouteAssignmentSection(selected, strip);
            }

            if (customItems != null && customItems.Length > 0)
            {
                // The separator goes in before the custom items, so they always start a group of
                // their own.
                strip.Items.Add(new ToolStripSeparator());
                added += this.OnAddCustomItems(strip, customItems);
            }

            if (this.allowProps)
            {
                added += this.OnAddContextMenuProperties(selected, strip);
            }

            int finalItems = strip.Items.Count;
            return finalItems - initialItems;
        }

        /// <summary>
        /// Adds the caller's items in their given order and returns their count; for null it adds
        /// nothing and returns 0.
        /// </summary>
        protected virtual int OnAddCustomItems(ContextMenuStrip strip, ToolStripItem[] customItems)
        {
            if (customItems != null)
            {
                if (customItems.Length > 0)
                {
                    strip.Items.AddRange(customItems);
                }
                return customItems.Length;
            }
            return 0;
        }
        

        /// <summary>
        /// Offers config mode and restart only for exactly one reachable target and returns 0 or 2.
        /// No leading separator is added, so both items join whatever group comes before them.
        /// </summary>
        protected virtual int OnAddTargetControlSection(RouteTargetCollection selected, ContextMenuStrip strip)
        {
            int initialItems = strip.Items.Count;

            bool bSingle = (selected.Count == 1);
            bool bReachable = ((selected != null) && (selected.Count > 0) && this.SystemService.AreReachable(selected));

            if (this.allowTargetCtrl && bSingle && bReachable)
            {
                ToolStripMenuItem configMode = new ToolStripMenuItem(Properties.Resources.RemoteSystemStateListView_ContextMenu_ConfigMode);
                configMode.ImageIndex = this.iconManager.GetContextImageIndex("RemoteSystemStateListView.ContextMenu.ConfigMode");
                configMode.Click += new EventHandler(configMode_Click);

                ToolStripMenuItem restartSystem = new ToolStripMenuItem(Properties.Resources.RemoteSystemStateListView_ContextMenu_RestartSystem);
                restartSystem.ImageIndex = this.iconManager.GetContextImageIndex("RemoteSystemStateListView.ContextMenu.RestartSystem");
                restartSystem.Click += new EventHandler(restartSystem_Click);

                strip.Items.Add(configMode);
                strip.Items.Add(restartSystem);
            }

            int finalItems = strip.Items.Count;
            return finalItems - initialItems;
        }

        /// <summary>
        /// Resolves the SystemServiceClass singleton on every access. All reachability, connection
        /// and device-state queries go through it.
        /// </summary>
        protected SystemServiceClass SystemService
        {
            get
            {
                return SingletonPlugIn<SystemServiceClass>.Instance;
            }
        }

        protected virtual void OnAddContextMenuPlcBrowsingSection(RouteTargetCollection selected, ContextMenuStrip strip)
        {
            bool bSingle = (selected.Count == 1);
            bool bReachable = ((selected != null) && (selected.Count > 0) && this.SystemService.AreReachable(selected));

            if (this.AllowPlcBrowsing && bSingle && bReachable)
            {
                if (strip.Items.Count > 0)
                {
                    strip.Items.Add(new ToolStripSeparator());
                }
                strip.Items.Add(new ToolStripSeparator());
            }            
        }

        /// <summary>
        /// Works only on a single selection. Each of the first three items adds the section's
        /// leading separator only while the section is still empty, so one separator starts the
        /// group. Example: with web configuration and remote desktop allowed, PLC browsing off and
        /// the default share-folder flag, one remote target gives a separator, web configuration,
        /// remote desktop and explore, which returns 4.
        /// </summary>
        protected virtual int OnAddContextBrowseSection(RouteTargetCollection selected, ContextMenuStrip strip)
        {
            int initialItems = strip.Items.Count;
            bool bSingle = (selected.Count == 1);

            if (bSingle)
            {
                RouteTarget routeTarget = selected[0];
                bool isReachabel = this.SystemService.IsReachable(routeTarget);
                bool isConnected = this.SystemService.IsConnected(routeTarget);
                
                if (this.allowPlcBrowse && isReachabel)
                {
                    if (strip.Items.Count == initialItems)
                    {
                        strip.Items.Add(new ToolStripSeparator());
                    }

                    ToolStripMenuItem plcSystem = new ToolStripMenuItem(Properties.Resources.RouteTargetsSimpleListView_ContextMenu_BrowsePlcSystems);
                    plcSystem.Click += new EventHandler(this.browsePlcs_Click);
                    plcSystem.ImageIndex = iconManager.GetContextImageIndex("RouteTargetsSimpleListView.ContextMenu.BrowsePlcSystems");
                    strip.Items.Add(plcSystem);
                }

                if (this.allowWebConf)
                {
                    if (strip.Items.Count == initialItems)
                    {
                        strip.Items.Add(new ToolStripSeparator());
                    }

                    ToolStripMenuItem webBrowse = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_BrowseContextMenu);
                    webBrowse.Click += new EventHandler(webAccess_Click);
                    webBrowse.ImageIndex = iconManager.GetContextImageIndex("RouteTargetSimpleListView.Browse.ContextMenu");
                    strip.Items.Add(webBrowse);
                }

                if (this.allowRemDesktop && !routeTarget.IsLocal)
                {
                    if (strip.Items.Count == initialItems)
                    {
                        strip.Items.Add(new ToolStripSeparator());
                    }
                    ToolStripMenuItem remoteDesktop = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_RemoteDesktop_ContextMenu);
                    remoteDesktop.Click += new EventHandler(remoteDesktop_Click);
                    remoteDesktop.ImageIndex = this.iconManager.GetContextImageIndex("RouteTargetSimpleListView.RemoteDesktop.ContextMenu");
                    strip.Items.Add(remoteDesktop);
                }

                // The explore item adds no separator of its own. When it is the only item this
                // section yields, it follows the previous group directly.
                if (this.allowOpenShareFolder && !routeTarget.IsLocal)
                {

                    ToolStripMenuItem itemTargetFolder = new ToolStripMenuItem(Properties.Resources.RouteTargetContextMenuHandler_Explore_ContextMenu);
                    itemTargetFolder.Click += new EventHandler(exploreTarget_Click);
                    strip.Items.Add(itemTargetFolder);
                }


            }

            int finalItems = strip.Items.Count;
            return finalItems - initialItems;
        }

        /// <summary>
        /// Chooses among the browse-routes, remove-route, add-route, add-sub-route and search
        /// items. The choice depends on the selection's context NetId and on reachability and
        /// connection as seen from the target context. Every item except search adds the section's
        /// leading separator while the section is still empty.
        /// </summary>
        protected virtual int OnAddContextMenuRouteAssignmentSection(RouteTargetCollection selected, ContextMenuStrip strip)
        {
            AmsNetId remoteNetId = null;
            RouteTarget remote = null;
            // remote is the target registered for the selection's context NetId. It stays null
            // when TryGetContext yields no NetId, and a null remote keeps the remove-route item
            // out.
            if (selected.TryGetContext(out remoteNetId))
            {
                remote = this.SystemService.LookupTarget(remoteNetId);
            }
            
            int initialItems = strip.Items.Count;
            bool bSingle = (selected.Count == 1);
            // reachable and connected are both false for an empty selection, because the Count
            // check stops the evaluation before SystemService is asked.
            bool reachable = ((selected != null) && (selected.Count > 0) && this.SystemService.AreReachableFrom(this.TargetContext.NetId, selected.ToNetIds()));
            bool connected = ((selected != null) && (selected.Count > 0) && this.SystemService.AreConnectedFrom(this.TargetContext.NetId, selected.ToNetIds()));
            // addRouteReady needs something selected, the target context not among the selection,
            // and the selection not connected from the target context. It switches both the
            // add-route and the add-sub-route item.
            bool addRouteReady = ((!connected) && (!selected.Contains(this.TargetContext)) && (selected.Count > 0));
            IList<System.Net.IPAddress> networks = selected.GetNetworks();
            
            if (this.allowRouteAssignCommands && bSingle && reachable)
            {
                if (strip.Items.Count == initialItems)
                {
                    strip.Items.Add(new ToolStripSeparator());
                }
                
                ToolStripMenuItem browseRoutes = new ToolStripMenuItem(Properties.Resources.RouteTargetsSimpleListView_ContextMenu_BrowseRouteTargets);
                browseRoutes.Click += new EventHandler(this.browseTargetRoutes_Click);
                browseRoutes.ImageIndex = iconManager.GetContextImageIndex("RouteTargetsSimpleListView.ContextMenu.BrowseRouteTargets");
                strip.Items.Add(browseRoutes);
            }

            AmsNetId netId = null;
            if (this.allowRouteAssignCommands && selected.TryGetContext(out netId))
            {
                bool isOnline = false;
                bool isRemote = !netId.IsLocal;

                // The remove-route item needs three things: the registered context target, a
                // reachable context NetId, and the selection connected from that context.
                isOnline = (remote != null && this.SystemService.IsReachable(netId) && this.SystemService.AreConnectedFrom(remote.NetId, selected.ToNetIds()));

                if (isOnline)
                {
                    if (strip.Items.Count == initialItems)
                    {
                        strip.Items.Add(new ToolStripSeparator());
                    }
                    ToolStripMenuItem remRouteTarget = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_RemoveRoute_ContextMenu);
                    remRouteTarget.Click += new EventHandler(this.removeRoute_Click);
                    remRouteTarget.ImageIndex = iconManager.GetContextImageIndex("RouteTargetSimpleListView.RemoveRoute.ContextMenu");
                    strip.Items.Add(remRouteTarget);
                }

            }

            // An empty network list counts as supported. When the target context supports the
            // selection's networks a direct route is offered. When it does not, only the sub route
            // branch below can apply, so the two items never appear together for one selection.
            if (this.allowRouteAssignCommands && addRouteReady)
            {
                bool suppoertedAddress = (networks.Count == 0) || this.targetCtx.SupportsNetworks(networks);

                if (suppoertedAddress)
                {
                    if (strip.Items.Count == initialItems)
                    {
                        strip.Items.Add(new ToolStripSeparator());
                    }

                    ToolStripMenuItem addRouteTarget = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_AddRoute_ContextMenu);
                    addRouteTarget.Click += new EventHandler(this.addRoute_Click);
                    addRouteTarget.ImageIndex = iconManager.GetContextImageIndex("RouteTargetSimpleListView.AddRoute.ContextMenu");
                    strip.Items.Add(addRouteTarget);
                }
            }

            if (this.allowSubRouteCommands && addRouteReady && bSingle)
            {

                // Only a selection whose networks the target context cannot reach directly goes on
                // to the gateway lookup.
                bool directAddress = (networks.Count == 0) || this.targetCtx.SupportsNetworks(networks);

                if (!directAddress)
                {
                    // add a sub route, so long there is a known gateway
                    RouteTarget gateway = this.routeRegistrar.FindGateway(this.SelectedRoutes[0]);
                    // OnAddSubRoute asks the registrar for the gateway again when the item is
                    // clicked, instead of reusing the one found here.
                    if (gateway != null)
                    {
                        if (strip.Items.Count == initialItems)
                        {
                            strip.Items.Add(new ToolStripSeparator());
                        }

                        ToolStripMenuItem addSubRouteCtxMenu = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_AddSubRoute_ContextMenu);
                        addSubRouteCtxMenu.Click += new EventHandler(this.addSubRoute_Click);
                        addSubRouteCtxMenu.ImageIndex = iconManager.GetContextImageIndex("RouteTargetSimpleListView.AddRoute.ContextMenu");
                        strip.Items.Add(addSubRouteCtxMenu);
                    }
                }
            }

            if (this.allowRouteAssignCommands)
            {
                // With an empty selection this condition holds even without actLocal, so the
                // search item is always present when route assignment is allowed and nothing is
                // selected.
                if (this.actLocal || reachable || (selected.Count == 0))
                {
                    ToolStripMenuItem itemSearch = new ToolStripMenuItem(Properties.Resources.RouteTargetsListView_Search_ContextMenue);
                    // The search icon comes from the SystemServiceIconManager singleton rather
                    // than the injected iconManager. The item adds no separator of its own.
                    itemSearch.ImageIndex = SingletonPlugIn<SystemServiceIconManager>.Instance.GetContextImageIndex("RouteTargetsListView_Search_ContextMenue");
                    itemSearch.Click += new EventHandler(search_Click);
                    strip.Items.Add(itemSearch);
                }
            }        

            int finalItems = strip.Items.Count;
            return finalItems - initialItems;
        }

        protected virtual int OnAddContextMenuProperties(RouteTargetCollection selected, ContextMenuStrip strip)
        {
            // The properties item always starts a new group, because the separator is added
            // without checking what comes before.
            strip.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem itemProps = new ToolStripMenuItem(Properties.Resources.RouteTargetsSimpleListView_Properties_ContextMenu);
            itemProps.Click += new EventHandler(this.properties_Click);
            strip.Items.Add(itemProps);

            return 1;
        }

        void properties_Click(object sender, EventArgs e)
        {
            this.OnProperties();
        }

        /// <summary>
        /// Opens a dialog only for exactly one selected target. Any exception from the ping or the
        /// dialog is reported and not rethrown.
        /// </summary>
        public virtual void OnProperties()
        {
            if (this.SelectedRoutes.Count != 1)
            {
                return;
            }

            try
            {
                
                RouteTarget remote = this.SelectedRoutes[0];
                this.OnOpenTargetBrowser(remote);
                
            }
            catch (Exception ex)
            {
                Report.ReportError(ex);
            }
        }

        /// <summary>
        /// Chooses the dialog by an ADS ping with the short communication timeout. A target that
        /// answers gets the device-info dialog; one that is unreachable or does not answer gets the
        /// route properties dialog. Only the success flag of TryPing counts, and the ping result
        /// itself is discarded.
        /// </summary>
        protected virtual void OnOpenTargetBrowser(RouteTarget target)
        
        {
            bool isReachable = this.SystemService.IsReachable(target);
            bool isSystemService = false;
            if (this.SystemService.IsReachable(target))
            {
                PingResult result;
                isSystemService = this.SystemService.TryPing(target, PingStrategy.Ads, CommunicationService.ShortCommunicationTimeout, out result, new NullProgress());
            }
            if (isSystemService)
            {
                using (DeviceInfoPropertiesForm pf = new DeviceInfoPropertiesForm(target))
                {
                    pf.ShowDialog();
                }
            }
            else
            {
                using (RoutePropertiesForm pf = new RoutePropertiesForm(target))
                {
                    pf.ShowDialog();
                }
            }
        }

        /// <summary>
        /// For one selected target other than RouteTarget.Local, it always offers the plain ping
        /// and adds the ADS ping only when that target is connected from the local NetId. It
        /// returns 0, 2 or 3.
        /// </summary>
        protected virtual int OnAddContextMenuPingSection(RouteTargetCollection selected, ContextMenuStrip strip)
        {
            int initialItems = strip.Items.Count;

            bool bSingle = (selected.Count == 1);

            if (this.allowPingCommands && bSingle)
            {
                RouteTarget routeTarget = selected[0];
                // The connection query runs before the local check, so it is made even for the
                // local target.
                bool isAdsRouted = this.SystemService.IsConnectedFrom(AmsNetId.Local, routeTarget.NetId);

                if (routeTarget != RouteTarget.Local)
                {
                    if (strip.Items.Count == initialItems)
                    {
                        strip.Items.Add(new ToolStripSeparator());
                    }

                    ToolStripMenuItem itemPing = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_Ping_ContextMenu);
                    itemPing.Click += new EventHandler(this.ping_Click);
                    itemPing.ImageIndex = iconManager.GetContextImageIndex("RouteTargetSimpleListView.Ping.ContextMenu");
                    strip.Items.Add(itemPing);

                    if (isAdsRouted)
                    {
                        ToolStripMenuItem itemAdsPing = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_AdsPing_ContextMenu);
                        itemAdsPing.Click += new EventHandler(this.adsPing_Click);
                        itemAdsPing.ImageIndex = iconManager.GetContextImageIndex("RouteTargetSimpleListView.AdsPing.ContextMenu");
                        strip.Items.Add(itemAdsPing);
                    }
                }

            }

            int finalItems = strip.Items.Count;
            return finalItems - initialItems;
        }

        /// <summary>
        /// Accepts several targets as long as SystemService reports all of them connected, and both
        /// items then act on the whole selection. It returns 0 or 3.
        /// </summary>
        protected virtual int OnAddContextMenuShutdownSection(RouteTargetCollection selected, ContextMenuStrip strip)
        {
            int initialItems = strip.Items.Count;

            bool bSingle = (selected.Count == 1);
            bool bConnected = ((selected != null) && (selected.Count > 0) && this.SystemService.AreConnected(selected));

            if (this.allowRemShutdown && bConnected)
            {
                if (strip.Items.Count == initialItems)
                {
                    strip.Items.Add(new ToolStripSeparator());
                }

                ToolStripMenuItem itemReboot = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_Reboot_ContextMenu);
                itemReboot.Click += new EventHandler(this.reboot_Click);
                strip.Items.Add(itemReboot);

                ToolStripMenuItem itemShutdown = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_ShutDown_ContextMenu);
                itemShutdown.Click += new EventHandler(this.shutdown_Click);
                strip.Items.Add(itemShutdown);
            }

            int finalItems = strip.Items.Count;
            return finalItems - initialItems;
        }

        /// <summary>
        /// Looks the service up by its registered name on each access and casts it to
        /// StartRemoteProcessService. If something of another type is registered under that name,
        /// the cast throws InvalidCastException.
        /// </summary>
        protected StartRemoteProcessService StartProcessService
        {
            get
            {
                 IPlugIn serviceProvider = null;
                 ServiceContainer.TryGetService("TwinCAT.StartProcessList", out serviceProvider);
                 return (StartRemoteProcessService)serviceProvider;
            }
        }

        /// <summary>
        /// The edit item needs only the edit flag. The start item, a separator and one item per
        /// configured command need the run flag and every selected target reachable. Each command
        /// item stores its StartProcessCommandInfo in Tag, and OnStartCommand casts Tag back to
        /// that type.
        /// </summary>
        protected virtual int OnAddContextMenuRemoteCommandsSection(RouteTargetCollection selected, ContextMenuStrip strip)
        {
            int initialItems = strip.Items.Count;

            bool bReachable = ((selected != null) && (selected.Count > 0) && this.SystemService.AreReachable(selected));

            try
            {
                if (this.StartProcessService != null)
                {
                    if ((this.allowRemCommands || this.allowRemCommandsEdit))
                    {

                        if (this.allowRemCommandsEdit)
                        {
                            if (strip.Items.Count == initialItems)
                            {
                                strip.Items.Add(new ToolStripSeparator());
                            }
                            ToolStripMenuItem itemRemoteCommandsEdit = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_RemoteCommandEdit_ContextMenu);
                            itemRemoteCommandsEdit.Click += new EventHandler(this.editCommands_Click);
                            strip.Items.Add(itemRemoteCommandsEdit);
                        }

                        if (bReachable && this.allowRemCommands)
                        {
                            if (strip.Items.Count == initialItems)
                            {
                                strip.Items.Add(new ToolStripSeparator());
                            }

                            ToolStripMenuItem itemRemoteCommand = new ToolStripMenuItem(Properties.Resources.RouteTargetSimpleListView_StartRemoteProcess_ContextMenu);
                            itemRemoteCommand.Click += new EventHandler(this.startRemoteProcess_Click);
                            strip.Items.Add(itemRemoteCommand);

                            // add separator
                            ToolStripSeparator menuSeparator = new ToolStripSeparator();
                            strip.Items.Add(menuSeparator);

                            // The command list comes from the StartRemoteProcessService singleton.
                            // If a PlugInNotFoundException is thrown in this block, the section
                            // ends quietly; items already appended stay in the strip and are
                            // counted.
                            foreach (StartProcessCommandInfo cmdInfo in SingletonPlugIn<StartRemoteProcessService>.Instance.Commands)
                            {
                                ToolStripMenuItem itemCommand = new ToolStripMenuItem(cmdInfo.Name);
                                itemCommand.Tag = cmdInfo;
                                itemCommand.Click += new EventHandler(this.startCommand_Click);
                                strip.Items.Add(itemCommand);
                            }
                        }
                    }
                }
            }
            catch (PlugInNotFoundException)
            { }

            int finalItems = strip.Items.Count;
            return finalItems - initialItems;
        }

        void configMode_Click(object sender, EventArgs e)
        {
            this.OnSetConfigMode(true);
        }

        /// <summary>
        /// Asks with No as the default button and lists each target on its own line. On Yes, one
        /// controller call switches all selected NetIds to config mode. Failures go to the progress
        /// status and an error message. The finally block sets progress to 100 whether the user
        /// confirmed, declined or an error occurred.
        /// </summary>
        public virtual void OnSetConfigMode(bool reinitializeState)
        {
            
            try
            {
                // The selection is read once, so the question, the controller call and the
                // messages all refer to the same set of targets.
                RouteTargetCollection selected = this.SelectedRoutes;

                progress.Reset();

                StringBuilder concatenatedList = new StringBuilder();
                foreach (RouteTarget target in selected)
                {
                    concatenatedList.AppendLine(target.ToString());
                }
               
                string message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.SystemStateListView_SetConfigMode_Question,
                    concatenatedList.ToString());

                DialogResult result = Report.ShowMessage(
                    message,
                    MessageType.Question,
                    MessageBoxButtons.YesNo,
                    MessageBoxDefaultButton.Button2);

                if (result == DialogResult.Yes)
                {
                    using (new HourGlass())
                    {
                        string message1 = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_SetConfigMode_Starting, selected.ToString());
                        this.progress.Status = message1;
                        this.messageService.AddInformation(message1);                        

                        this.SystemService.DeviceStateController.SetConfigMode(selected.ToNetIds(), reinitializeState, this.progress);

                        message1 = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_SetConfigMode_Succeeded, selected.ToString());                        
                        this.progress.Status = message1;
                        this.messageService.AddInformation(message1);                        
                    }
                }


            }
            catch (Exception ex)
            {
                this.progress.Status = ex.Message;
                this.ReportError(ex.Message);
            }
            finally
            {
                this.progress.ProgressPercentage = 100;
            }
        }
        
        void restartSystem_Click(object sender, EventArgs e)
        {
            this.OnRestartSystems(this.SelectedRoutes);
        }

        /// <summary>
        /// Follows the same confirm-then-act pattern as OnSetConfigMode and calls RestartTwinCAT
        /// for every selected NetId. The selection comes from the caller instead of being read
        /// again here.
        /// </summary>
        protected virtual void OnRestartSystems(RouteTargetCollection selected)
        {
            try
            {
                progress.Reset();

                StringBuilder concatenatedList = new StringBuilder();
                foreach (RouteTarget target in selected)
                {
                    concatenatedList.AppendLine(target.ToString());
                }

                string message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.SystemStateListView_RestartSystem_Question,
                    concatenatedList.ToString());

                DialogResult result = Report.ShowMessage(
                    message,
                    MessageType.Question,
                    MessageBoxButtons.YesNo,
                    MessageBoxDefaultButton.Button2);

                if (result == DialogResult.Yes)
                {
                    using (new HourGlass())
                    {
                        string message1 = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_SetRunMode_Starting, selected.ToString());
                        this.progress.Status = message1;
                        this.messageService.AddInformation(message1);

                        this.SystemService.DeviceStateController.RestartTwinCAT(selected.ToNetIds(), this.progress);

                        message1 = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_SetRunMode_Succeeded, selected.ToString());
                        this.progress.Status = message1;
                        this.messageService.AddInformation(message1);
                    }

                }
            }
            catch (Exception ex)
            {
                this.progress.Status = ex.Message;
                this.ReportError(ex.Message);
            }
            finally
            {
                this.progress.ProgressPercentage = 100;
            }
        }

        void browsePlcs_Click(object sender, EventArgs e)
        {
            this.OnBrowsePlcs();
        }

        /// <summary>
        /// Hands the whole current selection to the PLC dialog in both online and offline mode.
        /// Only ErrorException is caught and reported, so any other exception leaves the click
        /// handler.
        /// </summary>
        protected virtual void OnBrowsePlcs()
        {
            try
            {
                using (PlcSystemsForm plcDiag = new PlcSystemsForm())
                {
                    plcDiag.TargetRoutes = this.SelectedRoutes;                    
                    plcDiag.OnlineMode = OnlineOfflineMode.Both;
                    plcDiag.ShowDialog();
                }                    
            }
            catch (ErrorException err)
            {
                Report.ReportError(err);
            }

        }

        void exploreTarget_Click(object sender, EventArgs e)
        {
            try
            {
                this.OnExploreTarget();
            }
            catch (Exception ex)
            {
                Report.ReportError(ex);
            }
        }

        /// <summary>
        /// Does nothing unless exactly one target is selected. The command collection pings the
        /// target by IP or host name, then starts explorer.exe on the target's share root. It is
        /// started through BeginExecute with a five-second processing timeout.
        /// </summary>
        protected virtual void OnExploreTarget()
        {
            if (this.SelectedRoutes.Count == 1)
            {
                RouteTarget remote = this.SelectedRoutes[0];

                CommandCollection cmds = new CommandCollection("ExploreTarget", this.commandContext);
                cmds.BreakOnError = false;
                cmds.ProcessingTimeout = TimeSpan.FromSeconds(5);

                /*
                While
                \\<target>
                is a better abstraction, Microsoft Windows rather host/www/... then NetBIOS.
                Therfore here better use the IP address.
                */
                PingCommand pingCmd = new PingCommand(remote, PingStrategy.IPOrHostName, this.commandContext);
                StartProcessCommand folderCmd = new StartProcessCommand("explorer.exe", String.Format(CultureInfo.InvariantCulture, "\\\\{0}", remote.Address), this.commandContext);

                cmds.Add(pingCmd);
                cmds.Add(folderCmd);
                progress.Reset();
                cmds.BeginExecute(null, this.progress);
            }
        }

        void webAccess_Click(object sender, EventArgs e)
        {
            try
            {
                // Progress is reset before the single-selection check, so the percentage ends at
                // 100 even when nothing is opened. Only ErrorException is caught here.
                progress.Reset();
                if (this.SelectedRoutes.Count == 1)
                {
                    this.OnOpenWebConfigurationView(this.SelectedRoutes[0]);
                }
            }
            catch (ErrorException err)
            {
                progress.Status = err.Message;
                Report.ReportError(err);
            }
            finally
            {
                progress.ProgressPercentage = 100;
            }
        }

        protected virtual void OnOpenWebConfigurationView
            (RouteTarget targetSystem)
        {
            // The command is built from the first selected route cast to ConfiguredRoute, so the
            // selection must hold such a route; otherwise the cast throws InvalidCastException.
            StartWebAccessCommand cmd = new StartWebAccessCommand((ConfiguredRoute)this.SelectedRoutes[0], true, this.commandContext);
            cmd.Execute(this.progress);
        }

        void adsPing_Click(object sender, EventArgs e)
        {
            this.OnAdsPing();
        }

        /// <summary>
        /// Starts an ADS ping of the first selected target through BeginExecute, and the hourglass
        /// covers only that start. The outcome is handled in OnPingFinished through
        /// ProcessingFinished. An empty selection throws on the index and is reported like any
        /// other error.
        /// </summary>
        protected virtual void OnAdsPing()
        {
            try
            {
                using (new HourGlass())
                {
                    this.progress.Reset();
                    RouteTarget selectedNode = this.SelectedRoutes[0];

                    PingCommand pingCmd = new PingCommand(selectedNode, PingStrategy.Ads, this.commandContext);
                    // The command receives the SynchronizationContext of the thread that runs this
                    // handler before it starts.
                    pingCmd.Synchronizer = SynchronizationContext.Current;
                    pingCmd.ProcessingFinished += new EventHandler<ProcessingFinishedEventArgs>(this.pingCommand_ExecuteFinished);
                    pingCmd.BeginExecute(null, this.progress);
                }
            }
            catch (Exception ex)
            {
                this.progress.Status = ex.Message;
                this.ReportError(ex.Message);
            }
        }

        void ping_Click(object sender, EventArgs e)
        {
            this.OnPing();
        }

        /// <summary>
        /// Pings by IP or host name when the target's address is registered, and by IP alone
        /// otherwise. Apart from that choice it follows the same pattern as OnAdsPing.
        /// </summary>
        protected virtual void OnPing()
        {
            try
            {
                using (new HourGlass())
                {
                    this.progress.Reset();
                    RouteTarget selectedNode = this.SelectedRoutes[0];

                    PingCommand pingCmd = null;
                    if (selectedNode.IsAddressRegistered)
                    {
                        pingCmd = new PingCommand(selectedNode, PingStrategy.IPOrHostName, this.commandContext);
                    }
                    else
                    {
                        pingCmd = new PingCommand(selectedNode, PingStrategy.IP, this.commandContext);
                    }
                    pingCmd.Synchronizer = SynchronizationContext.Current;
                    pingCmd.ProcessingFinished += new EventHandler<ProcessingFinishedEventArgs>(this.pingCommand_ExecuteFinished);
                    pingCmd.BeginExecute(null, this.progress);
                }
            }
            catch (Exception ex)
            {
                this.progress.Status = ex.Message;
                this.ReportError(ex.Message);
            }
        }

        void pingCommand_ExecuteFinished(object sender, ProcessingFinishedEventArgs args)
        {
            this.OnPingFinished(args);
        }

        /// <summary>
        /// Serves both ping handlers. On success the command's ResultMessage is reported as
        /// information. On failure the text falls back from ResultMessage to the exception message
        /// and then to the fixed text Unknown error, and is reported as a warning.
        /// </summary>
        protected virtual void OnPingFinished(ProcessingFinishedEventArgs args)
        {
            // The cast assumes the event was raised for an asynchronous run, as started through
            // BeginExecute in OnPing and OnAdsPing.
            AsyncProcessingFinishedEventArgs ea = (AsyncProcessingFinishedEventArgs)args;
            this.progress.ProgressPercentage = 100;
            PingCommand cmd = (PingCommand)args.Command;

            if (args.Result == CommandResult.Success)
            {

                string s = cmd.ResultMessage;

                this.progress.Status = s;
                this.ReportInfo(s);
            }
            else
            {
                string s = cmd.ResultMessage;
                if ((s == null) || (s == string.Empty))
                {
                    if (cmd.Exception != null)
                    {
                        s = cmd.Exception.Message;
                    }
                    else
                    {
                        s = "Unknown error";
                    }
                }
                this.progress.Status = s;
                this.ReportWarning(s);
            }

            // The async command is disposed here, after its result has been reported.
            ea.AsyncCommand.Dispose();
        }

        void remoteDesktop_Click(object sender, EventArgs e)
        {
            try
            {
                progress.Reset();
                if (this.SelectedRoutes.Count == 1)
                {
                    this.OnOpenRemoteDesktopView();
                }
            }
            catch (Exception ex)
            {
                progress.Status = ex.Message;
                Report.ReportError(ex);

            }
            finally
            {
                this.progress.ProgressPercentage = 100;
            }
        }

        /// <summary>
        /// Asks for a user name and password first, and only an OK result leads on. The credential
        /// dialog stays open in its using block until the remote desktop call returns.
        /// </summary>
        private void OnOpenRemoteDesktopView()
        {
            string userName = string.Empty;
            System.Security.SecureString password = null;
            RouteTarget target = this.SelectedRoutes[0];

            using (TwinCAT.Security.UserPasswordForm form = new TwinCAT.Security.UserPasswordForm(target))
            {
                if (DialogResult.OK == form.ShowDialog())
                {
                    userName = form.UserName;
                    password = form.Password;
                    using (new HourGlass())
                    {
                        this.OnOpenRemoteDesktopView(target, userName, password);
                        return;
                    }
                }
            }
        }

        protected virtual void OnOpenRemoteDesktopView(RouteTarget targetSystem, string userName, System.Security.SecureString password)
        {
            // The remote desktop client takes no login on its command line, so only the target is handed on.
            RouteTarget routeTarget = targetSystem;

            // Execute runs with the shared progress, and ThrowOnError turns a failed result into
            // an exception, which remoteDesktop_Click reports.
            using (OpenRemoteDesktopCommand cmd = new OpenRemoteDesktopCommand(routeTarget, this.commandContext))
            {
                cmd.Execute(this.progress);
                cmd.ThrowOnError();
            }
        }

        /// <summary>
        /// Shutdown and reboot share OnShutDown and differ only in the flag and in how an error is
        /// reported; both end with progress at 100.
        /// </summary>
        void shutdown_Click(object sender, EventArgs e)
        {
            try
            {
                progress.Reset();
                this.OnShutDown(false);
            }
            catch (Exception ex)
            {
                progress.Status = ex.Message;
                this.ReportError(ex.Message);
            }
            finally
            {
                this.progress.ProgressPercentage = 100;
            }

        }

        void reboot_Click(object sender, EventArgs e)
        {
            try
            {
                progress.Reset();
                this.OnShutDown(true);
            }
            catch (Exception ex)
            {
                this.progress.Status = ex.Message;
                // Writing straight to the message service has the same effect as
                // ReportError(string).
                this.messageService.AddMessage(ex.Message, TwinCAT.Utilities.MessageType.Error);
            }
            finally
            {
                this.progress.ProgressPercentage = 100;
            }
        }

        /// <summary>
        /// Asks a warning-level question with No as the default. On Yes, one ShutDownCommand covers
        /// all selected NetIds. ThrowOnError makes a failed command skip the success message and go
        /// to the click handler's catch block.
        /// </summary>
        protected virtual void OnShutDown(bool reboot)
        {
            RouteTargetCollection selected = this.SelectedRoutes;

            string message = null;
            if (reboot)
            {
                message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_AskReboot_Message,  selected.ToString());
            }
            else
            {
                message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_AskShutDown_Message,  selected.ToString());
            }

            DialogResult result = Report.ShowMessage(
                                                    message,
                                                    MessageType.Warning,
                                                    MessageBoxButtons.YesNo,
                                                    MessageBoxDefaultButton.Button2);

            if (result == DialogResult.Yes)
            {
                using (new HourGlass())
                {
                    string message1 = null;
                    if (reboot)
                    {
                        message1 = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_Reboot_Starting, selected.ToString());
                    }
                    else
                    {
                        message1 = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_Shutdown_Starting, selected.ToString());
                    }
                    this.progress.Status = message1;
                    this.messageService.AddInformation(message1);

                    ShutDownCommand cmd = new ShutDownCommand(selected.ToNetIds(), 0, reboot, this.commandContext);
                    cmd.Execute(this.progress);
                    cmd.ThrowOnError();

                    if (reboot)
                    {
                        message1 = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_Reboot_Succeeded, selected.ToString());
                    }
                    else
                    {
                        message1 = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_ShutDown_Succeeded, selected.ToString());
                    }
                    this.progress.Status = message1;
                    this.messageService.AddInformation(message1);
                }

            }
        }
        
        void editCommands_Click(object sender, EventArgs e)
        {
            try
            {
                this.OnEditCommands();
            }
            catch (Exception ex)
            {
                Report.ReportError(ex);
            }

        }

        protected virtual void OnEditCommands()
        {
        }

        void startRemoteProcess_Click(object sender, EventArgs e)
        {
            this.OnStartRemoteProcess();
        }


        /// <summary>
        /// Lets the user enter a program, command and directory, and wraps them in a
        /// StartProcessCommandInfo named Generic. One command then starts that process on every
        /// selected NetId. Cancelling the dialog only leaves progress at 100.
        /// </summary>
        protected virtual void OnStartRemoteProcess()
        {
  
            try
            {
                RouteTargetCollection selected = this.SelectedRoutes;

                progress.Reset();

                using (StartProcessForm startForm = new StartProcessForm())
                {
                    if (startForm.ShowDialog() == DialogResult.OK)
                    {
                        StartProcessCommandInfo info = new StartProcessCommandInfo("Generic", startForm.Program, startForm.Command, startForm.Directory);
                        string message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_StartProcess_Starting, info.Name, selected.ToString());
                        this.progress.Status = message;
                        this.messageService.AddInformation(message);                        

                        StartRemoteProcessCommand cmd = new StartRemoteProcessCommand(selected.ToNetIds(), info, this.commandContext);
                        cmd.Execute(this.progress);
                        cmd.ThrowOnError();

                        message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_StartProcess_Succeeded, info.Name, selected.ToString());
                        this.progress.Status = message;
                        this.messageService.AddInformation(message);
                        
                    }
                }

            }
            catch(Exception ex)
            {
                this.progress.Status = ex.Message;
                this.messageService.AddMessage(ex.Message, MessageType.Error);
                
            }
            finally
            {
                this.progress.ProgressPercentage = 100;
            }
        }

        void startCommand_Click(object sender, EventArgs e)
        {
            this.OnStartCommand(sender);
        }

        /// <summary>
        /// Runs a predefined command taken from the clicked item's Tag on all selected targets,
        /// after a warning-level confirmation. On any failure only the resource failure text with
        /// the command name is shown, not the exception's own message.
        /// </summary>
        protected virtual void OnStartCommand(object sender)
        {
            RouteTargetCollection selected = this.SelectedRoutes;
            // This cast runs before the try block, so a sender that is not a menu item with a
            // StartProcessCommandInfo Tag makes the exception leave the method.
            StartProcessCommandInfo info = (StartProcessCommandInfo)((ToolStripMenuItem)sender).Tag;

            this.progress.Reset();

            try
            {
                DialogResult result = Report.ShowMessage(
                    string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoteCommand_MessageBox_Ask, info.Name, selected.ToString()),
                    MessageType.Warning,
                    MessageBoxButtons.YesNo,
                    MessageBoxDefaultButton.Button2);

                if (result == DialogResult.Yes)
                {
                    string message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_StartProcess_Starting, info.Name, selected.ToString());
                    this.progress.Status = message;
                    this.messageService.AddInformation(message);
                    
                    StartRemoteProcessCommand cmd = new StartRemoteProcessCommand(selected.ToNetIds(), info, this.commandContext);
                    cmd.Execute(this.progress);
                    cmd.ThrowOnError();

                    message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_StartProcess_Succeeded, info.Name, selected.ToString());
                    this.progress.Status = message;
                    this.messageService.AddInformation(message);
                    
                }

            }
            catch (Exception)
            {
                string message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RouteTargetContextMenuHandler_StartProcess_Failed, info.Name, selected.ToString());
                this.progress.Status = message;
                this.messageService.AddMessage(message, MessageType.Error);                
                
            }
            finally
            {
                this.progress.ProgressPercentage = 100;
            }
                        
        }

        void browseTargetRoutes_Click(object sender, EventArgs e)
        {
            this.OnBrowseTargetRoutes();
        }

        /// <summary>
        /// First checks that the target answers an ADS ping. Any exception, including one from the
        /// routes dialog itself, is reported as TargetNotOnlineException for the first selected
        /// target.
        /// </summary>
        protected virtual void OnBrowseTargetRoutes()
        {
            RouteTarget targetSystem = this.SelectedRoutes[0];

            try
            {
                using (new HourGlass())
                {
                    this.CheckTargetAdsOnline(targetSystem);
                }

                using (RemoteRoutesForm diag = new RemoteRoutesForm(this.SelectedRoutes[0]))
                {
                    diag.ShowDialog();
                }
            }
            catch(Exception)
            {
                TcErrorException err = new TargetNotOnlineException(targetSystem);
                Report.ReportError(err);
            }
        }

        protected CommunicationService CommunicationService
        {
            get
            {
                return SingletonPlugIn<CommunicationService>.Instance;
            }
        }

        /// <summary>
        /// Runs the ping to completion with a NullProgress, so the shared progress display is
        /// untouched, and throws through ThrowOnError when the ping fails.
        /// </summary>
        private void CheckTargetAdsOnline(RouteTarget target)
        {
            using (PingCommand cmd = new PingCommand(target, PingStrategy.Ads, this.commandContext))
            {
                cmd.Execute(new NullProgress());
                cmd.ThrowOnError();                                
            }
        }

        void removeRoute_Click(object sender, EventArgs e)
        {
            this.OnRemoveRoute();
        }

        /// <summary>
        /// Passes the selection and its shared context NetId on with RouteChangeMode.Both. A
        /// selection without a context does nothing.
        /// </summary>
        protected virtual void OnRemoveRoute()
        {
            RouteTargetCollection selected = this.SelectedRoutes;
           
            AmsNetId context = null;
            if (this.SelectedRoutes.TryGetContext(out context))
            {
                this.OnRemoveRoute(this.SelectedRoutes, context, RouteChangeMode.Both);
            }
        }

        void addRoute_Click(object sender, EventArgs e)
        {
            this.OnAddRoute();
        }

        /// <summary>
        /// Adds routes for the selection on the target context, addressed by host name.
        /// </summary>
        protected virtual void OnAddRoute()
        {
            RouteAddressingType addressType = RouteAddressingType.HostName;
            this.OnAddRoute(this.SelectedRoutes, this.targetCtx.NetId, RouteChangeMode.Both, addressType);
        }

        void addSubRoute_Click(object sender, EventArgs e)
        {
            this.OnAddSubRoute();
        }
        /// <summary>
        /// Looks the gateway up again at click time. A missing gateway or selection raises an
        /// exception that is shown as an error message, and progress still ends at 100.
        /// </summary>
        protected void OnAddSubRoute()
        {
            try
            {
                this.progress.Reset();
                RouteTarget gateway = this.routeRegistrar.FindGateway(this.SelectedRoutes[0]);

                this.OnAddSubRoute(gateway, this.SelectedRoutes[0], this.progress);
            }
            catch (Exception ex)
            {
                this.progress.Status = ex.Message;
                this.messageService.AddMessage(ex.Message, MessageType.Error);

            }
            finally
            {
                this.progress.ProgressPercentage = 100;
            }
        }

        /// <summary>
        /// Adds a static sub route through gateway, starting from the local NetId, with targetCtx
        /// as the target context. Both arguments must be non-null.
        /// </summary>
        protected virtual void OnAddSubRoute(RouteTarget gateway, RouteTarget subRoute, IProgressProvider progress)
        {
            if (gateway == null)
            {
                throw new ArgumentNullException("gateway");
            }
            if (subRoute == null)
            {
                throw new ArgumentNullException("subRoute");
            }

            bool added = this.SystemService.AddSubRouteConnectionUI(AmsNetId.Local, this.targetCtx, subRoute, RoutePersistanceType.Static, gateway, progress);
            
        }

        /// <summary>
        /// First locates destination from the target context, using 20 percent of the progress, and
        /// a null result becomes TargetNotFoundException. The remaining progress is split evenly
        /// across the routes, and each route is added as static. Example: with three routes each
        /// gets 100.0 / 3, about 33.3 percent of the remainder, and the double literal keeps that
        /// fraction.
        /// </summary>
        private void OnAddRoute(RouteTargetCollection routes, AmsNetId destination, RouteChangeMode mode, RouteAddressingType addressing)
        {
            this.progress.Reset();

            try
            {
                RouteTarget targetRoute = this.SystemService.SearchTarget(this.targetCtx, destination, TimeSpan.Zero, this.progress.GetSubProgress(20));
                if (targetRoute == null)
                {
                    throw new TargetNotFoundException(destination);
                }

                IProgressProvider subProgress = this.progress.GetAvailableSubProgress();

                if (routes.Count > 0)
                {
                    foreach (RouteTarget route in routes)
                    {
                        this.SystemService.AddRouteUI(this.targetCtx.NetId, targetRoute, route, mode, RoutePersistanceType.Static, addressing, true, true, subProgress.GetSubProgress(100.0 / routes.Count));
                    }
                }
                else
                {
                    // With no routes selected, a broadcast search dialog opens on the located
                    // target instead of adding anything.
                    using (BroadcastSearchForm targetForm = new BroadcastSearchForm(targetRoute))
                    {
                        targetForm.ShowDialog();                        
                    }
                }
            }
            catch (Exception ex)
            {
                this.progress.Status = ex.Message;
                this.ReportError(ex.Message);
            }
            finally
            {
                this.progress.ProgressPercentage = 100;
            }
            
        }

        /// <summary>
        /// The argument checks and the context lookup run before the confirmation, and their
        /// exceptions leave this method uncaught. After Yes, one RemoveRoutesCommand removes all
        /// selected routes from the context target, with errors reported and progress ending at
        /// 100.
        /// </summary>
        private void OnRemoveRoute(RouteTargetCollection selected, AmsNetId context, RouteChangeMode mode)
        {
            if (selected == null)
            {
                throw new ArgumentNullException("selected");
            }

            if (context == null)
            {
                throw new ArgumentException("selected");
            }

            if (selected.Count == 0)
            {
                throw new ArgumentException("No routes specified. Cannot remove route!", "routes");
            }

            RouteTarget contextTarget = this.SystemService.LookupTarget(context);
            if (contextTarget == null)
            {
                throw new TargetNotConnectedException(context);
            }

            this.progress.Reset();

            // The confirmation names both the selected routes and the context target they are
            // removed from.
            string message = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoveRoutes_Confirmation, selected.ToString(), contextTarget);

            DialogResult result = Report.ShowMessage(message, MessageType.Question, MessageBoxButtons.YesNo,
                                  MessageBoxDefaultButton.Button2);
            if (result == DialogResult.Yes)
            {

                //Try to Remove the route

                try
                {
                    using(new HourGlass())
                    {
                        RemoveRoutesCommand cmd = new RemoveRoutesCommand(selected, contextTarget.NetId, mode, this.commandContext);
                        cmd.Execute(this.progress);
                        cmd.ThrowOnError();                        
                    }
                }
                catch (Exception err)
                {
                    this.progress.Status = err.Message;
                    this.ReportError(err.Message);
                }
                finally
                {
                    this.progress.ProgressPercentage = 100;
                }
            }
        }

        void search_Click(object sender, EventArgs e)
        {
            try
            {
                DialogResult result = this.OnShowFindDialog(this.targetCtx, this.SelectedRoutes);
            }
            catch (Exception ex)
            {
                this.ReportError(ex);
            }
            
                
        }

        /// <summary>
        /// Picks the search root: the local system when actLocal is set or nothing is selected,
        /// otherwise the first selected target. It returns the dialog's result, or Ignore when
        /// there is no root.
        /// </summary>
        public virtual DialogResult OnShowFindDialog(RouteTarget context,RouteTargetCollection selected)
        {
            DialogResult result = DialogResult.Ignore;

            AmsNetId netId = null;
            RouteTarget root = null;
            
            if (this.actLocal || (selected == null) || (selected.Count == 0))
            {
                netId = AmsNetId.Local;
                root = RegisteredRoute.Local;
            }
            else
            {
                selected.TryGetContext(out netId);
                root = selected[0];
            }

            if (root != null)
            {
                using (BroadcastSearchForm bcSearch = new BroadcastSearchForm(root))
                {
                    result = bcSearch.ShowDialog();
                }
            }

            return result;
        }


        #endregion

        /// <summary>
        /// All report helpers go to messageService.AddMessage with their severity, and the
        /// Exception overload passes on only the message text.
        /// </summary>
        protected void ReportInfo(string message)
        {
            this.ReportMessage(message, MessageType.Info);
        }
        protected void ReportWarning(string message)
        {
            this.ReportMessage(message, MessageType.Warning);
        }
        protected void ReportError(string message)
        {
            this.ReportMessage(message, MessageType.Error);
        }

        protected void ReportError(Exception ex)
        {
            this.ReportMessage(ex.Message, MessageType.Error);
        }

        protected void ReportMessage(string message, MessageType type)
        {
            this.messageService.AddMessage(message, type);
        }
        
    }
}
