/*
 * Lets the user pick a target system: a list of route targets sits in a group box above a route
 * editor, with Find and Refresh buttons and two radio buttons that choose between IP address and
 * host name entry. Selecting exactly one list item copies its target into the route editor, and
 * any other selection clears it. SelectedRoute reads the editor and writes to both the list and
 * the editor. Two flags, _selecting and _addressStyleChanging, stop handlers from re-entering
 * while the control updates its own children. OnLayout places every child by hand on handle
 * creation and on each resize, and RouteChanged and ContentChanged pass editor changes on to
 * owners.
 */
using System;
using System.Text;
using System.Windows.Forms;
using TwinCAT.Utilities;
using TwinCAT.Utilities.UI;
using System.Drawing;
using TwinCAT.SystemService;
using System.ComponentModel;

namespace TwinCAT.SystemService.UI
{
    public class SelectSystemControl : SystemServiceBaseControl
    {
        #region Overrides of Control

        /// <summary>
        /// Once a window handle exists, places the children and applies button visibility, except
        /// in design mode, where both steps are skipped.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (!TwinCAT.Utilities.UI.DesignModeEvaluator.DesignMode)
            {
                this.OnLayout();
                this.enableDisableControls();
            }
        }


        #endregion

        #region Events

        #region Button Handling
        /// <summary>
        /// Refresh failures go to Report.ReportError and do not leave the click handler as an
        /// exception.
        /// </summary>
        private void btnRefresh_Click(object sender, EventArgs e)
        {
            try
            {
                this.OnRefresh();
            }
            catch (Exception ex)
            {
                Report.ReportError(ex);
            }
        }

        private void OnRefresh()
        {
            // The HourGlass is disposed when the block ends, even if RefreshRouteTargets throws.
            using (TwinCAT.Utilities.UI.HourGlass hourGlass = new TwinCAT.Utilities.UI.HourGlass())
            {
                this.routeTargetsListView1.RefreshRouteTargets();
            }
        }

        /// <summary>
        /// Uses the same error handling as Refresh: exceptions from the find dialog are reported,
        /// not rethrown.
        /// </summary>
        private void btnFind_Click(object sender, EventArgs e)
        {
            try
            {
                this.OnFind();
            }
            catch (Exception ex)
            {
                Report.ReportError(ex);
            }
        }

        private void OnFind()
        {
            DialogResult dialogResult = this.routeTargetsListView1.OnShowFindDialog();
        }

        #endregion


        #endregion

        #region Layout Handling
        /// <summary>
        /// Positions all children from the client size, using delta as the margin. The group box
        /// fills the width and whatever height is left above the route editor and button row.
        /// Example with a 400 x 300 client area, routeControl1 40 high, btnFind 23 high and delta
        /// 6: list width 400 - 12 = 388, list height 300 - 40 - 23 - 30 = 207, editor top 6 + 207 +
        /// 6 = 219, Find top 6 + 207 + 40 + 12 = 265, Refresh left 6 + 388 - btnRefresh.Width.
        /// </summary>
        protected virtual void OnLayout()
        {
            this.SuspendLayout();
            int groupBoxWidht = this.ClientRectangle.Width;
            int groupBoxHeight = this.ClientRectangle.Height;

            int targetListViewWidth = groupBoxWidht - (2 * delta);
            int targetListViewHeight = groupBoxHeight - routeControl1.Height - btnFind.Height - (5 * delta);

            int routeControlWidth = targetListViewWidth;
            int routeControlHeight = routeControl1.Height;

            int groupBoxLeft = this.delta;
            int groupBoxTop = this.delta;

            int routeControlLeft = this.delta;
            int routeControlTop = groupBoxTop + targetListViewHeight + this.delta;
            int btnFindLeft = this.delta;
            int btnFindTop = groupBoxTop + targetListViewHeight + routeControlHeight + (2 * delta);

            // Refresh is right-aligned with the group box edge, and both radio buttons share this
            // left edge.
            int btnRefreshLeft = groupBoxLeft + targetListViewWidth - btnRefresh.Width;
            int btnRefreshTop = groupBoxTop + targetListViewHeight + routeControl1.Height + (2 * delta);

            int rbIPLeft = groupBoxLeft + targetListViewWidth - btnRefresh.Width;
            // rbIP sits two margins below the list, and rBHostName sits one button height plus two
            // margins below rbIP.
            int rbIPTop = groupBoxTop + targetListViewHeight + (2 * delta);
            int rbHostNameLeft = groupBoxLeft + targetListViewWidth - btnRefresh.Width;
            int rbHostNameTop = rbIPTop + rBHostName.Height + (2 * delta);

            groupBox1.Left = groupBoxLeft;
            groupBox1.Top = groupBoxTop;
            groupBox1.Width = targetListViewWidth;
            groupBox1.Height = targetListViewHeight;

            routeControl1.Left = routeControlLeft;
            routeControl1.Top = routeControlTop;
            routeControl1.Width = routeControlWidth;
            routeControl1.Height = routeControlHeight;

            this.rbIP.Location = new Point(rbIPLeft, rbIPTop);
            this.rBHostName.Location = new Point(rbHostNameLeft, rbHostNameTop);

            btnFind.Location = new Point(btnFindLeft, btnFindTop);
            btnRefresh.Location = new Point(btnRefreshLeft, btnRefreshTop);

            this.rightListView1 = groupBox1.Right;


            this.ResumeLayout();
        }

        /// <summary>
        /// Each resize recomputes every child position from the new client size.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.OnLayout();
        }

        private int rightListView1 = -1;

        /// <summary>
        /// Margin in pixels that OnLayout uses between the edges and the children.
        /// </summary>
        private int delta = 6;

        /// <summary>
        /// Shows or hides Find and Refresh from their Allow flags. It runs on handle creation and
        /// after selection or route changes, so a later change to AllowSearch takes effect only at
        /// the next of those calls.
        /// </summary>
        private void enableDisableControls()
        {
            this.btnRefresh.Visible = this._allowRefresh;
            this.btnFind.Visible = this._allowSearch;

            bool bEnable = this.routeControl1.IsValidTarget;
            if (bEnable == false)
            {
                if (this.routeTargetsListView1.SelectedRoutes.Count > 0)
                {
                    bEnable = true;
                }
            }
        }
        #endregion

        #region Route Handling
        /// <summary>
        /// Copies the single selected list target into the route editor. With MultiSelect off, any
        /// other count, such as zero after deselection, clears the editor. While _selecting is set,
        /// a nested call returns at once, and finally resets the flag even if a setter throws.
        /// </summary>
        private void routeTargetsListView1_SelectedRoutesChanged(object sender, RouteTargetItemCollectionEventArgs e)
        {
            if (this._selecting == false)
            {
                try
                {
                    this._selecting = true;
                    if (e.Items.Count == 1)
                    {
                        this.routeControl1.RouteTarget = e.Items[0].Target;
                    }
                    else
                    {
                        this.routeControl1.RouteTarget = null;
                    }
                    this.enableDisableControls();
                }
                finally
                {
                    this._selecting = false;
                }
            }
        }
        #endregion


        /// <summary>
        /// True while the control is updating the list or route editor itself, so selection and
        /// route handlers triggered by those updates skip their own work.
        /// </summary>
        private bool _selecting = false;
        #region Public Properties
        /// <summary>
        /// Reads the route editor's target. After setRoute assigns a route the list does not
        /// contain, this can differ from the list selection. Writing goes through setRoute.
        /// </summary>
        public RouteTarget SelectedRoute
        {
            // Wert abfragen
            get { return this.routeControl1.RouteTarget; }
            // Wert setzen
            set { this.setRoute(value); }
        }
        #endregion

        #region Event SelectSystemControl.ContentChanged
        public event EventHandler ContentChanged;
        #endregion

        /// <summary>
        /// Forwards the route editor's ContentChanged with this control as the sender.
        /// </summary>
        private void routeControl1_ContentChanged(object sender, EventArgs e)
        {
            if (this.ContentChanged != null)
            {
                this.ContentChanged(this, new EventArgs());
            }
        }
        #region Event SelectSystemControl.RouteChanged
        public event EventHandler RouteChanged;
        #endregion

        /// <summary>
        /// Updates button visibility unless a selection change is already in progress, then raises
        /// RouteChanged in every case, so owners are notified even when the change came from list
        /// selection.
        /// </summary>
        private void routeControl1_RouteChanged(object sender, EventArgs e)
        {
            if (this._selecting == false)
            {
                try
                {
                    this._selecting = true;
                    this.enableDisableControls();
                }
                finally
                {
                    this._selecting = false;
                }
            }
            if (this.RouteChanged != null)
            {
                this.RouteChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Maps rbIP to AddressStyle: checked means IPAddress, unchecked means AddressString.
        /// rBHostName has no handler; checking it unchecks rbIP in the shared container, which
        /// raises this handler. The flag blocks re-entry when AddressStyle sets the radio buttons
        /// itself.
        /// </summary>
        private void rbIP_CheckedChanged(object sender, EventArgs e)
        {
            if (this._addressStyleChanging == false)
            {
                RouteControlStyle style = RouteControlStyle.IPAddress;
                try
                {
                    this._addressStyleChanging = true;
                    if (rbIP.Checked)
                    {
                        style = RouteControlStyle.IPAddress;
                    }
                    else
                    {
                        style = RouteControlStyle.AddressString;
                    }
                    this.AddressStyle = style;
                }
                finally
                {
                    this._addressStyleChanging = false;
                }
            }
        }

        /// <summary>
        /// Set while the radio buttons and AddressStyle update each other, which breaks the loop
        /// between rbIP_CheckedChanged and the AddressStyle setter.
        /// </summary>
        private bool _addressStyleChanging = false;

        private RouteControlStyle _addressStyle = RouteControlStyle.IPAddress;

        /// <summary>
        /// Chooses IP address or address string entry for the route editor. The designer default
        /// matches the field's starting value, IPAddress.
        /// </summary>
        [Category("Content")]
        [DefaultValue(typeof(RouteControlStyle), "IPAddress")]
        public RouteControlStyle AddressStyle
        {
            get
            {
                return this._addressStyle;
            }
            // An unchanged value is ignored. Otherwise the value is stored and applied to the
            // editor, and, unless a radio button caused the change, the matching button is
            // checked. Example: setting AddressString from code checks rBHostName, which unchecks
            // rbIP; its CheckedChanged handler then returns at once because the flag is set.
            set
            {
                if (this._addressStyle != value)
                {
                    this._addressStyle = value;
                    this.routeControl1.Style = value;
                    if (this._addressStyleChanging == false)
                    {
                        try
                        {
                            this._addressStyleChanging = true;
                            if (_addressStyle == RouteControlStyle.IPAddress)
                            {
                                this.rbIP.Checked = true;
                            }
                            else
                            {
                                this.rBHostName.Checked = true;
                            }

                        }
                        finally
                        {
                            this._addressStyleChanging = false;
                        }
                    }
                }
            }
        }

        #region Search
        private bool _allowSearch = true;

        /// <summary>
        /// Controls Find button visibility; the new value is applied only when
        /// enableDisableControls next runs.
        /// </summary>
        public bool AllowSearch
        {
            get { return this._allowSearch; }
            set { this._allowSearch = value; }
        }
        #endregion

        #region Refresh
        private bool _allowRefresh = true;

        /// <summary>
        /// Read-only: nothing in this class assigns _allowRefresh after its initializer, so it
        /// stays true.
        /// </summary>
        public bool AllowRefresh
        {
            get { return this._allowRefresh; }
        }

        #endregion

        #region Private properties

        /// <summary>
        /// set the whole route
        /// </summary>
        private void setRoute(RouteTarget route)
        {
            // The route is selected in the list only if the list contains it; otherwise, and for
            // null, the list selection is cleared. The editor is assigned last so that it holds
            // the given route even when the list lacks it, overriding anything the selection
            // handler set.
            RouteTargetCollection routes = new RouteTargetCollection();
            if (route != null && this.routeTargetsListView1.Contains(route) == true)
            {
                routes.Add(route);
            }
            this.routeTargetsListView1.SelectedRoutes = routes;
            this.routeControl1.RouteTarget = route;
        }
        #endregion

        #region Constructor
        /// <summary>
        /// creates an instance of the control
        /// </summary>
        public SelectSystemControl()
        {
            // After InitializeComponent, ShowLocalSystem is turned on (overriding its designer
            // value, false), and RouteTarget.Local becomes the context for both the list and the
            // route editor.
            this.InitializeComponent();
            this.routeTargetsListView1.ShowLocalSystem = true;
            TargetContext = RouteTarget.Local;
            this.routeControl1.ContentChanged += new EventHandler(routeControl1_ContentChanged);
            this.routeControl1.RouteChanged += new EventHandler(routeControl1_RouteChanged);
        }

        /// <summary>
        /// Hidden from designer serialization. Setting it passes the same target to the list and
        /// the route editor, so both work against one context.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RouteTarget TargetContext
        {
            get
            {
                return this.routeTargetsListView1.TargetContext;
            }
            set
            {
                routeTargetsListView1.TargetContext = value;
                this.routeControl1.TargetContext = value;
            }
        }
        #endregion

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;
        private DistributedSystemsListView routeTargetsListView1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnRefresh;
        private System.Windows.Forms.Button btnFind;
        private System.Windows.Forms.ToolTip toolTip1;
        private RouteControl routeControl1;
        private System.Windows.Forms.RadioButton rbIP;
        private System.Windows.Forms.RadioButton rBHostName;

        /// <summary>
        /// Disposes the designer container that holds the tooltip, then lets the base class release
        /// the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer setup: single selection in the list, IP style in both the route editor and
        /// rbIP, and handlers for list selection, both buttons, editor content and rbIP.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectSystemControl));
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.routeTargetsListView1 = new DistributedSystemsListView();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.btnFind = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.routeControl1 = new RouteControl();
            this.rbIP = new System.Windows.Forms.RadioButton();
            this.rBHostName = new System.Windows.Forms.RadioButton();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.routeTargetsListView1);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            this.toolTip1.SetToolTip(this.groupBox1, resources.GetString("groupBox1.ToolTip"));
            // 
            // routeTargetsListView1
            // 
            this.routeTargetsListView1.AllowPing = true;
            this.routeTargetsListView1.AllowPlcBrowsing = false;
            this.routeTargetsListView1.AllowRemoteCommands = true;
            this.routeTargetsListView1.AllowRemoteCommandsEdit = true;
            this.routeTargetsListView1.AllowRemoteDesktop = true;
            this.routeTargetsListView1.AllowRemoteShutdown = true;
            this.routeTargetsListView1.AllowRouteAssignment = true;
            this.routeTargetsListView1.AllowWebConfig = true;
            this.routeTargetsListView1.ColumnsActivated = RouteTargetColumnFlags.MaskDistributedSystems;
            resources.ApplyResources(this.routeTargetsListView1, "routeTargetsListView1");
            this.routeTargetsListView1.MultiSelect = false;
            this.routeTargetsListView1.Name = "routeTargetsListView1";
            this.routeTargetsListView1.ShowActualRoutes = true;
            this.routeTargetsListView1.ShowLocalSystem = false;
            this.routeTargetsListView1.UseHostName = false;
            this.routeTargetsListView1.SelectedItemsChanged += new System.EventHandler<RouteTargetItemCollectionEventArgs>(this.routeTargetsListView1_SelectedRoutesChanged);
            // 
            // btnRefresh
            // 
            resources.ApplyResources(this.btnRefresh, "btnRefresh");
            this.btnRefresh.Name = "btnRefresh";
            this.toolTip1.SetToolTip(this.btnRefresh, resources.GetString("btnRefresh.ToolTip"));
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
            // 
            // btnFind
            // 
            resources.ApplyResources(this.btnFind, "btnFind");
            this.btnFind.Name = "btnFind";
            this.toolTip1.SetToolTip(this.btnFind, resources.GetString("btnFind.ToolTip"));
            this.btnFind.UseVisualStyleBackColor = true;
            this.btnFind.Click += new System.EventHandler(this.btnFind_Click);
            // 
            // routeControl1
            // 
            this.routeControl1.Address = "0.0.0.0";
            resources.ApplyResources(this.routeControl1, "routeControl1");
            this.routeControl1.Name = "routeControl1";
            this.routeControl1.ShowGatewayInformation = false;
            this.routeControl1.Style = RouteControlStyle.IPAddress;
            this.routeControl1.ContentChanged += new System.EventHandler(this.routeControl1_ContentChanged);
            // 
            // rbIP
            // 
            resources.ApplyResources(this.rbIP, "rbIP");
            this.rbIP.Checked = true;
            this.rbIP.Name = "rbIP";
            this.rbIP.TabStop = true;
            this.rbIP.UseVisualStyleBackColor = true;
            this.rbIP.CheckedChanged += new System.EventHandler(this.rbIP_CheckedChanged);
            // 
            // rBHostName
            // 
            resources.ApplyResources(this.rBHostName, "rBHostName");
            this.rBHostName.Name = "rBHostName";
            this.rBHostName.UseVisualStyleBackColor = true;
            // 
            // SelectSystemControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.rBHostName);
            this.Controls.Add(this.rbIP);
            this.Controls.Add(this.routeControl1);
            this.Controls.Add(this.btnFind);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.groupBox1);
            this.Name = "SelectSystemControl";
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
