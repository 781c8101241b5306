/*
 * A dialog for building a list of route targets. On the left is a list of known systems, below it
 * a route control for typing in a single target, and on the right a list of chosen targets. Add
 * copies either the typed target, when it is valid, or the left list's selection into the right
 * list, skipping duplicates. Remove deletes the right list's selection. Selection, content and
 * radio-button events all lead to enableDisableControls, and two flags stop code-driven updates
 * from re-entering the handlers. OnLayout places every control by hand when the handle is created
 * and on each resize.
 */
using System;
using System.Windows.Forms;
using TwinCAT.Ads;
using TwinCAT.Utilities;
using TwinCAT.Utilities.UI;

using TwinCAT.SystemService;
using TwinCAT.SystemService.UI;
using System.ComponentModel;

namespace TwinCAT.SystemService.UI
{
	public class SelectedSystemsForm : TwinCAT.SystemService.UI.SystemServiceBaseForm
	{
		/// <summary>
		/// Re-entry guard shared by the three selection and content handlers, so that events raised
		/// while one of them updates routeControl1 are ignored.
		/// </summary>
		bool _selecting = false;
		/// <summary>
		/// Guard shared by rbIP_CheckedChanged and the AddressStyle setter, so that checking a
		/// radio button from code does not loop back into the setter.
		/// </summary>
		bool _addressStyleChanging = false;
		private RouteControlStyle _addressStyle;

		private System.ComponentModel.IContainer components = null;
		private DistributedSystemsListView routeTargetsListView1;
		private System.Windows.Forms.Button btnAdd;
		private System.Windows.Forms.Button btnRemove;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOK;
		private GroupBox groupBox1;
		private GroupBox groupBox2;
		private RouteTargetsSimpleListView routeTargetsSimpleListView1;
		private Button btnRefresh;
		private Button btnFind;
		private ToolTip toolTip1;
		private RouteControl routeControl1;
		private RadioButton rbIP;
		private RadioButton rBHostName;
        /// <summary>
        /// Edges of the two group boxes, recorded at the end of OnLayout; they stay -1 until the
        /// first layout has run.
        /// </summary>
        protected int rightListView1 = -1;
        protected int leftListView2 = -1;
        protected int bottomListView2 = -1;
        /// <summary>
        /// Pixel gap that serves as the spacing unit for every position computed in OnLayout.
        /// </summary>
        protected int delta = 6;

		public SelectedSystemsForm()
		{
			InitializeComponent();

			if (!DesignModeEvaluator.DesignMode)
			{
				this.Icon = this.iconManager.ProductIcon;
			}

			// Must run after InitializeComponent, which sets this to false; otherwise the local
			// system would not be listed.
			this.routeTargetsListView1.ShowLocalSystem = true;
		}

		public SelectedSystemsForm(RouteTarget context) : this()
		{  
			this.TargetContext = context; 
		}	

		#region Properties
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public RouteTarget TargetContext
		{
			get
			{
				return this.routeTargetsListView1.TargetContext;
			}
			// Both the left list and the route control get the same context, but the getter reads
			// it back from the list only.
			set
			{
				this.routeTargetsListView1.TargetContext = value;
				this.routeControl1.TargetContext = value;
			}
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated (e);

			if (!DesignModeEvaluator.DesignMode)
			{
				// Layout needs real control sizes, so it waits for the handle; the button states
				// are then set from the initial selections.
				OnLayout();
				this.enableDisableControls();
			}
		}
		
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public RouteTargetCollection SelectedRoutes
		{
			get
			{
				return this.routeTargetsSimpleListView1.SelectedRoutes;
			}
			set
			{
				this.routeTargetsSimpleListView1.SelectedRoutes = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public RouteTargetCollection AddedRoutes
		{
			get
			{
				// All entries in the right list, whereas SelectedRoutes holds only its highlighted
				// entries.
				return this.routeTargetsSimpleListView1.Routes;
			}
			set
			{
				this.routeTargetsSimpleListView1.Routes = value;
			}
		}
		#endregion

		private void btnAdd_Click(object sender, System.EventArgs e)
		{
			try
			{
				RouteTargetCollection selected = new RouteTargetCollection();
				// A valid typed target takes priority over the left list's selection; if neither
				// gives anything, the collection is empty and nothing is added.
				if (this.routeControl1.IsValidTarget)
				{
					selected.Add(this.routeControl1.RouteTarget);
				}
				else
				{
					selected = this.routeTargetsListView1.SelectedRoutes;
				}
				this.OnAddTargets(selected);
			}
			catch (System.Exception ex)
			{
				Report.ReportError(ex);
			}
		}

		private void OnAddTargets(RouteTargetCollection selected)
		{
			try
			{
				foreach (RouteTarget target in selected)
				{
					// Targets already present are skipped, so pressing Add twice does not create
					// duplicates.
					if (!this.routeTargetsSimpleListView1.Contains(target))
					{
						this.routeTargetsSimpleListView1.Add(target);
					}
				}

				if (selected.Count > 0)
				{
					// The first target of the batch is highlighted even when it was already in the
					// list.
					this.routeTargetsSimpleListView1.Select(selected[0]);
				}
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		private void btnRemove_Click(object sender, System.EventArgs e)
		{
			try
			{
				RouteTargetCollection targets = this.routeTargetsSimpleListView1.SelectedRoutes;
				this.OnRemoveTargets(targets);
			}
			catch (System.Exception ex)
			{
				Report.ReportError(ex);
			}
		}

		private void OnRemoveTargets(RouteTargetCollection targets)
		{
			this.routeTargetsSimpleListView1.RemoveRange (targets);
		}


		private void btnRefresh_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The HourGlass is disposed when the block exits, even if the refresh throws.
				using (new HourGlass())
				{
					this.routeTargetsListView1.RefreshRouteTargets();
				}
			}
			catch(Exception ex)
			{
				Report.ReportError(ex);
			}
			
		}

		private void btnFind_Click(object sender, System.EventArgs e)
		{
			try
			{
				DialogResult result = this.routeTargetsListView1.OnShowFindDialog();
			}
			catch(Exception ex)
			{
				Report.ReportError(ex);
			}
		}


		protected virtual void OnLayout()
		{
			this.SuspendLayout();
			int width = this.ClientRectangle.Width;
			int height = this.ClientRectangle.Height;
			// The left over width after the Add/Remove column and four gaps is split evenly, e.g.
			// width 600, button 75, delta 6 gives (600-75-24)/2 = 250 per list.
			int rectangle1Width = (width - btnAdd.Width - 4*delta) / 2;
			// Space for the route control, the Add and OK heights and eight gaps is taken off,
			// e.g. 450-23-23-60-48 = 296.
			int rectangle1Height = height - btnAdd.Height - btnOK.Height - routeControl1.Height - 8*delta;
			int rectangle2Width = (width - btnAdd.Width - 4*delta) / 2;
			int rectangle2Height = rectangle1Height;
			int rControlWidth = rectangle1Width;
			int rControlHeight = routeControl1.Height;
			int xpos1 = delta;
			int ypos1 = delta;
			int xpos2 = delta;
			int ypos2 = ypos1 + rectangle1Height + delta;
			// The right group starts after the left group, a gap, the button column and another
			// gap: 6+250+6+75+6 = 343.
			int xBtnPos = xpos1 + rectangle1Width + delta + btnAdd.Width + delta;
			int yBtnPos = delta;
			int xBtnAdd = xpos1 + rectangle1Width + delta;
			// Add sits just above the vertical middle of the lists and Remove just below it, one
			// gap away on each side.
			int yBtnAdd = ypos1 + rectangle2Height/2 - btnAdd.Height - delta;
			int xBtnRemove = xpos1 + rectangle1Width + delta;
			int yBtnRemove = ypos1 + rectangle2Height/2 + delta;
			int xBtnFind = delta;
			int yBtnFind = ypos1 + rectangle1Height + routeControl1.Height + 2*delta;
            // Refresh and both radio buttons share a column whose right edge lines up with the
            // left group.
            int xBtnRefresh = xpos1 + rectangle1Width - btnRefresh.Width;
			int yBtnRefresh = ypos1 + rectangle1Height + routeControl1.Height + 2*delta;
			int xRadiobutton1 = xpos1 + rectangle1Width - btnRefresh.Width;
			int yRadiobutton1 = delta + rectangle1Height + 2*delta;
			int xRadiobutton2 = xpos1 + rectangle1Width - btnRefresh.Width;
			int yRadiobutton2 = ypos1 + rectangle1Height + rBHostName.Height + 4*delta;
			// OK and Cancel sit on either side of the horizontal centre, 2*delta apart.
			int xbtnOK = width/2 - btnOK.Width - delta; 
			int ybtnOK = yBtnRefresh + btnRefresh.Height + 2*delta; 
			int xbtnCancel = width/2 + delta;
			int ybtnCancel = ybtnOK;
			this.groupBox1.Left = xpos1;
			this.groupBox1.Top = ypos1;
			this.groupBox1.Width = rectangle1Width;
			this.groupBox1.Height = rectangle1Height;
			this.routeControl1.Left = xpos2;
			this.routeControl1.Top = ypos2;
			this.routeControl1.Width = rControlWidth;
			this.routeControl1.Height = rControlHeight;
			this.rbIP.Location = new System.Drawing.Point(xRadiobutton1, yRadiobutton1);
			this.rBHostName.Location = new System.Drawing.Point(xRadiobutton2, yRadiobutton2);
			this.groupBox2.Left = xBtnPos;
			this.groupBox2.Top = yBtnPos;
			this.groupBox2.Width = rectangle2Width;
			this.groupBox2.Height = rectangle2Height;
			this.btnAdd.Location = new System.Drawing.Point(xBtnAdd, yBtnAdd);
			this.btnRemove.Location = new System.Drawing.Point(xBtnRemove, yBtnRemove);
			this.btnFind.Location = new System.Drawing.Point(xBtnFind, yBtnFind);
			this.btnRefresh.Location = new System.Drawing.Point(xBtnRefresh, yBtnRefresh);
			this.btnOK.Location = new System.Drawing.Point(xbtnOK, ybtnOK);
			this.btnCancel.Location = new System.Drawing.Point (xbtnCancel, ybtnCancel);
			this.rightListView1 = this.groupBox1.Right;
			this.leftListView2 = this.groupBox2.Left;
			this.bottomListView2 = this.groupBox2.Bottom;
			this.ResumeLayout();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			this.OnLayout();
		}

		/// <summary>
		/// Add is enabled when a typed target is valid or the left list has a selection; Remove is
		/// enabled only when the right list has a selection.
		/// </summary>
		private void enableDisableControls()
		{
			bool bAdd = this.routeControl1.IsValidTarget;
			// Enable Add-Button if Control hast items selected
			if (bAdd == false)
			{
				if (this.routeTargetsListView1.SelectedRoutes.Count > 0)
				{
					bAdd = true;  
				}
			}
			// Enable Remove-Button if Control hast items selected
			bool bRemove = this.routeTargetsSimpleListView1.SelectedRoutes.Count > 0;
			this.btnAdd.Enabled = bAdd;
			this.btnRemove.Enabled = bRemove;
		}

		private void routeTargetsListView1_SelectedRoutesChanged(object sender, RouteTargetItemCollectionEventArgs e)
		{
			// Prevent a Selected Change event side effect
			if (!this._selecting)
			{
				try
				{
					this._selecting = true;

					// Exactly one selected system is copied into the route control for editing or
					// adding, and any other count clears it. Setting RouteTarget can raise
					// ContentChanged, which the _selecting flag makes its handler skip.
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

		private void routeTargetsSimpleListView1_SelectedRoutesChanged(object sender, RouteTargetItemCollectionEventArgs e)
		{
			// Prevent a Selected Change event side effect
			if (!this._selecting)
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
		}

		private void routeControl1_ContentChanged(object sender, System.EventArgs e)
		{
			// Prevent a Selected Change event side effect
			if (!this._selecting)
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
		}

		private void rbIP_CheckedChanged(object sender, System.EventArgs e)
		{
			// Prevent a CheckedChange event side effect
			if (!this._addressStyleChanging)
			{
				// Only rbIP has a handler. Checking rBHostName unchecks rbIP, which also raises
				// this event, so both choices arrive here.
				RouteControlStyle newStyle = RouteControlStyle.IPAddress;
				
				try
				{
					this._addressStyleChanging = true;
					if (this.rbIP.Checked)
					{
						newStyle = RouteControlStyle.IPAddress;
					}
					else
					{
						newStyle = RouteControlStyle.AddressString;
					}
					// The flag is still set, so the setter updates the route control but does not
					// touch the radio buttons again.
					this.AddressStyle= newStyle;
				}
				finally
				{
					this._addressStyleChanging = false;
				}
			}
		}

		[DefaultValue(typeof(RouteControlStyle),"IPAddress"), Category("Content")]
		public RouteControlStyle AddressStyle
		{
			get
			{
				return this._addressStyle;
			}
			set
			{
				// Assigning the current value does nothing, so the route control's style is not
				// reset.
				if (this._addressStyle != value)
				{
					this._addressStyle  = value;
					this.routeControl1.Style = value;

					if (!this._addressStyleChanging)
					{
						try
						{
							this._addressStyleChanging = true;
							// Any style other than IPAddress is shown by checking the host-name
							// button.
							switch (this._addressStyle)
							{
								case RouteControlStyle.IPAddress:
									this.rbIP.Checked = true;
									break;
								default:
									this.rBHostName.Checked = true;
									break;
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


		#region Windows Form Designer generated code
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Designer-built control tree. The handlers above are wired here. The positions loaded
		/// from resources are replaced by OnLayout once the handle exists.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TwinCAT.SystemService.UI.SelectedSystemsForm));
			this.btnAdd = new System.Windows.Forms.Button();
			this.btnRemove = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.btnOK = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.routeTargetsListView1 = new TwinCAT.SystemService.UI.DistributedSystemsListView();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.routeTargetsSimpleListView1 = new TwinCAT.SystemService.UI.RouteTargetsSimpleListView();
			this.btnRefresh = new System.Windows.Forms.Button();
			this.btnFind = new System.Windows.Forms.Button();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.routeControl1 = new TwinCAT.SystemService.UI.RouteControl();
			this.rbIP = new System.Windows.Forms.RadioButton();
			this.rBHostName = new System.Windows.Forms.RadioButton();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// btnAdd
			// 
			this.btnAdd.AccessibleDescription = null;
			this.btnAdd.AccessibleName = null;
			resources.ApplyResources(this.btnAdd, "btnAdd");
			this.btnAdd.BackgroundImage = null;
			this.btnAdd.Font = null;
			this.btnAdd.Name = "btnAdd";
			this.toolTip1.SetToolTip(this.btnAdd, resources.GetString("btnAdd.ToolTip"));
			this.btnAdd.UseVisualStyleBackColor = true;
			this.btnAdd.Click += new System.EventHandler(this.btnAdd_Click);
			// 
			// btnRemove
			// 
			this.btnRemove.AccessibleDescription = null;
			this.btnRemove.AccessibleName = null;
			resources.ApplyResources(this.btnRemove, "btnRemove");
			this.btnRemove.BackgroundImage = null;
			this.btnRemove.Font = null;
			this.btnRemove.Name = "btnRemove";
			this.toolTip1.SetToolTip(this.btnRemove, resources.GetString("btnRemove.ToolTip"));
			this.btnRemove.UseVisualStyleBackColor = true;
			this.btnRemove.Click += new System.EventHandler(this.btnRemove_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.AccessibleDescription = null;
			this.btnCancel.AccessibleName = null;
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.BackgroundImage = null;
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Font = null;
			this.btnCancel.Name = "btnCancel";
			this.toolTip1.SetToolTip(this.btnCancel, resources.GetString("btnCancel.ToolTip"));
			this.btnCancel.UseVisualStyleBackColor = true;
			// 
			// btnOK
			// 
			this.btnOK.AccessibleDescription = null;
			this.btnOK.AccessibleName = null;
			resources.ApplyResources(this.btnOK, "btnOK");
			this.btnOK.BackgroundImage = null;
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Font = null;
			this.btnOK.Name = "btnOK";
			this.toolTip1.SetToolTip(this.btnOK, resources.GetString("btnOK.ToolTip"));
			this.btnOK.UseVisualStyleBackColor = true;
			// 
			// groupBox1
			// 
			this.groupBox1.AccessibleDescription = null;
			this.groupBox1.AccessibleName = null;
			resources.ApplyResources(this.groupBox1, "groupBox1");
			this.groupBox1.BackgroundImage = null;
			this.groupBox1.Controls.Add(this.routeTargetsListView1);
			this.groupBox1.Font = null;
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.TabStop = false;
			this.toolTip1.SetToolTip(this.groupBox1, resources.GetString("groupBox1.ToolTip"));
			// 
			// routeTargetsListView1
			// 
			this.routeTargetsListView1.AccessibleDescription = null;
			this.routeTargetsListView1.AccessibleName = null;
			this.routeTargetsListView1.AllowPing = true;
			this.routeTargetsListView1.AllowPlcBrowsing = false;
			this.routeTargetsListView1.AllowRemoteCommands = true;
			this.routeTargetsListView1.AllowRemoteCommandsEdit = true;
			this.routeTargetsListView1.AllowRemoteDesktop = true;
			this.routeTargetsListView1.AllowRemoteShutdown = true;
			this.routeTargetsListView1.AllowRouteAssignment = true;
			this.routeTargetsListView1.AllowWebConfig = true;
			resources.ApplyResources(this.routeTargetsListView1, "routeTargetsListView1");
			this.routeTargetsListView1.BackgroundImage = null;
			this.routeTargetsListView1.ColumnsActivated = TwinCAT.SystemService.UI.RouteTargetColumnFlags.MaskDistributedSystems;
			this.routeTargetsListView1.Font = null;
			this.routeTargetsListView1.Name = "routeTargetsListView1";
			this.routeTargetsListView1.ShowActualRoutes = true;
			this.routeTargetsListView1.ShowLocalSystem = false;
			this.toolTip1.SetToolTip(this.routeTargetsListView1, resources.GetString("routeTargetsListView1.ToolTip"));
			this.routeTargetsListView1.UseHostName = false;
			this.routeTargetsListView1.SelectedItemsChanged += new System.EventHandler<TwinCAT.SystemService.UI.RouteTargetItemCollectionEventArgs>(this.routeTargetsListView1_SelectedRoutesChanged);
			// 
			// groupBox2
			// 
			this.groupBox2.AccessibleDescription = null;
			this.groupBox2.AccessibleName = null;
			resources.ApplyResources(this.groupBox2, "groupBox2");
			this.groupBox2.BackgroundImage = null;
			this.groupBox2.Controls.Add(this.routeTargetsSimpleListView1);
			this.groupBox2.Font = null;
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.TabStop = false;
			this.toolTip1.SetToolTip(this.groupBox2, resources.GetString("groupBox2.ToolTip"));
			// 
			// routeTargetsSimpleListView1
			// 
			this.routeTargetsSimpleListView1.AccessibleDescription = null;
			this.routeTargetsSimpleListView1.AccessibleName = null;
			this.routeTargetsSimpleListView1.AllowPing = true;
			this.routeTargetsSimpleListView1.AllowPlcBrowsing = false;
			this.routeTargetsSimpleListView1.AllowRemoteDesktop = false;
			this.routeTargetsSimpleListView1.AllowWebConfig = false;
			resources.ApplyResources(this.routeTargetsSimpleListView1, "routeTargetsSimpleListView1");
			this.routeTargetsSimpleListView1.BackgroundImage = null;
			this.routeTargetsSimpleListView1.ColumnsActivated = TwinCAT.SystemService.UI.RouteTargetColumnFlags.MaskSimple;
			this.routeTargetsSimpleListView1.Font = null;
			this.routeTargetsSimpleListView1.Name = "routeTargetsSimpleListView1";
			this.toolTip1.SetToolTip(this.routeTargetsSimpleListView1, resources.GetString("routeTargetsSimpleListView1.ToolTip"));
			this.routeTargetsSimpleListView1.SelectedItemsChanged += new System.EventHandler<TwinCAT.SystemService.UI.RouteTargetItemCollectionEventArgs>(this.routeTargetsSimpleListView1_SelectedRoutesChanged);
			// 
			// btnRefresh
			// 
			this.btnRefresh.AccessibleDescription = null;
			this.btnRefresh.AccessibleName = null;
			resources.ApplyResources(this.btnRefresh, "btnRefresh");
			this.btnRefresh.BackgroundImage = null;
			this.btnRefresh.Font = null;
			this.btnRefresh.Name = "btnRefresh";
			this.toolTip1.SetToolTip(this.btnRefresh, resources.GetString("btnRefresh.ToolTip"));
			this.btnRefresh.UseVisualStyleBackColor = true;
			this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);
			// 
			// btnFind
			// 
			this.btnFind.AccessibleDescription = null;
			this.btnFind.AccessibleName = null;
			resources.ApplyResources(this.btnFind, "btnFind");
			this.btnFind.BackgroundImage = null;
			this.btnFind.Font = null;
			this.btnFind.Name = "btnFind";
			this.toolTip1.SetToolTip(this.btnFind, resources.GetString("btnFind.ToolTip"));
			this.btnFind.UseVisualStyleBackColor = true;
			this.btnFind.Click += new System.EventHandler(this.btnFind_Click);
			// 
			// routeControl1
			// 
			this.routeControl1.AccessibleDescription = null;
			this.routeControl1.AccessibleName = null;
			this.routeControl1.Address = "0.0.0.0";
			resources.ApplyResources(this.routeControl1, "routeControl1");
			this.routeControl1.BackgroundImage = null;
			this.routeControl1.Font = null;
			this.routeControl1.Name = "routeControl1";
			this.routeControl1.ShowGatewayInformation = false;
			this.routeControl1.Style = TwinCAT.SystemService.UI.RouteControlStyle.IPAddress;
			this.toolTip1.SetToolTip(this.routeControl1, resources.GetString("routeControl1.ToolTip"));
			this.routeControl1.ContentChanged += new System.EventHandler(this.routeControl1_ContentChanged);
			// 
			// rbIP
			// 
			this.rbIP.AccessibleDescription = null;
			this.rbIP.AccessibleName = null;
			resources.ApplyResources(this.rbIP, "rbIP");
			this.rbIP.BackgroundImage = null;
			this.rbIP.Checked = true;
			this.rbIP.Font = null;
			this.rbIP.Name = "rbIP";
			this.rbIP.TabStop = true;
			this.toolTip1.SetToolTip(this.rbIP, resources.GetString("rbIP.ToolTip"));
			this.rbIP.UseVisualStyleBackColor = true;
			this.rbIP.CheckedChanged += new System.EventHandler(this.rbIP_CheckedChanged);
			// 
			// rBHostName
			// 
			this.rBHostName.AccessibleDescription = null;
			this.rBHostName.AccessibleName = null;
			resources.ApplyResources(this.rBHostName, "rBHostName");
			this.rBHostName.BackgroundImage = null;
			this.rBHostName.Font = null;
			this.rBHostName.Name = "rBHostName";
			this.toolTip1.SetToolTip(this.rBHostName, resources.GetString("rBHostName.ToolTip"));
			this.rBHostName.UseVisualStyleBackColor = true;
			// 
			// SelectedSystemsForm
			// 
			this.AcceptButton = this.btnOK;
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = null;
			this.CancelButton = this.btnCancel;
			this.Controls.Add(this.rBHostName);
			this.Controls.Add(this.rbIP);
			this.Controls.Add(this.routeControl1);
			this.Controls.Add(this.btnFind);
			this.Controls.Add(this.btnRefresh);
			this.Controls.Add(this.groupBox2);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnRemove);
			this.Controls.Add(this.btnAdd);
			this.Font = null;
			this.Icon = null;
			this.Name = "SelectedSystemsForm";
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
			this.toolTip1.SetToolTip(this, resources.GetString("$this.ToolTip"));
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		
		#endregion
	}
}
