namespace TwinCAT.SystemService.UI
{
    using TwinCAT.UI;
    using TwinCAT.BaseUI;
    partial class BroadcastSearchForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button btnBroadcastSearch;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox tbRouteName;
        private System.Windows.Forms.Label label2;
        private NetIdControl tbNetId;
        private IPAddressControl tbIPAddress;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.GroupBox groupBoxSelectedRouteTarget;
        private System.Windows.Forms.Label lblProtocolType;
        private System.Windows.Forms.TextBox tbProtocolTypeValue;
        private System.Windows.Forms.Button btnAddRoute;
        private System.Windows.Forms.ErrorProvider errorProviderIPAddress;
        private System.Windows.Forms.Button btnEnterHostNameIPAddress;
        private System.Windows.Forms.TextBox tbSearch;
        private System.Windows.Forms.RadioButton rBtnHostName;
        private System.Windows.Forms.RadioButton rBtnIPAddress;
        private ProgressProviderBar progressProviderBar1;
        private System.Windows.Forms.Button btnRemoveRoute;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.TextBox tbAddress;
        private BroadcastRouteListView routesListView;
        private System.Windows.Forms.TextBox tBFilter;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button btnCancel;

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BroadcastSearchForm));
            this.btnBroadcastSearch = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.tbRouteName = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.groupBoxSelectedRouteTarget = new System.Windows.Forms.GroupBox();
            this.tbAddress = new System.Windows.Forms.TextBox();
            this.btnRemoveRoute = new System.Windows.Forms.Button();
            this.rBtnHostName = new System.Windows.Forms.RadioButton();
            this.rBtnIPAddress = new System.Windows.Forms.RadioButton();
            this.btnAddRoute = new System.Windows.Forms.Button();
            this.lblProtocolType = new System.Windows.Forms.Label();
            this.tbProtocolTypeValue = new System.Windows.Forms.TextBox();
            this.tbIPAddress = new TwinCAT.UI.IPAddressControl();
            this.tbNetId = new TwinCAT.UI.NetIdControl();
            this.errorProviderIPAddress = new System.Windows.Forms.ErrorProvider(this.components);
            this.tbSearch = new System.Windows.Forms.TextBox();
            this.btnEnterHostNameIPAddress = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            this.routesListView = new TwinCAT.SystemService.UI.BroadcastRouteListView();
            this.progressProviderBar1 = new TwinCAT.BaseUI.ProgressProviderBar();
            this.tBFilter = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.groupBoxSelectedRouteTarget.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProviderIPAddress)).BeginInit();
            this.SuspendLayout();
            // 
            // btnBroadcastSearch
            // 
            resources.ApplyResources(this.btnBroadcastSearch, "btnBroadcastSearch");
            this.errorProviderIPAddress.SetError(this.btnBroadcastSearch, resources.GetString("btnBroadcastSearch.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.btnBroadcastSearch, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("btnBroadcastSearch.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.btnBroadcastSearch, ((int)(resources.GetObject("btnBroadcastSearch.IconPadding"))));
            this.btnBroadcastSearch.Name = "btnBroadcastSearch";
            this.btnBroadcastSearch.UseVisualStyleBackColor = true;
            this.btnBroadcastSearch.Click += new System.EventHandler(this.btnBroadcastSearch_Click);
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.errorProviderIPAddress.SetError(this.label1, resources.GetString("label1.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.label1, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("label1.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.label1, ((int)(resources.GetObject("label1.IconPadding"))));
            this.label1.Name = "label1";
            // 
            // tbRouteName
            // 
            resources.ApplyResources(this.tbRouteName, "tbRouteName");
            this.errorProviderIPAddress.SetError(this.tbRouteName, resources.GetString("tbRouteName.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.tbRouteName, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("tbRouteName.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.tbRouteName, ((int)(resources.GetObject("tbRouteName.IconPadding"))));
            this.tbRouteName.Name = "tbRouteName";
            this.tbRouteName.TextChanged += new System.EventHandler(this.tbRouteName_TextChanged);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.errorProviderIPAddress.SetError(this.label2, resources.GetString("label2.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.label2, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("label2.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.label2, ((int)(resources.GetObject("label2.IconPadding"))));
            this.label2.Name = "label2";
            // 
            // label4
            // 
            resources.ApplyResources(this.label4, "label4");
            this.errorProviderIPAddress.SetError(this.label4, resources.GetString("label4.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.label4, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("label4.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.label4, ((int)(resources.GetObject("label4.IconPadding"))));
            this.label4.Name = "label4";
            // 
            // groupBoxSelectedRouteTarget
            // 
            resources.ApplyResources(this.groupBoxSelectedRouteTarget, "groupBoxSelectedRouteTarget");
            this.groupBoxSelectedRouteTarget.Controls.Add(this.tbAddress);
            this.groupBoxSelectedRouteTarget.Controls.Add(this.btnRemoveRoute);
            this.groupBoxSelectedRouteTarget.Controls.Add(this.rBtnHostName);
            this.groupBoxSelectedRouteTarget.Controls.Add(this.rBtnIPAddress);
            this.groupBoxSelectedRouteTarget.Controls.Add(this.btnAddRoute);
            this.groupBoxSelectedRouteTarget.Controls.Add(this.lblProtocolType);
            this.groupBoxSelectedRouteTarget.Controls.Add(this.tbProtocolTypeValue);
            this.groupBoxSelectedRouteTarget.Controls.Add(this.tbRouteName);
            this.groupBoxSelectedRouteTarget.Controls.Add(this.label4);
            this.groupBoxSelectedRouteTarget.Controls.Add(this.tbIPAddress);
            this.groupBoxSelectedRouteTarget.Controls.Add(this.label1);
            this.groupBoxSelectedRouteTarget.Controls.Add(this.label2);
            this.groupBoxSelectedRouteTarget.Controls.Add(this.tbNetId);
            this.errorProviderIPAddress.SetError(this.groupBoxSelectedRouteTarget, resources.GetString("groupBoxSelectedRouteTarget.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.groupBoxSelectedRouteTarget, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("groupBoxSelectedRouteTarget.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.groupBoxSelectedRouteTarget, ((int)(resources.GetObject("groupBoxSelectedRouteTarget.IconPadding"))));
            this.groupBoxSelectedRouteTarget.Name = "groupBoxSelectedRouteTarget";
            this.groupBoxSelectedRouteTarget.TabStop = false;
            // 
            // tbAddress
            // 
            resources.ApplyResources(this.tbAddress, "tbAddress");
            this.errorProviderIPAddress.SetError(this.tbAddress, resources.GetString("tbAddress.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.tbAddress, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("tbAddress.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.tbAddress, ((int)(resources.GetObject("tbAddress.IconPadding"))));
            this.tbAddress.Name = "tbAddress";
            this.tbAddress.TextChanged += new System.EventHandler(this.tbAddress_TextChanged);
            // 
            // btnRemoveRoute
            // 
            resources.ApplyResources(this.btnRemoveRoute, "btnRemoveRoute");
            this.errorProviderIPAddress.SetError(this.btnRemoveRoute, resources.GetString("btnRemoveRoute.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.btnRemoveRoute, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("btnRemoveRoute.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.btnRemoveRoute, ((int)(resources.GetObject("btnRemoveRoute.IconPadding"))));
            this.btnRemoveRoute.Name = "btnRemoveRoute";
            this.btnRemoveRoute.UseVisualStyleBackColor = true;
            this.btnRemoveRoute.Click += new System.EventHandler(this.btnRemoveRoute_Click);
            // 
            // rBtnHostName
            // 
            resources.ApplyResources(this.rBtnHostName, "rBtnHostName");
            this.errorProviderIPAddress.SetError(this.rBtnHostName, resources.GetString("rBtnHostName.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.rBtnHostName, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("rBtnHostName.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.rBtnHostName, ((int)(resources.GetObject("rBtnHostName.IconPadding"))));
            this.rBtnHostName.Name = "rBtnHostName";
            this.rBtnHostName.TabStop = true;
            this.rBtnHostName.UseVisualStyleBackColor = true;
            this.rBtnHostName.CheckedChanged += new System.EventHandler(this.rBtnHostName_CheckedChanged);
            // 
            // rBtnIPAddress
            // 
            resources.ApplyResources(this.rBtnIPAddress, "rBtnIPAddress");
            this.errorProviderIPAddress.SetError(this.rBtnIPAddress, resources.GetString("rBtnIPAddress.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.rBtnIPAddress, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("rBtnIPAddress.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.rBtnIPAddress, ((int)(resources.GetObject("rBtnIPAddress.IconPadding"))));
            this.rBtnIPAddress.Name = "rBtnIPAddress";
            this.rBtnIPAddress.TabStop = true;
            this.rBtnIPAddress.UseVisualStyleBackColor = true;
            this.rBtnIPAddress.CheckedChanged += new System.EventHandler(this.rBtnIPAddress_CheckedChanged);
            // 
            // btnAddRoute
            // 
            resources.ApplyResources(this.btnAddRoute, "btnAddRoute");
            this.errorProviderIPAddress.SetError(this.btnAddRoute, resources.GetString("btnAddRoute.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.btnAddRoute, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("btnAddRoute.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.btnAddRoute, ((int)(resources.GetObject("btnAddRoute.IconPadding"))));
            this.btnAddRoute.Name = "btnAddRoute";
            this.btnAddRoute.UseVisualStyleBackColor = true;
            this.btnAddRoute.Click += new System.EventHandler(this.btnAddRouteRemote_Click);
            // 
            // lblProtocolType
            // 
            resources.ApplyResources(this.lblProtocolType, "lblProtocolType");
            this.errorProviderIPAddress.SetError(this.lblProtocolType, resources.GetString("lblProtocolType.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.lblProtocolType, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("lblProtocolType.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.lblProtocolType, ((int)(resources.GetObject("lblProtocolType.IconPadding"))));
            this.lblProtocolType.Name = "lblProtocolType";
            // 
            // tbProtocolTypeValue
            // 
            resources.ApplyResources(this.tbProtocolTypeValue, "tbProtocolTypeValue");
            this.errorProviderIPAddress.SetError(this.tbProtocolTypeValue, resources.GetString("tbProtocolTypeValue.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.tbProtocolTypeValue, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("tbProtocolTypeValue.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.tbProtocolTypeValue, ((int)(resources.GetObject("tbProtocolTypeValue.IconPadding"))));
            this.tbProtocolTypeValue.Name = "tbProtocolTypeValue";
            this.tbProtocolTypeValue.ReadOnly = true;
            // 
            // tbIPAddress
            // 
            resources.ApplyResources(this.tbIPAddress, "tbIPAddress");
            this.tbIPAddress.AllowInternalTab = false;
            this.tbIPAddress.AutoHeight = true;
            this.tbIPAddress.BackColor = System.Drawing.SystemColors.Window;
            this.tbIPAddress.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.tbIPAddress.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.errorProviderIPAddress.SetError(this.tbIPAddress, resources.GetString("tbIPAddress.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.tbIPAddress, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("tbIPAddress.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.tbIPAddress, ((int)(resources.GetObject("tbIPAddress.IconPadding"))));
            this.tbIPAddress.IP = ((System.Net.IPAddress)(resources.GetObject("tbIPAddress.IP")));
            this.tbIPAddress.MinimumSize = new System.Drawing.Size(87, 20);
            this.tbIPAddress.Name = "tbIPAddress";
            this.tbIPAddress.ReadOnly = false;
            this.tbIPAddress.TextChanged += new System.EventHandler(this.tbIPAddress_TextChanged);
            // 
            // tbNetId
            // 
            resources.ApplyResources(this.tbNetId, "tbNetId");
            this.tbNetId.AllowInternalTab = false;
            this.tbNetId.AutoHeight = true;
            this.tbNetId.BackColor = System.Drawing.SystemColors.Window;
            this.tbNetId.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.tbNetId.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.errorProviderIPAddress.SetError(this.tbNetId, resources.GetString("tbNetId.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.tbNetId, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("tbNetId.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.tbNetId, ((int)(resources.GetObject("tbNetId.IconPadding"))));
            this.tbNetId.MinimumSize = new System.Drawing.Size(129, 20);
            this.tbNetId.Name = "tbNetId";
            this.tbNetId.ReadOnly = false;
            this.tbNetId.TextChanged += new System.EventHandler(this.tbNetId_TextChanged);
            // 
            // errorProviderIPAddress
            // 
            this.errorProviderIPAddress.ContainerControl = this;
            resources.ApplyResources(this.errorProviderIPAddress, "errorProviderIPAddress");
            // 
            // tbSearch
            // 
            resources.ApplyResources(this.tbSearch, "tbSearch");
            this.errorProviderIPAddress.SetError(this.tbSearch, resources.GetString("tbSearch.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.tbSearch, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("tbSearch.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.tbSearch, ((int)(resources.GetObject("tbSearch.IconPadding"))));
            this.tbSearch.Name = "tbSearch";
            this.tbSearch.TextChanged += new System.EventHandler(this.txtEnterHostNameIPAddress_TextChanged);
            this.tbSearch.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tbSearch_KeyDown);
            // 
            // btnEnterHostNameIPAddress
            // 
            resources.ApplyResources(this.btnEnterHostNameIPAddress, "btnEnterHostNameIPAddress");
            this.errorProviderIPAddress.SetError(this.btnEnterHostNameIPAddress, resources.GetString("btnEnterHostNameIPAddress.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.btnEnterHostNameIPAddress, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("btnEnterHostNameIPAddress.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.btnEnterHostNameIPAddress, ((int)(resources.GetObject("btnEnterHostNameIPAddress.IconPadding"))));
            this.btnEnterHostNameIPAddress.Name = "btnEnterHostNameIPAddress";
            this.btnEnterHostNameIPAddress.UseVisualStyleBackColor = true;
            this.btnEnterHostNameIPAddress.Click += new System.EventHandler(this.btnEnterHostNameIPAddress_Click);
            // 
            // btnClose
            // 
            resources.ApplyResources(this.btnClose, "btnClose");
            this.btnClose.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.errorProviderIPAddress.SetError(this.btnClose, resources.GetString("btnClose.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.btnClose, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("btnClose.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.btnClose, ((int)(resources.GetObject("btnClose.IconPadding"))));
            this.btnClose.Name = "btnClose";
            this.btnClose.UseCompatibleTextRendering = true;
            this.btnClose.UseVisualStyleBackColor = true;
            // 
            // routesListView
            // 
            resources.ApplyResources(this.routesListView, "routesListView");
            this.routesListView.AllowPing = true;
            this.routesListView.AllowPlcBrowsing = false;
            this.routesListView.AllowRemoteDesktop = false;
            this.routesListView.AllowWebConfig = false;
            this.routesListView.ColumnsActivated = TwinCAT.SystemService.UI.RouteTargetColumnFlags.NetId | TwinCAT.SystemService.UI.RouteTargetColumnFlags.IPAddresses | TwinCAT.SystemService.UI.RouteTargetColumnFlags.TwinCATVersion | TwinCAT.SystemService.UI.RouteTargetColumnFlags.OSVersion | TwinCAT.SystemService.UI.RouteTargetColumnFlags.Registered | TwinCAT.SystemService.UI.RouteTargetColumnFlags.Connected;
            this.errorProviderIPAddress.SetError(this.routesListView, resources.GetString("routesListView.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.routesListView, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("routesListView.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.routesListView, ((int)(resources.GetObject("routesListView.IconPadding"))));
            this.routesListView.MultiSelect = false;
            this.routesListView.Name = "routesListView";
            this.routesListView.SelectedItemsChanged += new System.EventHandler<TwinCAT.SystemService.UI.RouteTargetItemCollectionEventArgs>(this.routeTargetsSimpleListView1_SelectedRoutesChanged);
            this.routesListView.RoutesSelectionEntered += new System.EventHandler<TwinCAT.SystemService.UI.RouteTargetItemCollectionEventArgs>(this.routesListView_RoutesSelectionEntered);
            // 
            // progressProviderBar1
            // 
            resources.ApplyResources(this.progressProviderBar1, "progressProviderBar1");
            this.errorProviderIPAddress.SetError(this.progressProviderBar1, resources.GetString("progressProviderBar1.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.progressProviderBar1, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("progressProviderBar1.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.progressProviderBar1, ((int)(resources.GetObject("progressProviderBar1.IconPadding"))));
            this.progressProviderBar1.Name = "progressProviderBar1";
            // 
            // tBFilter
            // 
            resources.ApplyResources(this.tBFilter, "tBFilter");
            this.errorProviderIPAddress.SetError(this.tBFilter, resources.GetString("tBFilter.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.tBFilter, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("tBFilter.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.tBFilter, ((int)(resources.GetObject("tBFilter.IconPadding"))));
            this.tBFilter.Name = "tBFilter";
            this.tBFilter.TextChanged += new System.EventHandler(this.tBFilter_TextChanged);
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.errorProviderIPAddress.SetError(this.label3, resources.GetString("label3.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.label3, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("label3.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.label3, ((int)(resources.GetObject("label3.IconPadding"))));
            this.label3.Name = "label3";
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.errorProviderIPAddress.SetError(this.btnCancel, resources.GetString("btnCancel.Error"));
            this.errorProviderIPAddress.SetIconAlignment(this.btnCancel, ((System.Windows.Forms.ErrorIconAlignment)(resources.GetObject("btnCancel.IconAlignment"))));
            this.errorProviderIPAddress.SetIconPadding(this.btnCancel, ((int)(resources.GetObject("btnCancel.IconPadding"))));
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseCompatibleTextRendering = true;
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // BroadcastSearchForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnClose;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tBFilter);
            this.Controls.Add(this.routesListView);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.progressProviderBar1);
            this.Controls.Add(this.btnEnterHostNameIPAddress);
            this.Controls.Add(this.tbSearch);
            this.Controls.Add(this.groupBoxSelectedRouteTarget);
            this.Controls.Add(this.btnBroadcastSearch);
            this.Name = "BroadcastSearchForm";
            this.groupBoxSelectedRouteTarget.ResumeLayout(false);
            this.groupBoxSelectedRouteTarget.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProviderIPAddress)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        #region Members Added by Interface IUIModalDialog.
        System.Windows.Forms.DialogResult TwinCAT.Management.IUIModalDialog.ShowDialog()
        {
            return this.ShowDialog();
        }

        System.Windows.Forms.DialogResult TwinCAT.Management.IUIModalDialog.ShowDialog(System.Windows.Forms.IWin32Window parent)
        {
            return this.ShowDialog(parent);
        }
        #endregion

      }
}
