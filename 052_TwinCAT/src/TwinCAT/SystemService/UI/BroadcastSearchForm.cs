/*
 * Lets the user find remote systems as seen from a context target, either by broadcast or by a
 * typed host name or IP search, and then add or remove a route to one of them. Each search is a
 * command object held in _commandSearch: its ProcessingStarted event clears the results,
 * TargetSystemsChanged appends new targets through BeginInvoke, and ProcessingFinished disposes
 * it. enableDisableControls recomputes every button and field state from the running command, the
 * list selection and the target parsed from the edit fields, and is called after almost every
 * change. The list selection and the edit fields update each other, and the _selecting and
 * _settingContent flags stop those updates from feeding back. Adding and removing routes goes
 * through systemService UI calls that report to the shared _progress provider.
 */
namespace TwinCAT.SystemService.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using System.Net;
    using System.Globalization;

    using TwinCAT.Core;
    using TwinCAT.Ads;
    using TwinCAT.Network;

    using TwinCAT.Management;
    using TwinCAT.Services;

    using TwinCAT.PlugInFramework;
    using TwinCAT.SystemService.Commands;
    using TwinCAT.BaseUI;

    using TwinCAT.UI;

    using TwinCAT.Utilities.UI;

    /// <summary>
    /// Implements a <see cref="SystemServiceBaseForm"/> to broadcast search for remote targets
    /// or enter a specific target.
    /// If the target is available, a new best route can be registered.
    /// </summary>
    public partial class BroadcastSearchForm : SystemServiceBaseForm, IUIBroadcastSearch, IUIModalDialog
    {
        /// <summary>
        /// Only BroadcastMode.None is tested anywhere. In that mode the route buttons are hidden
        /// and OnAddRoute and OnRemoveRoute throw NotImplementedException; every other value
        /// behaves like Full.
        /// </summary>
        BroadcastMode _mode = BroadcastMode.Full;
        /// <summary>
        /// The system the search runs from. Its NetId is passed to the search commands and is the
        /// source side of every route check and route change. It is assigned only in the
        /// constructor, and only when DesignModeEvaluator.ProcessingMode is true.
        /// </summary>
        RouteTarget _targetContext;

        SystemServiceContext _commandContext;

        SystemServiceIconManager _iconManager;
        ApplicationInfoService _applicationService;
        bool _useHostName;
        bool _allowRouteChange = true;
        bool _allowAddressingChange = true;
        /// <summary>
        /// Assigned in OnHandleCreated, either to the main progress service or to a local
        /// ProgressIndicator. Reset() before work starts and ProgressPercentage = 100 afterwards
        /// bracket each route change.
        /// </summary>
        IProgressEventProvider _progress;
        bool _showProgress = true;
        /// <summary>
        /// The active search command, or null when none is active. It is read in IsCommandRunning
        /// and cleared in c_ProcessingFinished, both under lock(this), so the running check and the
        /// release cannot interleave.
        /// </summary>
        SearchTargetsBaseCommand _commandSearch;
        /// <summary>
        /// Every target found by the current search, kept separately from what the filter lets into
        /// the list. The Full equality comparer decides what addToTargetsList treats as a
        /// duplicate.
        /// </summary>
        RouteTargetCollection _routesUnfiltered = new RouteTargetCollection(RouteTargetEqualityComparer<RouteTarget>.Full);
        /// <summary>
        /// True while the form itself changes the list selection. It makes the SelectedItemsChanged
        /// handler return at once, so the edit fields are not overwritten by the form's own
        /// selection.
        /// </summary>
        bool _selecting;
        /// <summary>
        /// True while the edit fields are being written by code. It stops the text-changed handlers
        /// from looking the new value up in the list again, which would otherwise start a chain of
        /// reselections.
        /// </summary>
        bool _settingContent;

        /// <summary>
        /// Initializes a new instance of the BroadcastSearchForm.
        /// </summary>
        public BroadcastSearchForm()
            : this(RouteTarget.Local)
        {
        }

        /// <summary>
        /// If a search is still running when the form closes, the command is disposed and dropped
        /// here, so later code no longer sees a running command.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (IsCommandRunning)
            {
                _commandSearch.Dispose();
                _commandSearch = null;
            }
            base.OnClosing(e);
        }
        /// <summary>
        /// Event handlers are detached before the remaining command is disposed, so no late event
        /// can reach the form after disposal. The designer components are disposed afterwards.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_commandSearch != null)
                {
                    _commandSearch.ProcessingStarted -= new EventHandler<ProcessingStartedEventArgs>(c_ProcessingStarted);
                    _commandSearch.ProcessingFinished -= new EventHandler<ProcessingFinishedEventArgs>(c_ProcessingFinished);
                    _commandSearch.TargetSystemsChanged -= new EventHandler<RoutesChangedArgs>(c_TargetSystemsChanged);
                    _commandSearch.Dispose();
                }
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Initializes a new instance of the BroadcastSearchForm.
        /// </summary>
        /// <param name="targetContext">The system to search from.</param>
        public BroadcastSearchForm(RouteTarget targetContext)
        {
            // InitializeComponent must run first because routesListView is used below.
            InitializeComponent();

            // The context is checked only when ProcessingMode is true. An unreachable target makes
            // construction fail with TargetNotConnectedException, so the form never opens for it.
            if (DesignModeEvaluator.ProcessingMode)
            {
                _commandContext = new SystemServiceContext(systemService);
                _targetContext = targetContext;
                if (!systemService.IsReachable(_targetContext))
                {
                    throw new TargetNotConnectedException(_targetContext);
                }
                this.routesListView.TargetContext = targetContext;
            }
        }
        /// <summary>
        /// Gets or sets the search mode.
        /// </summary>
        public BroadcastMode BroadcastMode
        {
            get
            {
                return this._mode;
            }
            // Setting the mode does not refresh any controls. It takes effect at the next
            // enableDisableControls call, and the caption is built only when the handle is
            // created.
            set
            {
                this._mode = value;
            }
        }
        /// <summary>
        /// Runtime setup waits until the window handle exists. Checking rBtnIPAddress raises its
        /// CheckedChanged handler, which parses the edit fields and refreshes the controls before
        /// the progress provider below is assigned.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            if (!DesignModeEvaluator.DesignMode)
            {
                switch(_mode)
                {
                    default:
                        this.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.BroadcastSearchForm_Caption, _targetContext);
                        break;
                }
                rBtnIPAddress.Checked = true;

                // When the plug-in framework offers no main progress service, a local
                // ProgressIndicator is used instead. This way _progress is never null for the
                // search and route calls.
                _progress = this.MainProgress;
                if (_progress == null)
                {
                    _progress = new ProgressIndicator();
                }
                progressProviderBar1.ProgressProvider = _progress;

                _iconManager = SingletonPlugIn<SystemServiceIconManager>.Instance;
                _applicationService = SingletonPlugIn<ApplicationInfoService>.Instance;

                this.Icon = _iconManager.ProductIcon;

                // Final refresh, now that the progress bar, the icon and the radio mode are all
                // set.
                enableDisableControls();
            }
        }
        IServiceContainer ServiceContainer { get { return PlugInFramework.ServiceContainer.Instance;}}
        /// <summary>
        /// TryGetService leaves service null when nothing is registered, so the cast returns null
        /// and OnHandleCreated falls back to its own indicator.
        /// </summary>
        IProgressEventProvider MainProgress
        {
            get
            {
                IPlugIn service = null;
                this.ServiceContainer.TryGetService(typeof(IMainProgressService), out service);
                return (IProgressEventProvider)service;
            }
        }
        /// <summary>
        /// Gets or sets the addressing mode.
        /// </summary>
        public bool UseHostName
        {
            get
            {
                return this._useHostName;
            }
            // The field is not written here. Checking a radio button raises
            // rBtnHostName_CheckedChanged, either directly or through the group unchecking it, and
            // that handler sets _useHostName.
            set
            {
                if (value == true)
                {
                    this.rBtnHostName.Checked = true;
                }
                else
                {
                    this.rBtnIPAddress.Checked = true;
                }
            }
        }
        public bool AllowRouteChange
        {
            get
            {
                return this._allowRouteChange;
            }
            // The controls are refreshed only when the value actually changes. Turning this off
            // also turns off the addressing radio buttons, because enableDisableControls combines
            // the two flags.
            set
            {
                if (this._allowRouteChange != value)
                {
                    this._allowRouteChange = value;
                    enableDisableControls();
                }
            }
        }
        public bool AllowAddressingChange
        {
            get
            {
                return this._allowAddressingChange;
            }
            // This only has an effect while route change is allowed. enableDisableControls ANDs it
            // with allowRouteChange.
            set
            {
                if (this._allowAddressingChange != value)
                {
                    this._allowAddressingChange = value;
                    enableDisableControls();
                }
            }
        }
        SystemServiceClass SystemService
        {
            get
            {
                return SingletonPlugIn<SystemServiceClass>.Instance;
            }
        }
        /// <summary>
        /// If <c>true</c> the search progress is displayed in the progress control.
        /// </summary>
        public bool ShowProgressIndicator
        {
            get
            {
                return _showProgress;
            }
            // This is read only by enableDisableControls, so a change appears at the next refresh.
            set
            {
                _showProgress = value;
            }
        }

        /// <summary>
        /// The hour-glass scope covers only starting the command. The results and the end of the
        /// search arrive later through the command's events.
        /// </summary>
        private void btnBroadcastSearch_Click(object sender, EventArgs e)
        {
            using (new HourGlass())
            {
                OnBroadcastClicked();
            }
        }
        /// <summary>
        /// Any exception that reaches this point is shown as a blinking error icon on tbSearch and
        /// then reported. Nothing here clears that error again.
        /// </summary>
        private void btnEnterHostNameIPAddress_Click(object sender, EventArgs e)
        {
            using (new HourGlass())
            {
                try
                {
                    OnSearchClicked(this.tbSearch.Text);
                }
                catch (Exception ex)
                {
                    this.errorProviderIPAddress.BlinkRate = 200;
                    this.errorProviderIPAddress.BlinkStyle = ErrorBlinkStyle.AlwaysBlink;
                    this.errorProviderIPAddress.SetError(this.tbSearch, ex.Message);
                    TwinCAT.Utilities.Report.ReportError(ex);
                }
            }
        }

        /// <summary>
        /// Returns false both when there is no command and when the command has stopped running.
        /// </summary>
        bool IsCommandRunning
        {
            get
            {
                lock (this)
                {
                    if (_commandSearch != null)
                    {
                        return _commandSearch.IsRunning;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// A search that is already running is cancelled before the new one starts. The handlers
        /// are attached before BeginExecute so that ProcessingStarted cannot be missed. Errors are
        /// reported here and do not propagate to the caller.
        /// </summary>
        void OnBroadcastClicked()
        {
            try
            {

                if (BroadcastCommand.IsSearchRequestRunning)
                {
                    BroadcastCommand.CancelAnyRunningSearch();
                }

                _commandSearch = new BroadcastCommand(_targetContext.NetId, this._commandContext);
                _commandSearch.ProcessingStarted += new EventHandler<ProcessingStartedEventArgs>(c_ProcessingStarted);
                _commandSearch.ProcessingFinished += new EventHandler<ProcessingFinishedEventArgs>(c_ProcessingFinished);
                _commandSearch.TargetSystemsChanged += new EventHandler<RoutesChangedArgs>(c_TargetSystemsChanged);
                _commandSearch.BeginExecute(null, _progress);
            }
            catch (Exception e)
            {
                TwinCAT.Utilities.Report.ReportError(e);
            }
        }
        /// <summary>
        /// Same sequence as OnBroadcastClicked, except that a SearchTargetsCommand looks for the
        /// given host name or IP text from the context target.
        /// </summary>
        void OnSearchClicked(string search)
        {
            try
            {
                if (BroadcastCommand.IsSearchRequestRunning)
                {
                    BroadcastCommand.CancelAnyRunningSearch();
                }

                _commandSearch = new SearchTargetsCommand(_targetContext.NetId, search, this._commandContext);
                _commandSearch.ProcessingStarted += new EventHandler<ProcessingStartedEventArgs>(c_ProcessingStarted);
                _commandSearch.ProcessingFinished += new EventHandler<ProcessingFinishedEventArgs>(c_ProcessingFinished);
                _commandSearch.TargetSystemsChanged += new EventHandler<RoutesChangedArgs>(c_TargetSystemsChanged);
                _commandSearch.BeginExecute(null, _progress);
            }
            catch (Exception e)
            {
                TwinCAT.Utilities.Report.ReportError(e);
            }
        }

        /// <summary>
        /// After the command has been disposed and cleared, IsCommandRunning returns false. The
        /// refresh then re-enables the search controls and hides the Cancel button and the progress
        /// bar.
        /// </summary>
        void c_ProcessingFinished(object sender, ProcessingFinishedEventArgs e)
        {
            lock (this)
            {
                // check and release command handle here
                _commandSearch.Dispose();
                _commandSearch = null;
            }

            enableDisableControls();
        }
        /// <summary>
        /// Clearing both the unfiltered store and the list keeps the results of an earlier search
        /// out of the new one.
        /// </summary>
        void c_ProcessingStarted(object sender, ProcessingStartedEventArgs e)
        {
            // new search
            this._routesUnfiltered.Clear();
            this.routesListView.Clear();
            // init progress control
            _progress.Reset();
            enableDisableControls();
        }
        void c_TargetSystemsChanged(object sender, RoutesChangedArgs e)
        {
            addToTargetsList(e.ChangedTargets);
        }
        /// <summary>
        /// The edited target is null unless all three fields (name, NetId and address) parse, and a
        /// null target disables the Add button.
        /// </summary>
        void enableDisableControls()
        {
            RouteTarget editedTarget = null;
            TryParseRoute(out editedTarget);
            enableDisableControls(editedTarget);
        }
        /// <summary>
        /// Visibility depends only on the flags and the mode, while enabling also depends on the
        /// search state. For example: mode Full, route change allowed, a complete edited target
        /// that is not local and not registered, and no running search enables Add. Remove instead
        /// needs a list selection and a registered edited target. The registration state is taken
        /// from the edited fields, not from the selection. Cancel is shown only while a search
        /// runs, and the search button needs non-empty tbSearch text.
        /// </summary>
        void enableDisableControls(RouteTarget editedTarget)
        {
            bool allowRouteChange = this._allowRouteChange && _mode != BroadcastMode.None;
            bool allowAddressingChange = this._allowAddressingChange && allowRouteChange;

            RouteTargetCollection selected = this.SelectedRoutes;
            bool commandRunning = this.IsCommandRunning;

            bool haveSelectedRoutes = selected.Count > 0;
            bool haveEditedTarget = editedTarget != null;

            // The target counts as registered when the context target is already connected to the
            // edited target's NetId.
            bool registered = haveEditedTarget && this.systemService.IsConnectedFrom(this._targetContext.NetId, editedTarget.NetId, null);

            btnAddRoute.Visible = allowRouteChange;
            btnAddRoute.Enabled = haveEditedTarget && allowRouteChange && !registered && !editedTarget.IsLocal && !commandRunning;
            btnRemoveRoute.Visible = allowRouteChange;
            btnRemoveRoute.Enabled = haveSelectedRoutes && allowRouteChange && registered && !commandRunning;

            rBtnHostName.Enabled = allowAddressingChange && !commandRunning;
            rBtnIPAddress.Enabled = allowAddressingChange && !commandRunning;
            btnEnterHostNameIPAddress.Enabled = tbSearch.Text != string.Empty && !commandRunning;
            this.tbAddress.Visible = this._useHostName;
            this.tbAddress.Enabled = allowRouteChange && !commandRunning;
            this.tbIPAddress.Visible = !this._useHostName;
            this.tbIPAddress.Enabled = allowRouteChange && !commandRunning;
            this.tbNetId.Enabled = allowRouteChange && !commandRunning;

            btnBroadcastSearch.Enabled = !commandRunning;
            progressProviderBar1.Visible = commandRunning && _showProgress;
            btnCancel.Enabled = commandRunning;
            btnCancel.Visible = commandRunning;

            this.tBFilter.Enabled = !commandRunning;
            this.tbSearch.Enabled = !commandRunning;
		}

        /// <summary>
        /// Errors from the guard checks or from the route call are reported here, so the click
        /// handler never throws.
        /// </summary>
        void btnAddRouteRemote_Click(object sender, EventArgs e)
        {
            try
            {
                OnAddRoute();
            }
            catch (Exception ex)
            {
                TwinCAT.Utilities.Report.ReportError(ex);
            }
        }
        /// <summary>
        /// Same error reporting as for Add, with the current list selection as the set to remove.
        /// </summary>
        void btnRemoveRoute_Click(object sender, EventArgs e)
        {
            try
            {
                OnRemoveRoute();
            }
            catch (Exception ex)
            {
                TwinCAT.Utilities.Report.ReportError(ex);
            }
        }
        void OnRemoveRoute()
        {
            OnRemoveRoute( this.SelectedRoutes );
        }
        IIPResolverService NicResolver { get { return SingletonPlugIn<IPResolverService>.Instance; } }
        /// <summary>
        /// For host-name addressing, the context target's adapters are resolved first. The host
        /// name is then resolved against the adapters that have an IP address, and any NICs found
        /// are attached to the target. If either step fails, the route is added without IP
        /// information.
        /// </summary>
        void OnAddRoute()
        {
            RouteTarget target = CreateEditedTarget();
            if (target != null)
            {
                if (target.Addressing == RouteAddressingType.HostName)
                {
                    // add the NIC infor from targetcontext netid
                    ReadOnlyNetworkAdapterCollection sourceAdapters = null;
                    ReadOnlyNetworkAdapterCollection nics = null;
                    bool hasAdapters = false;
                    if (NicResolver.ResolveAdapters(this._targetContext.NetId,
                        out sourceAdapters))
                    {
                        hasAdapters = NicResolver.ResolveAdapters(
                        target.HostName,
                        sourceAdapters.AdaptersWithIPAddress.NICs,
                        out nics);
                    }

                    if (hasAdapters && nics != null)
                    {
                        target.SetIPAddress(nics.AdaptersWithIPAddress.NICs);
                    }
                }
                OnAddRoute(target);
            }
        }
        bool TryParseRoute(out RouteTarget target)
        {
            target = null;

            bool hasName = this.tbRouteName.Text != string.Empty;
            bool hasNetId = this.tbNetId.NetId != AmsNetId.Empty;

            bool hasAddress = false;
            if (_useHostName)
            {
                if (isValidHostName())
                {
                    hasAddress = true;
                }
            }
            else
            {
                if (isValidIPAddress())
                {
                    hasAddress = true;
                }
            }

            if (hasName & hasNetId & hasAddress)
            {
                if (this._useHostName)
                {
                    target = new RouteTarget(
                        this.tbRouteName.Text,
                        this.tbNetId.NetId,
                        this.tbAddress.Text, // hostname
                        this._targetContext.NetId
                        );
                }
                else
                {
                    // we need an IP NIC
                    NICInfo targetAdapter = _targetContext.NetworkInterfaces.GetAdapterOfIP(tbIPAddress.IP);
                    target = new RouteTarget(
                        this.tbRouteName.Text,
                        this.tbNetId.NetId,
                        new NICInfo(this.tbIPAddress.IP, targetAdapter.Mask),
                        this._targetContext.NetId
                        );
                }
                return true;
            }
            return false;
        }
        bool isValidIPAddress()
        {
            if (this.tbIPAddress.IP.Equals(IPAddress.None) | (this.tbIPAddress.IP.Equals(IPAddress.Any)))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// A host name is accepted as soon as it is non-empty. Its syntax is not checked.
        /// </summary>
        bool isValidHostName()
        {
            if (this.tbAddress.Text == string.Empty)
            {
                return false;
            }
            return true;
        }
        RouteTarget CreateEditedTarget()
        {
            RouteTarget target = null;

            if (TryParseRoute(out target))
            {
                return target;
            }
            return null;
        }
        /// <summary>
        /// The guards run in a fixed order and each throws; the click and selection handlers report
        /// the exception. The addressing type comes from the radio buttons, not from
        /// target.Addressing. The route is added from the local system in both directions and made
        /// static. The finally block sets progress to 100 even when AddRouteUI fails.
        /// </summary>
        void OnAddRoute(RouteTarget target)
        {
            if (target == null)
            {
                throw new ArgumentNullException();
            }
            if (_mode == BroadcastMode.None)
            {
                throw new NotImplementedException();
            }
            if (!_allowRouteChange)
            {
                throw new ErrorException("Route change not allowed!");
            }
            if (IsCommandRunning)
            {
                throw new ErrorException("Add Route not allowed during search!");
            }
            if (AdsHelper.IsSameTarget(this._targetContext.NetId, target.NetId))
            {
                throw new ErrorException("Same target!");
            }
            if (this.systemService.IsConnectedFrom(this._targetContext.NetId, target.NetId, null))
            {
                throw new ErrorException("Already registered!");
            }

            try
            {
                _progress.Reset(); // brings up the progress info
                RouteAddressingType addressing = RouteAddressingType.IPAddress;
                if (this.UseHostName)
                {
                    addressing = RouteAddressingType.HostName;
                }
                systemService.AddRouteUI(AmsNetId.Local, this._targetContext, target,
                                            RouteChangeMode.Both,
                                            RoutePersistanceType.Static,
                                            addressing,
                                            true, false,
                                            _progress);
                enableDisableControls();
            }
            finally
            {
                _progress.ProgressPercentage = 100; // closes the progress control
            }
        }

        /// <summary>
        /// Every target is checked against the context target before anything is changed. One match
        /// throws and leaves all routes untouched. Unlike OnAddRoute, the progress is not forced to
        /// 100 afterwards.
        /// </summary>
        void OnRemoveRoute(RouteTargetCollection targets)
        {
            if (targets == null)
            {
                throw new ArgumentNullException("targets");
            }
            if (_mode == BroadcastMode.None)
            {
                throw new NotImplementedException();
            }
            if (!_allowRouteChange)
            {
                throw new ErrorException("Route change not allowed!");
            }
            if (IsCommandRunning)
            {
                throw new ErrorException("Add Route not allowed during search!");
            }
            foreach (RouteTarget target in targets)
            {
                if (AdsHelper.IsSameTarget(this._targetContext.NetId, target.NetId))
                {
                    throw new ErrorException("Same target!");
                }
            }

            _progress.Reset();
            systemService.RemoveRoutesUI(this._targetContext, targets,
                                    RouteChangeMode.Both,
                                    _progress);
            enableDisableControls();
        }

        /// <summary>
        /// Centres the close button horizontally using integer division. For example, a client
        /// width of 400 and a button width of 75 give 200 - 37 = 163.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            int pos = ClientSize.Width / 2 - this.btnClose.Width / 2;

            this.btnClose.Left = pos;
        }

        /// <summary>
        /// Replaces the stored unfiltered set and rebuilds the list from scratch. A target is shown
        /// when its Name contains the filter text, compared case-insensitively in the current
        /// culture; for example, "plc" matches "MyPLC01". An empty filter shows everything.
        /// </summary>
        void updateTargetsList(RouteTargetCollection targets)
        {
            _routesUnfiltered = targets;
            RouteTargetCollection filtered = new RouteTargetCollection();
            if (this.Filter == string.Empty)
            {
                filtered = targets;
            }
            else
            {
                string filter = this.Filter;
                foreach (RouteTarget target in targets)
                {
                    if (target.Name.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        filtered.Add(target);
                    }
                }
            }
            this.SuspendLayout();
            this.routesListView.Clear();
            this.routesListView.AddRange(filtered);
            this.ResumeLayout();
        }
        /// <summary>
        /// Only targets not yet in the unfiltered store are added, using the Full comparer, so a
        /// target reported twice appears once. The filter text is read once, at the start, and
        /// applied to the new targets only.
        /// </summary>
        void addToTargetsList(RouteTargetCollection targets)
        {
            string filter = this.Filter;
            RouteTargetCollection additionalrRoutes = new RouteTargetCollection();
            // update unfiltered list
            foreach (RouteTarget target in targets)
            {
                if (!_routesUnfiltered.Contains(target))
                {
                    _routesUnfiltered.Add(target);
                    if (filter == string.Empty)
                    {
                        additionalrRoutes.Add(target);
                    }
                    else
                    {
                        if (target.Name.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0)
                        {
                            additionalrRoutes.Add(target);
                        }
                    }
                }
            }
            addAsync(additionalrRoutes);
        }
        /// <summary>
        /// BeginInvoke queues the list update on the form's thread and returns immediately, so
        /// result events can come from any thread. It requires that the form's handle already
        /// exists.
        /// </summary>
        void addAsync(RouteTargetCollection filtered)
        {
            Action<RouteTargetCollection> add = (f) =>
            {
                this.SuspendLayout();
                routesListView.AddRange(filtered);
                this.ResumeLayout();
            };
            this.BeginInvoke(add, filtered);

        }

        #region Properties
        /// <summary>
        /// Setting the filter raises tBFilter_TextChanged, which re-filters the stored results at
        /// once.
        /// </summary>
        public string Filter
        {
            get
            {
                return tBFilter.Text;
            }
            set
            {
                tBFilter.Text = value;
            }
        }
        /// <summary>
        /// Returns the list view's own selection collection.
        /// </summary>
        public RouteTargetCollection SelectedRoutes
        {
            get
            {
                RouteTargetCollection targets = new RouteTargetCollection();
                targets = this.routesListView.SelectedRoutes;
                return targets;
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// A null argument becomes an empty collection, which clears the selection. _selecting is
        /// saved and restored instead of being reset, so nested calls keep the outer caller's
        /// suppression in place.
        /// </summary>
        public void SelectRoutes(RouteTargetCollection routes)
        {
            bool selecting = _selecting;
            _selecting = true;
            try
            {
                RouteTargetCollection targetsUpdate = null;
                if (routes == null)
                {
                    targetsUpdate = new RouteTargetCollection();
                }
                else
                {
                    targetsUpdate = routes;
                }

                this.routesListView.SelectedRoutes = targetsUpdate;
            }
            finally
            {
                _selecting = selecting;
            }
        }
        /// <summary>
        /// A null target passes null on to SelectRoutes, which clears the selection.
        /// </summary>
        public void SelectRoute(RouteTarget target)
        {
            RouteTargetCollection targets = null;
            if (target != null)
            {
                targets = new RouteTargetCollection();
                targets.Add(target);
            }
            SelectRoutes(targets);
        }

        /// <summary>
        /// Clears the selection by passing null straight to the list view, with the selection
        /// handler suppressed.
        /// </summary>
        private void deselectAll()
        {
            bool selecting = _selecting;
            _selecting = true;
            try
            {
                this.routesListView.SelectedRoutes = null;
            }
            finally
            {
                _selecting = selecting;
            }
        }

        #endregion
        /// <summary>
        /// Only selections the user makes reach this point. The first selected target fills the
        /// edit fields, and an empty selection clears them. Any exception from setContent is
        /// swallowed, and the controls are still refreshed in the finally block.
        /// </summary>
        void routeTargetsSimpleListView1_SelectedRoutesChanged(object sender, RouteTargetItemCollectionEventArgs e)
        {
            if (_selecting) return;

            using (new HourGlass())
            {
                try
                {
                    RouteTargetItemCollection selected = e.Items;
                    if (selected.Count > 0)
                    {
                        setContent(selected[0].Target);
                    }
                    else
                    {
                        setContent(null);
                    }
                }
                catch (Exception)
                {
                }
                finally
                {
                    enableDisableControls();
                }
            }
        }
        /// <summary>
        /// The caller's _settingContent value is restored afterwards, so nested calls from the text
        /// handlers leave it set. The target must have at least one IP address and must be a
        /// RegisteredRoute, otherwise the cast throws. The host-name field falls back to Name when
        /// HostName is empty.
        /// </summary>
        void setContent(RouteTarget target)
        {
            bool settingContent = this._settingContent;
            try
            {
                _settingContent = true;
                if (target != null)
                {
                    this.tbRouteName.Text = target.Name;
                    this.tbIPAddress.IP = target.IPAddresses[0];
                    if (target.HostName != string.Empty)
                    {
                        this.tbAddress.Text = target.HostName;
                    }
                    else
                    {
                        this.tbAddress.Text = target.Name;
                    }
                    this.tbNetId.NetId = target.NetId;
                    this.tbProtocolTypeValue.Text = ((RegisteredRoute)target).RouteProtocol.ToString();
                }
                else
                {
                    this.tbRouteName.Text = string.Empty;
                    this.tbIPAddress.IP = null;
                    this.tbAddress.Text = string.Empty;
                    this.tbNetId.NetId = null;
                    this.tbProtocolTypeValue.Text = string.Empty;
                }
            }
            finally
            {
                _settingContent = settingContent;
            }
        }

        /// <summary>
        /// Refreshing here enables the explicit search button only while tbSearch has text.
        /// </summary>
        private void txtEnterHostNameIPAddress_TextChanged(object sender, EventArgs e)
        {
            enableDisableControls();
        }

        /// <summary>
        /// This handler also runs when the button is unchecked because its sibling was checked, so
        /// it keeps _useHostName in step both ways. If the fields still parse under the new mode,
        /// the matching list entry is selected without rewriting the fields.
        /// </summary>
        private void rBtnHostName_CheckedChanged(object sender, EventArgs e)
        {

            try
            {
                _settingContent = true;
                if (rBtnHostName.Checked)
                {
                    this._useHostName = true;
                }
                else
                {
                    this._useHostName = false;
                }
                RouteTarget selectedTarget = null;
                if (TryParseRoute(out selectedTarget))
                {
                    this.SelectRoute(selectedTarget);
                }
                enableDisableControls();
            }
            finally
            {
                _settingContent = false;
            }
        }

        /// <summary>
        /// _useHostName is left alone here and is updated only by rBtnHostName's handler. The
        /// refresh uses the parsed target, or null when the fields are incomplete.
        /// </summary>
        private void rBtnIPAddress_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                _settingContent = true;
                RouteTarget selectedTarget = null;
                if (TryParseRoute(out selectedTarget))
                {
                    this.SelectRoute(selectedTarget);
                }
                enableDisableControls(selectedTarget);
            }
            finally
            {
                _settingContent = false;
            }
        }

        private void tbRouteName_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// A NetId that matches a target in the list selects the first match and copies it into all
        /// fields. The refresh then uses the match, or null when nothing matched, so Add and Remove
        /// follow the list match rather than the parsed fields.
        /// </summary>
        private void tbNetId_TextChanged(object sender, EventArgs e)
        {
            if (!_settingContent)
            {
                try
                {
                    _settingContent = true;
                    RouteTarget selectedTarget = null;
                    AmsNetId netId = this.tbNetId.NetId;
                    if (netId != null)
                    {
                        RouteTargetCollection routes = null;
                        if (this.routesListView.Routes.TryGet(netId, out routes))
                        {
                            if ((routes != null) && (routes.Count > 0))
                            {
                                selectedTarget = routes[0];
                                this.SelectRoute(selectedTarget);
                                this.setContent(selectedTarget);
                            }
                        }
                    }
                    enableDisableControls(selectedTarget);
                }
                finally
                {
                    _settingContent = false;
                }
            }
        }

        /// <summary>
        /// Same lookup as for the NetId, keyed by IP address. Writing tbIPAddress inside setContent
        /// does not come back here, because _settingContent is already true.
        /// </summary>
        private void tbIPAddress_TextChanged(object sender, EventArgs e)
        {
            if (!_settingContent)
            {
                try
                {
                    _settingContent = true;
                    RouteTargetCollection routes = null;
                    RouteTarget selectedTarget = null;
                    IPAddress ip = this.tbIPAddress.IP;
                    if (ip != null)
                    {
                        if (this.routesListView.Routes.TryGet(ip, out routes))
                        {
                            selectedTarget = routes[0];
                            this.SelectRoute(selectedTarget);
                            this.setContent(selectedTarget);
                        }
                    }
                    enableDisableControls(selectedTarget);
                }
                finally
                {
                _settingContent = false;
                }
           }
        }

        private void tbAddress_TextChanged(object sender, EventArgs e)
        {
            if (!_settingContent)
            {
                RouteTargetCollection routes = null;
                RouteTarget selectedTarget = null;
                IPAddress ip = null;
                if (IPAddress.TryParse(this.tbAddress.Text, out ip))
                {
                    if (this.routesListView.Routes.TryGet(ip, out routes))
                    {
                        selectedTarget = routes[0];
                        this.SelectRoute(selectedTarget);
                        this.setContent(selectedTarget);
                    }
                }
                else
                {
                    if (this.routesListView.Routes.TryGet(this.tbAddress.Text, out routes))
                    {
                        selectedTarget = routes[0];
                        this.SelectRoute(selectedTarget);
                        this.setContent(selectedTarget);
                    }

                }
                enableDisableControls(selectedTarget);
            }
        }

        /// <summary>
        /// Enter starts a targeted search when tbSearch has text and a broadcast when it is empty.
        /// Marking the key handled stops further processing of it.
        /// </summary>
        private void tbSearch_KeyDown(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Return)
                {
                    if (this.tbSearch.Text != string.Empty)
                    {
                        OnSearchClicked(this.tbSearch.Text);
                    }
                    else
                    {
                        OnBroadcastClicked();
                    }
                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                TwinCAT.Utilities.Report.ReportError(ex);
            }
        }

        /// <summary>
        /// Re-filtering works on the stored results, so no new search is needed.
        /// </summary>
        private void tBFilter_TextChanged(object sender, EventArgs e)
        {
            updateTargetsList(this._routesUnfiltered);
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            try
            {
                OnCancelSearch();
            }
            catch (Exception ex)
            {
                TwinCAT.Utilities.Report.ReportError(ex);
            }
        }
        /// <summary>
        /// Only asks the command to stop. The command is disposed later, when its
        /// ProcessingFinished event arrives.
        /// </summary>
        void OnCancelSearch()
        {
            _commandSearch.CancelRequest();
        }

        /// <summary>
        /// The guards return quietly instead of throwing. Only a single entered item acts: an
        /// unconnected target is added and a connected one is removed. Entering several items at
        /// once does nothing.
        /// </summary>
        private void routesListView_RoutesSelectionEntered(object sender, RouteTargetItemCollectionEventArgs e)
        {
            if (!_allowRouteChange)
            {
                return;
            }
            if (IsCommandRunning) 
            {
                return;
            }
            try
            {
                if (e.Items.Count == 1)
                {
                    RouteTargetItem item = e.Items[0];
                    if (!item.IsConnected)
                    {
                        OnAddRoute(item.Target);
                    }
                    else
                    {
                        OnRemoveRoute(e.Items.Routes);
                    }
                }
            }
            catch (Exception ex)
            {
                TwinCAT.Utilities.Report.ReportError(ex);
            }
        }
    }
}
