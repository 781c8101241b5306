/*
 * Shows a dialog with the routes registered on one remote target system on the left and candidate
 * systems that could be added as routes on the right. The constructor stores the target, then
 * builds and positions the controls. Loading the route data waits until the window handle exists,
 * and any failure there, including an unreachable target, is reported instead of thrown. The
 * candidate list filters out the net IDs of the registered routes plus the target's own net ID,
 * and this filter is rebuilt after every add or remove. Add and Remove are enabled only while
 * exactly one item is selected in their own list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TwinCAT.PlugInFramework;
using TwinCAT.Management;
using TwinCAT.Utilities;
using TwinCAT.Utilities.UI;
using TwinCAT.Services;
using TwinCAT.Ads;
using System.Globalization;

namespace TwinCAT.SystemService.UI
{
    /// <summary>
    /// Dialog for editing remote routes
    /// </summary>
    public class RemoteRoutesForm : Form
    {
        /// <summary>
        /// Target system whose routes are edited; it also feeds the caption, the left group box
        /// title and the candidate filter list.
        /// </summary>
        private RouteTarget _targetSystem;
        private System.ComponentModel.IContainer components;

        private RegisteredRoutesListView _registeredRoutesView;
        private Button btnOK;
        private Button btnAdd;
        private Button btnRemove;
        private GroupBox _groupBoxRemote;
        private GroupBox _groupBoxLocal;
        private DistributedSystemsListView _potentialRoutesView;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="remoteSystem">Remote system</param>
        public RemoteRoutesForm(RouteTarget remoteSystem)
        {
            // Stored before InitializeComponent so the target is set before any later step reads
            // it.
            _targetSystem = remoteSystem;
            InitializeComponent();
            // Runs after InitializeComponent because layout reads btnOK.Height and sizes the group
            // boxes, which must already exist.
            layout();
        }

        /// <summary>
        /// Raises OnHandleCreated event
        /// </summary>
        /// <param name="e">Event argument</param>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Skipped in the designer so no plug-in singletons or route queries are touched there;
            // exceptions from Init are reported here and never reach the caller.
            if(! DesignModeEvaluator.DesignMode)
            {
                try
                {
                    Init();
                }
                catch(Exception ex)
                {
                    Report.ReportError(ex);
                }
            }
        }

        /// <summary>
        /// Initializes the controls
        /// </summary>
        private void Init()
        {
            this.Icon = SingletonPlugIn<SystemServiceIconManager>.Instance.ProductIcon;

            // An unreachable target throws before either list is filled, so the caught exception
            // in OnHandleCreated leaves both views empty.
            if (false == SystemService.IsReachable(_targetSystem))
                throw new TargetNotRegisteredException((IRouteInfo)_targetSystem);

            _registeredRoutesView.SetContext(_targetSystem, RouteType.Actual);
            
            // The target's own net ID is appended next, so the filter holds every registered route
            // plus the target itself.
            IList<AmsNetId> netIds = _registeredRoutesView.Routes.ToNetIds();

            //Add the target system to the net id list so it's filtered out in the potential routes list
            netIds.Add(_targetSystem.NetId);
            _potentialRoutesView.SetTargets(_targetSystem, netIds);

            // The target is formatted into the caption with its ToString, which the group box
            // title below reuses.
            this.Text = string.Format(CultureInfo.CurrentCulture, Properties.Resources.RemoteRoutesForm_Caption, _targetSystem);

            this._groupBoxRemote.Text = _targetSystem.ToString();
            this._groupBoxLocal.Text = Properties.Resources.RemoteRoutesForm_SystemsToAdd;

            _registeredRoutesView.SelectedItemsChanged += _remoteRoutesView_SelectedRoutesChanged;
            _potentialRoutesView.SelectedItemsChanged += _localRoutesView_SelectedRoutesChanged;

            enableDisableButtons();
        }

        /// <summary>
        /// Each button needs exactly one selected item; zero or several selected items disable it.
        /// </summary>
        private void enableDisableButtons()
        {
            this.btnAdd.Enabled = this._potentialRoutesView.SelectedRoutes.Count == 1;
            this.btnRemove.Enabled = this._registeredRoutesView.SelectedRoutes.Count == 1;
        }

        /// <summary>
        /// Gets the system service plugin class
        /// </summary>
        public SystemServiceClass SystemService
        {
            get
            {
                return SingletonPlugIn<SystemServiceClass>.Instance;
            }
        }


        /// <summary>
        /// Is called if local route is to be added remotely
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event argument</param>
        private void btnAdd_Click(object sender, EventArgs e)
        {
            try
            {
                // New routes are always added with IP addressing, never host-name addressing.
                RouteAddressingType routeType = RouteAddressingType.IPAddress;

                _registeredRoutesView.OnAddRoute(_potentialRoutesView.SelectedRoutes, RouteChangeMode.Single, routeType);
                // The filter list is rebuilt from the updated registered routes, so a newly added
                // system drops out of the candidates.
                IList<AmsNetId> netIds = _registeredRoutesView.Routes.ToNetIds();
                netIds.Add(_targetSystem.NetId);
                _potentialRoutesView.SetTargets(_targetSystem, netIds);
                this.enableDisableButtons();
            }
            catch(Exception ex)
            {
                Report.ReportError(ex);
            }
        }

        /// <summary>
        /// Is called if local route is to be removed remotely
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event argument</param>
        private void btnRemove_Click(object sender, EventArgs e)
        {
            try
            {
                _registeredRoutesView.OnRemoveRoute(_registeredRoutesView.SelectedRoutes, RouteChangeMode.Single);
                // After removal the system is no longer in the filter, so it can appear again as a
                // candidate.
                IList<AmsNetId> netIds = _registeredRoutesView.Routes.ToNetIds();
                netIds.Add(_targetSystem.NetId);
                _potentialRoutesView.SetTargets(_targetSystem, netIds);
                this.enableDisableButtons();
            }
            catch(Exception ex)
            {
                Report.ReportError(ex);
            }
        }

        /// <summary>
        /// Is called if local route selection changed
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event argument</param>
        private void _localRoutesView_SelectedRoutesChanged(object sender, RouteTargetItemCollectionEventArgs e)
        {
            this.enableDisableButtons();
        }

        /// <summary>
        /// Is called if remote route selection changed
        /// </summary>
        /// <param name="sender">Event sender</param>
        /// <param name="e">Event argument</param>
        private void _remoteRoutesView_SelectedRoutesChanged(object sender, RouteTargetItemCollectionEventArgs e)
        {
            this.enableDisableButtons();
        }

        /// <summary>
        /// Raises resize event
        /// </summary>
        /// <param name="e">Event argument</param>
        protected override void OnResize(EventArgs e)
        {
            // Layout runs before base.OnResize, so Resize event subscribers already see the new
            // control positions.
            layout();
            base.OnResize(e);
        }


        private void layout()
        {
            int xborder = 6;

            int formWidth = this.ClientSize.Width;
            int formHeight = this.ClientSize.Height;

            // Two equal boxes share the width, with three borders: left, middle and right.
            // Example: a 400 by 300 client area with a 23-pixel OK button gives (400 - 18) / 2 =
            // 191 wide and 300 - 18 - 23 = 259 high. Integer division drops the remainder of an
            // odd width.
            int labelWidth = (formWidth - 3 * xborder) / 2;
            int boxHeight = formHeight - 3 * xborder - btnOK.Height;

            this._groupBoxRemote.Size = new Size(labelWidth, boxHeight);
            this._groupBoxLocal.Size = new Size(labelWidth, boxHeight);

            this._groupBoxRemote.Location = new Point(xborder, xborder);
            // Right box starts after two borders plus the left box's width: 12 + 191 = 203 in the
            // example.
            this._groupBoxLocal.Location = new Point(2 * xborder + labelWidth, xborder);

            // The OK button is centred under the boxes: with a 75-pixel button, x = (400 - 75) / 2
            // = 162 and y = 259 + 12 = 271.
            btnOK.Location = new Point((formWidth - btnOK.Width) / 2, boxHeight + xborder * 2);
        }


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

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// Erforderliche Methode für die Designerunterstützung. Der Inhalt der Methode
        /// darf nicht mit dem Code-Editor geändert werden.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RemoteRoutesForm));
            this.btnOK = new System.Windows.Forms.Button();
            this.btnAdd = new System.Windows.Forms.Button();
            this.btnRemove = new System.Windows.Forms.Button();
            this._groupBoxRemote = new System.Windows.Forms.GroupBox();
            this._registeredRoutesView = new RegisteredRoutesListView();
            this._groupBoxLocal = new System.Windows.Forms.GroupBox();
            this._potentialRoutesView = new DistributedSystemsListView();
            this._groupBoxRemote.SuspendLayout();
            this._groupBoxLocal.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Name = "btnOK";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // btnAdd
            // 
            resources.ApplyResources(this.btnAdd, "btnAdd");
            this.btnAdd.Name = "btnAdd";
            this.btnAdd.UseVisualStyleBackColor = true;
            this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
            // 
            // btnRemove
            // 
            resources.ApplyResources(this.btnRemove, "btnRemove");
            this.btnRemove.Name = "btnRemove";
            this.btnRemove.UseVisualStyleBackColor = true;
            this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
            // 
            // _groupBoxRemote
            // 
            this._groupBoxRemote.Controls.Add(this._registeredRoutesView);
            this._groupBoxRemote.Controls.Add(this.btnRemove);
            resources.ApplyResources(this._groupBoxRemote, "_groupBoxRemote");
            this._groupBoxRemote.Name = "_groupBoxRemote";
            this._groupBoxRemote.TabStop = false;
            // 
            // _registeredRoutesView
            // 
            this._registeredRoutesView.AllowPing = true;
            this._registeredRoutesView.AllowPlcBrowsing = false;
            this._registeredRoutesView.AllowRemoteDesktop = false;
            this._registeredRoutesView.AllowWebConfig = false;
            resources.ApplyResources(this._registeredRoutesView, "_registeredRoutesView");
            this._registeredRoutesView.ColumnsActivated = RouteTargetColumnFlags.MaskSimple;
            this._registeredRoutesView.Name = "_registeredRoutesView";
            this._registeredRoutesView.SelectedItemsChanged += new System.EventHandler<RouteTargetItemCollectionEventArgs>(this._remoteRoutesView_SelectedRoutesChanged);
            // 
            // _groupBoxLocal
            // 
            this._groupBoxLocal.Controls.Add(this._potentialRoutesView);
            this._groupBoxLocal.Controls.Add(this.btnAdd);
            resources.ApplyResources(this._groupBoxLocal, "_groupBoxLocal");
            this._groupBoxLocal.Name = "_groupBoxLocal";
            this._groupBoxLocal.TabStop = false;
            // 
            // _potentialRoutesView
            // 
            this._potentialRoutesView.AllowPing = true;
            this._potentialRoutesView.AllowPlcBrowsing = false;
            this._potentialRoutesView.AllowRemoteCommands = false;
            this._potentialRoutesView.AllowRemoteCommandsEdit = false;
            this._potentialRoutesView.AllowRemoteDesktop = false;
            this._potentialRoutesView.AllowRemoteShutdown = false;
            this._potentialRoutesView.AllowRouteAssignment = false;
            this._potentialRoutesView.AllowWebConfig = false;
            resources.ApplyResources(this._potentialRoutesView, "_potentialRoutesView");
            this._potentialRoutesView.ColumnsActivated = ((RouteTargetColumnFlags)((((RouteTargetColumnFlags.NetId | RouteTargetColumnFlags.IPAddresses)
                        | RouteTargetColumnFlags.Address)
                        | RouteTargetColumnFlags.TwinCATVersion)
                        | RouteTargetColumnFlags.OSVersion));
            this._potentialRoutesView.Name = "_potentialRoutesView";
            this._potentialRoutesView.ShowLocalSystem = false;
            this._potentialRoutesView.ShowActualRoutes = true;
            this._potentialRoutesView.UseHostName = false;
            this._potentialRoutesView.SelectedItemsChanged += new System.EventHandler<RouteTargetItemCollectionEventArgs>(this._localRoutesView_SelectedRoutesChanged);
            // 
            // RemoteRoutesForm
            // 
            this.AcceptButton = this.btnOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._groupBoxLocal);
            this.Controls.Add(this._groupBoxRemote);
            this.Controls.Add(this.btnOK);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "RemoteRoutesForm";
            this.ShowInTaskbar = false;
            this._groupBoxRemote.ResumeLayout(false);
            this._groupBoxLocal.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
