/*
 * A WinForms user control that edits a route target made of a name, an AMS NetId and an address,
 * shown either as free text or as an IP address depending on Style. The RouteTarget getter builds
 * a target from the input boxes once all three are valid. Its setter fills them while the changing
 * flag holds back change events until the end. Each combo-box drop-down fills its list from
 * getRoutes, and picking an item assigns that item's target back through RouteTarget. Text edits
 * raise ContentChanged, then RouteChanged when the built target differs from the last one
 * recorded, and Mode flags decide which fields are editable and which buttons show.
 */
using System.Windows.Forms;
using System;
using TwinCAT.SystemService.Services;
using System.ComponentModel;
using System.Net;
using System.Collections.Generic;
using TwinCAT.Network;
using TwinCAT.Ads;
using TwinCAT.Utilities.UI;

namespace TwinCAT.SystemService.UI
{
	public class RouteControl : SystemServiceBaseControl
	{
		/// <summary>
		/// Looked up once in the constructor; it stays null when the service container has no
		/// heartbeat plug-in, and getRoutes then falls back to the system service.
		/// </summary>
		protected HeartbeatService heartbeatService;

		public RouteControl()
		{
			//
			// This call is required by the Windows Form Designer.
			//
			InitializeComponent();

			// Shrinks the control height to match the ShowGatewayInformation default before any
			// property is set.
			arrange();


			// The plug-in lookup runs only at run time, so the designer never touches the service
			// container.
			if (!DesignModeEvaluator.DesignMode)
			{
				TwinCAT.PlugInFramework.IPlugIn plugIn = null;
				if (((TwinCAT.PlugInFramework.IGetService)this.serviceContainer).TryGetService("TwinCAT.SystemService.HeartbeatService", out plugIn))
				{
					this.heartbeatService = (HeartbeatService)plugIn;
				}
			}
		}
        #region RouteContext

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RouteTarget TargetContext
        {
            get { return targetContext; }
            set { this.targetContext = value; }
        }
        /// <summary>
        /// The system whose routes are listed in the drop-downs; its NetId is also passed into
        /// every target the RouteTarget getter builds.
        /// </summary>
        protected RouteTarget targetContext = RouteTarget.Local;
        
        #endregion
        #region override
		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			// Runs once the handle exists so visibility and read-only state match the Style and
			// Mode values set before that point.
			if ( !this.DesignMode)
			{
				// known directly at begin.
				this.enableDisableItems();
			}
		}

		#endregion

		#region properties
		/// <summary>
		/// Changing Style re-runs enableDisableItems, which swaps which address box is visible.
		/// </summary>
		RouteControlStyle _style = RouteControlStyle.AddressString;
		[Category("Content")]
		[DefaultValue(typeof(RouteControlMode),"AddressString")]
		public RouteControlStyle Style
		{
			get { return _style; }
			set
			{
				this._style = value;
				enableDisableItems();
			}
		}

		/// <summary>
		/// Changing Mode re-runs enableDisableItems, which sets read-only state and the visibility
		/// of the combo boxes and buttons.
		/// </summary>
		RouteControlMode _mode = RouteControlMode.MaskAll;
		[Category("Content")]
		[DefaultValue(typeof(RouteControlMode), "MaskAll")]
		public RouteControlMode Mode
		{
			get { return _mode; }
			set
			{
				_mode = value;
				enableDisableItems();
			}
		}
		/// <summary>
		/// Gets a value indicating wheter the controls have a valid route target
		/// </summary>
		public bool IsValidTarget
		{
			get
			{
				// All three parts must hold; the non-short-circuit & evaluates every check, and an
				// empty name, an Empty NetId or a missing address each make the target invalid.
				bool name = this.RouteName != string.Empty;
				bool netid = this.NetId != null && this.NetId != TwinCAT.Ads.AmsNetId.Empty;
				bool address = false;

				// In IP style, None and Any count as no address, so the Any written by the
				// RouteTarget setter for a target without interfaces leaves the control invalid.
				if (this._style == RouteControlStyle.IPAddress)
					address = this.IPAddress != null && !this.IPAddress.Equals(IPAddress.None) && !this.IPAddress.Equals(IPAddress.Any);
				else
					address = this.Address != string.Empty;

				return name & netid & address;
			}
		}

		/// <summary>
		/// Gets or sets the route target
		/// </summary>
		[Category("Content")]
		[DefaultValue(null)]
		public RouteTarget RouteTarget
		{
			get
			{
				// An invalid entry yields null rather than a partial target.
				if (this.IsValidTarget)
				{
                    // Text style keeps the typed address string.
                    if (this._style == RouteControlStyle.AddressString)
                    {
                        return new RouteTarget(this.RouteName, this.NetId, this.Address, targetContext.NetId);
                    }
                    else if (this._style == RouteControlStyle.IPAddress)
                    {
                        // In IP style, the NIC list comes from the IP resolver for the target
                        // context's NetId; if resolution fails the target gets a null NICInfo.
                        ReadOnlyNetworkAdapterCollection adapters = null;
                        bool status = PlugInFramework.SingletonPlugIn<TwinCAT.Network.IPResolverService>.Instance.ResolveAdapters(targetContext.NetId, out adapters);
                        if (status)
                            return new RouteTarget(this.RouteName, this.NetId, adapters.AdaptersWithIPAddress.NICs, targetContext.NetId);
                        else
                            return new RouteTarget(this.RouteName, this.NetId, (NICInfo)null, targetContext.NetId);

                    }
                    else
                        throw new NotSupportedException();
					
				}
				else
					return null;
			}
			set
			{
				// Each assignment below fires a TextChanged handler; with changing set, those
				// calls raise no events, and the finally block raises one ContentChanged after all
				// fields are written, even if a setter throws.
				changing = true;
				try
				{
					if (value != null)
					{
						this.RouteName = value.Name;
						this.NetId = value.NetId;
						this.Address = value.Address;
						
						// Only the first network interface's IP is shown; a target with no
						// interfaces gets Any.
						if (value.NetworkInterfaces != null && value.NetworkInterfaces.Count > 0)
						{
							this.IPAddress = value.NetworkInterfaces[0].IP;
						}
						else
						{
							this.IPAddress = IPAddress.Any;
						}
					}
					else
					{
						// Assigning null clears every field.
						this.RouteName = string.Empty;
						this.NetId = TwinCAT.Ads.AmsNetId.Empty;
						this.Address = string.Empty;
						this.IPAddress = IPAddress.Any;
					}

				}finally
				{
					changing = false;
					this.OnContentChanged();
				}
			}
		}

		/// <summary>
		/// Get or set the name of the route
		/// </summary>
		[Category("Content")]
		[DefaultValue("")]
		public string RouteName
		{
			get { return this.tbName.Text; }
			set { this.tbName.Text = value; }
		}

		/// <summary>
		/// Get or set the AMS NetId of the route
		/// </summary>
		[TypeConverter(typeof(AmsNetIdConverter))]
		[DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Content)]
		public AmsNetId NetId
		{
			get { return this.tbNetId.NetId; }
			set { this.tbNetId.NetId = value; }
		}

		/// <summary>
		/// Gets or sets the string representationof the address
		/// </summary>
		[Category("Content")]
		[DefaultValue("")]
		public string Address
		{
			get
			{
				// Reads whichever box matches Style, while the setter writes both so a later style
				// switch still shows the same text.
				if (this._style == RouteControlStyle.AddressString)
					return this.tbAddressText.Text;
				else
					return this.tbAddressIP.Text;
			}
			set
			{
				this.tbAddressIP.Text = value;
				this.tbAddressText.Text = value;
			}
		}

		/// <summary>
		/// Gets or sets the ip address
		/// </summary>
		[Category("Content")]
		[DefaultValue(null)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public IPAddress IPAddress
		{
			get
			{
				if (this._style == RouteControlStyle.IPAddress)
					return this.tbAddressIP.IP;
				else if (this._style == RouteControlStyle.AddressString)
				{
					System.Net.IPAddress ip = null;
					IPAddress.TryParse(this.tbAddressText.Text, out ip);
					return ip;
				}
				else 
					throw new System.NotSupportedException();
			}
			set
			{
				// Only IP style writes into the IP editor; in text style the value goes to the
				// text box alone.
				if (this._style == RouteControlStyle.IPAddress)
				{
					this.tbAddressIP.IP = value;
				}

				// The text box is kept in sync with the IP, except in text style during a
				// RouteTarget assignment, which has already written the address text.
				if (this._style == RouteControlStyle.IPAddress || !changing)
				{
					// Null writes an empty string instead of calling ToString.
					if (value != null)
					{
						this.tbAddressText.Text = value.ToString();
					}
					else
					{
						this.tbAddressText.Text = string.Empty;
					}
				}

			}
		}
		bool _showGatewayInformation = true;
		public bool ShowGatewayInformation
		{
			get { return _showGatewayInformation; }
			set
			{
				this._showGatewayInformation = value;
				arrange();
			}
		}
		bool _showLocal = true;
		[DefaultValue(true)]
		public bool ShowLocal
		{
			get { return _showLocal; }
			set { _showLocal = value; }
		}

        bool _showLoopback = true;
        [DefaultValue(true)]
        public bool ShowLoopback
        {
            get { return _showLoopback; }
            set { _showLoopback = value; }
        }


		IPAddress _gateway = null;
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Category("Content")]
		[DefaultValue(null)]
		public IPAddress Gateway
		{
			get{return this._gateway;}
			set{this._gateway = value;}
		}

		#endregion

		#region helpers

		private void arrange()
		{
			// Width is kept; the height is cut to the bottom of the address text box, or to the
			// bottom of the extended button when gateway information is shown.
			int width = this.ClientSize.Width;
			int height = this.ClientSize.Height;

			if (!this._showGatewayInformation)
			{
				height = this.tbAddressText.Bottom;
			}
			else
			{
				height = this.btnExtended.Bottom;
			}
			this.ClientSize = new System.Drawing.Size(width, height);
		}
		private void enableDisableItems()
		{
			// Name and NetId are always visible; the style picks which address editor shows, and
			// any other style value leaves visibility unchanged.
			switch (this._style)
			{
				case RouteControlStyle.IPAddress:
					this.tbName.Visible = true;
					this.tbNetId.Visible = true;
					this.tbAddressIP.Visible = true;
					this.tbAddressText.Visible = false;
					break;
				case RouteControlStyle.AddressString:
					this.tbName.Visible = true;
					this.tbNetId.Visible = true;
					this.tbAddressIP.Visible = false;
					this.tbAddressText.Visible = true;
					break;
					
			}

			// Each flag test requires every bit of that flag to be set in Mode.
			bool extendedRead = (_mode & RouteControlMode.ReadExtended) == RouteControlMode.ReadExtended;
			bool extendedWrite = (_mode & RouteControlMode.WriteExtended) == RouteControlMode.WriteExtended;
			bool write = (_mode & RouteControlMode.Write) == RouteControlMode.Write;
			bool read = (_mode & RouteControlMode.Browse) == RouteControlMode.Browse;


			// Without Write, all input boxes are read-only and the selection combo boxes are
			// hidden, so only Browse or the extended dialog remain.
			tbName.ReadOnly = !write;
			this.tbNetId.ReadOnly = !write;
			this.tbAddressIP.ReadOnly = !write;
			this.tbAddressText.ReadOnly = !write;

			this.cbName.Visible = write;
			this.cbNetId.Visible = write;
			this.cbAddress.Visible = write;

			this.btnBrowse.Visible = read;
			// WriteExtended is not used here; btnExtended_Click reads it to decide whether the
			// gateway dialog is editable.
			this.btnExtended.Visible = extendedRead;
		}
		/// <summary>
		/// Route sources are tried in order: the heartbeat service, then the system service's
		/// actual routes for a local context, or remote routes when the context is not local and
		/// reachable. Callers run inside handlers that report exceptions.
		/// </summary>
		private RouteTargetCollection getRoutes()
		{
			RouteTargetCollection routes = null;
			
			if (this.targetContext.IsLocal)
			{
				//load the list

				if (this.heartbeatService != null)
				{
					// A clone is taken so the local and loopback entries added below go into a
					// separate collection.
					routes = this.heartbeatService.RouteTargetsInternal.Clone();
				}
				else if (systemService != null)
				{
					routes = systemService.ActualRoutes;
				}
			}
			else if (systemService != null && systemService.IsReachable(targetContext))
			{
				routes = systemService.GetRemoteRoutes(this.targetContext.NetId, RouteType.Actual, new TwinCAT.Core.NullProgress());
			}
			
			// The context itself is added once, guarded by Contains, or removed when ShowLocal is
			// false.
			if (this._showLocal)
			{
				if (!routes.Contains(this.targetContext))
					routes.Add(this.targetContext);
			}
			else
			{
				routes.Remove(this.targetContext);
			}

            // Loopback is offered only for a local context; for a remote context it is always
            // removed.
            if (this._showLoopback && targetContext.IsLocal)
			{
				if (!routes.Contains(RouteTarget.Loopback))
					routes.Add(RouteTarget.Loopback);
			}
			else
			{
				routes.Remove(RouteTarget.Loopback);
			}
			
			return routes;
		}



		#region item classes

		/// <summary>
		/// Wraps a target for a combo box; each subclass picks the displayed text through ToString.
		/// </summary>
		class RouteItem
		{
			public RouteTarget Target;
			public RouteItem(RouteTarget target)
			{
				this.Target = target;
			}
		}
		class NameItem : RouteItem
		{
			public NameItem(RouteTarget target) : base(target)
			{
			}
			public override string ToString()
			{
				return this.Target.Name;
			}
		}
		class NetIdItem : RouteItem
		{
			public NetIdItem(RouteTarget target)
				: base(target)
			{
			}

			public override string ToString()
			{
				return this.Target.NetId.ToString();
			}
		}
		class AddressItem : RouteItem
		{
			public AddressItem(RouteTarget target)
				: base(target)
			{
			}
			public override string ToString()
			{
				return this.Target.Address;
			}
		}
		class IPItem : RouteItem
		{
			/// <summary>
			/// A target with several interfaces yields one item per interface, each carrying its
			/// own IP.
			/// </summary>
			public readonly IPAddress IP;
			public IPItem(RouteTarget target, IPAddress ip)
				: base(target)
			{
				this.IP = ip;
			}
			public override string ToString()
			{
				return this.IP.ToString();
			}
		}
		/// <summary>
		/// Orders IP items by their address through SorterIP.
		/// </summary>
		class IPItemComparer : IComparer<IPItem>
		{
            SorterIP ipSorter = new SorterIP();

			#region IComparer<IPItem> Members

			public int Compare(IPItem x, IPItem y)
			{
				return this.ipSorter.Compare(x.IP, y.IP);
			}

			#endregion
		}
		#endregion item classes
		#endregion helpers

		#region events

		[Category("Content")]
		public event EventHandler ContentChanged;

		[Category("Content")]
		public event EventHandler RouteChanged;

		/// <summary>
		/// Each combo-box handler wraps its work so exceptions are reported instead of escaping the
		/// UI event.
		/// </summary>
		private void cbName_SelectedValueChanged(object sender, EventArgs e)
		{
			try
			{
				this.OnSelectedValueChanged();
			}
			catch (Exception ex)
			{
				TwinCAT.Utilities.Report.ReportError(ex);
			}
		}
		private void OnSelectedValueChanged()
		{
			// Assigning RouteTarget fills name, NetId and address from the chosen route in one
			// step.
			NameItem ni = this.cbName.SelectedItem as NameItem;
			if (ni != null)
			{
				this.RouteTarget = ni.Target;
			}
		}

		private void cbName_DropDown(object sender, EventArgs e)
		{
			try
			{
				this.OnNameDropDown();
			}
			catch (Exception ex)
			{
				TwinCAT.Utilities.Report.ReportError(ex);
			}
		}
		private void OnNameDropDown()
		{
			// The list is rebuilt on every drop-down, so it reflects the routes at the moment it
			// opens.
			this.cbName.Items.Clear();

			RouteTargetCollection routes = this.getRoutes();
			// Default sort here, while the NetId and address lists sort by their own field.
			routes.Sort();
			foreach (RouteTarget target in routes)
			{
				this.cbName.Items.Add(new NameItem(target));
			}

		}

		private void cbNetId_DropDown(object sender, EventArgs e)
		{
			try
			{
				this.OnNetIdDropDown();
			}
			catch (Exception ex)
			{
				TwinCAT.Utilities.Report.ReportError(ex);
			}
		}
		private void OnNetIdDropDown()
		{
			this.cbNetId.Items.Clear();

			RouteTargetCollection routes = this.getRoutes();
			routes.Sort(SortOrder.Ascending, RouteTargetCompareMode.NetId);
			foreach (RouteTarget target in routes)
			{
				this.cbNetId.Items.Add(new NetIdItem(target));
			}

		}

		private void cbNetId_SelectedValueChanged(object sender, EventArgs e)
		{
			try
			{
				this.OnNetIdValueChanged();
			}
			catch (Exception ex)
			{
				TwinCAT.Utilities.Report.ReportError(ex);
			}
		}
		private void OnNetIdValueChanged()
		{
			NetIdItem ni = this.cbNetId.SelectedItem as NetIdItem;
			if (ni != null)
			{
				this.RouteTarget = ni.Target;
			}
		}

		private void cbAddress_SelectedValueChanged(object sender, EventArgs e)
		{
			try
			{
				this.OnAddressValueChanged();
			}
			catch (Exception ex)
			{
				TwinCAT.Utilities.Report.ReportError(ex);
			}
		}
		private void OnAddressValueChanged()
		{
			// The list holds AddressItem or IPItem depending on Style, so the cast uses their
			// common base.
			RouteItem ri = this.cbAddress.SelectedItem as RouteItem;
			if (ri != null)
			{
				this.RouteTarget = ri.Target;
			}
		}

		private void cbAddress_DropDown(object sender, EventArgs e)
		{
			try
			{
				this.OnDropDownAddress();
			}
			catch (Exception ex)
			{
				TwinCAT.Utilities.Report.ReportError(ex);
			}
		}
		private void OnDropDownAddress()
		{
			RouteTargetCollection routeTargets = this.getRoutes();

			this.cbAddress.Items.Clear();

			// Any other style leaves the list empty.
			if (this._style == RouteControlStyle.IPAddress)
			{
				this.OnCreateIPItems(routeTargets);
			}
			else if (this._style ==  RouteControlStyle.AddressString)
			{
				this.OnCreateAddressItems(routeTargets);
			}


		}

		private void OnCreateAddressItems(RouteTargetCollection routeTargets)
		{
			routeTargets.Sort(SortOrder.Ascending, RouteTargetCompareMode.Address);
			foreach (RouteTarget target in routeTargets)
			{
				this.cbAddress.Items.Add(new AddressItem(target));
			}
		}
		
		private void OnCreateIPItems(RouteTargetCollection routeTargets)
		{
			// A target with two interfaces appears twice, once per IP, and the combined list is
			// sorted by IP.
			List<IPItem> items = new List<IPItem>();
			foreach (RouteTarget target in routeTargets)
			{
				foreach (NICInfo ni in target.NetworkInterfaces)
				{
					items.Add(new IPItem(target,ni.IP));
				}
			}
			items.Sort(new IPItemComparer());

			object[] result = items.ToArray();
			this.cbAddress.Items.AddRange(result);
		}

		private void btnExtended_Click(object sender, EventArgs e)
		{
			// The gateway dialog is read-only unless WriteExtended is set; only OK stores the
			// edited gateway and raises ContentChanged.
			using (RouteControlExtendedForm crt = new RouteControlExtendedForm())
			{
				crt.Gateway = this._gateway;
				bool extended = (_mode & RouteControlMode.WriteExtended) == RouteControlMode.WriteExtended;

				crt.ReadOnly = !extended;

				if (crt.ShowDialog() == DialogResult.OK)
				{
					this._gateway = crt.Gateway;
					this.OnContentChanged();
				}
			}
		}

		Form _form;
		private void btnBrowse_Click(object sender, EventArgs e)
		{
			try
			{
				// Kept in a field so the selection handlers can close the dialog from their
				// events.
				_form = new Form();
				using (DistributedSystemsListView view = new DistributedSystemsListView())
				{
					view.ShowLocalSystem = true;
					view.ShowActualRoutes = true;
					view.Parent = this;
					view.Location = this.btnBrowse.Location;
					view.Size = new System.Drawing.Size(640, 480);

					view.Dock = DockStyle.Fill;

					view.RoutesSelectionEntered += new EventHandler<RouteTargetItemCollectionEventArgs>(view_RoutesSelectionEntered);
					view.RoutesSelectionEscaped += new EventHandler(view_RoutesSelectionEscaped);
					try
					{
						_form.Size = new System.Drawing.Size(320, 240);
						_form.Controls.Add(view);
						_form.ShowDialog();
					}
					catch (Exception ex)
					{
						MessageBox.Show(ex.Message);
					}
					finally
					{
						// Re-enables the control after the dialog, whether it closed normally or
						// threw.
						this.Enabled = true;
					}
				}
			}
			finally
			{
				if (_form != null)
					_form.Dispose();
			}

			// Cleared so the handlers, which check for null, no longer act once the dialog is
			// gone.
			_form = null;
		}

		void view_RoutesSelectionEscaped(object sender, EventArgs e)
		{
			if (_form != null)
				_form.Close();
		}

		void view_RoutesSelectionEntered(object sender, RouteTargetItemCollectionEventArgs e)
		{
			// Only the first selected item is used; an empty selection clears the fields.
			if (e.Items.Count > 0)
				this.RouteTarget = e.Items[0].Target;
			else
				this.RouteTarget = null;

			if (_form != null)
				_form.Close();
		}

		/// <summary>
		/// ContentChanged is held back while changing; OnRouteChanged is still called and applies
		/// the same check.
		/// </summary>
		protected virtual void OnContentChanged()
		{
			if (!changing)
			{
				if (ContentChanged != null)
					ContentChanged(this, new EventArgs());
			}

			this.OnRouteChanged();

		}

		protected virtual void OnRouteChanged()
		{
			if (!changing)
			{
				if (RouteChanged != null)
				{
					// The target is built and oldRoute updated only when a handler is attached.
					RouteTarget target = this.RouteTarget;
					if (this.oldRoute != null)
					{
						oldRoute.Equals(true, target);
						// oldRoute null and target null raises nothing; oldRoute null and a valid
						// target raises RouteChanged.
						if (this.oldRoute != target)
						{
							RouteChanged(this, new EventArgs());
						}

					}
					else
					{
						if (target != null)
						{
							RouteChanged(this, new EventArgs());
						}
					}

					oldRoute = target;
				}
			}
		}
        #endregion
        #region fields
        /// <summary>
        /// True only inside the RouteTarget setter; it suppresses both events and changes how the
        /// IP setter syncs the text box.
        /// </summary>
        bool changing;
		/// <summary>
		/// The last target seen by OnRouteChanged, used to detect a change.
		/// </summary>
		RouteTarget oldRoute;
		#endregion
		#region change event handlers
		/// <summary>
		/// Each input box reports edits through OnContentChanged.
		/// </summary>
		private void tbName_TextChanged(object sender, EventArgs e)
		{
			this.OnContentChanged();
		}

		private void tbNetId_TextChanged(object sender, EventArgs e)
		{
			this.OnContentChanged();
		}

		private void tbAddressIP_TextChanged(object sender, EventArgs e)
		{
			this.OnContentChanged();
		}

		private void tbAddressText_TextChanged(object sender, EventArgs e)
		{
			this.OnContentChanged();
		}
		#endregion


		#region Dispose
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Disposes the designer components before the base control.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.TextBox tbName;
		private TwinCAT.UI.NetIdControl tbNetId;
		private TwinCAT.UI.IPAddressControl tbAddressIP;

		private System.Windows.Forms.Label lblName;
		private System.Windows.Forms.Label lblNetId;
		private System.Windows.Forms.Label lblAddress;
		private System.Windows.Forms.ComboBox cbName;
		private System.Windows.Forms.ComboBox cbNetId;
		private System.Windows.Forms.ComboBox cbAddress;
		private System.Windows.Forms.TextBox tbAddressText;
		private System.Windows.Forms.Button btnExtended;
		private System.Windows.Forms.Button btnBrowse;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RouteControl));
			this.tbName = new System.Windows.Forms.TextBox();
			this.lblName = new System.Windows.Forms.Label();
			this.lblNetId = new System.Windows.Forms.Label();
			this.lblAddress = new System.Windows.Forms.Label();
			this.cbName = new System.Windows.Forms.ComboBox();
			this.cbNetId = new System.Windows.Forms.ComboBox();
			this.cbAddress = new System.Windows.Forms.ComboBox();
			this.tbAddressText = new System.Windows.Forms.TextBox();
			this.btnExtended = new System.Windows.Forms.Button();
			this.btnBrowse = new System.Windows.Forms.Button();
			this.tbAddressIP = new TwinCAT.UI.IPAddressControl();
			this.tbNetId = new TwinCAT.UI.NetIdControl();
			this.SuspendLayout();
			// 
			// tbName
			// 
			this.tbName.AccessibleDescription = null;
			this.tbName.AccessibleName = null;
			resources.ApplyResources(this.tbName, "tbName");
			this.tbName.BackgroundImage = null;
			this.tbName.Font = null;
			this.tbName.Name = "tbName";
			this.tbName.TextChanged += new System.EventHandler(this.tbName_TextChanged);
			// 
			// lblName
			// 
			this.lblName.AccessibleDescription = null;
			this.lblName.AccessibleName = null;
			resources.ApplyResources(this.lblName, "lblName");
			this.lblName.Font = null;
			this.lblName.Name = "lblName";
			// 
			// lblNetId
			// 
			this.lblNetId.AccessibleDescription = null;
			this.lblNetId.AccessibleName = null;
			resources.ApplyResources(this.lblNetId, "lblNetId");
			this.lblNetId.Font = null;
			this.lblNetId.Name = "lblNetId";
			// 
			// lblAddress
			// 
			this.lblAddress.AccessibleDescription = null;
			this.lblAddress.AccessibleName = null;
			resources.ApplyResources(this.lblAddress, "lblAddress");
			this.lblAddress.Font = null;
			this.lblAddress.Name = "lblAddress";
			// 
			// cbName
			// 
			this.cbName.AccessibleDescription = null;
			this.cbName.AccessibleName = null;
			resources.ApplyResources(this.cbName, "cbName");
			this.cbName.BackgroundImage = null;
			this.cbName.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbName.DropDownWidth = 200;
			this.cbName.Font = null;
			this.cbName.FormattingEnabled = true;
			this.cbName.Name = "cbName";
			this.cbName.SelectedValueChanged += new System.EventHandler(this.cbName_SelectedValueChanged);
			this.cbName.DropDown += new System.EventHandler(this.cbName_DropDown);
			// 
			// cbNetId
			// 
			this.cbNetId.AccessibleDescription = null;
			this.cbNetId.AccessibleName = null;
			resources.ApplyResources(this.cbNetId, "cbNetId");
			this.cbNetId.BackgroundImage = null;
			this.cbNetId.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbNetId.DropDownWidth = 200;
			this.cbNetId.Font = null;
			this.cbNetId.FormattingEnabled = true;
			this.cbNetId.Name = "cbNetId";
			this.cbNetId.SelectedValueChanged += new System.EventHandler(this.cbNetId_SelectedValueChanged);
			this.cbNetId.DropDown += new System.EventHandler(this.cbNetId_DropDown);
			// 
			// cbAddress
			// 
			this.cbAddress.AccessibleDescription = null;
			this.cbAddress.AccessibleName = null;
			resources.ApplyResources(this.cbAddress, "cbAddress");
			this.cbAddress.BackgroundImage = null;
			this.cbAddress.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbAddress.DropDownWidth = 200;
			this.cbAddress.Font = null;
			this.cbAddress.FormattingEnabled = true;
			this.cbAddress.Name = "cbAddress";
			this.cbAddress.SelectedValueChanged += new System.EventHandler(this.cbAddress_SelectedValueChanged);
			this.cbAddress.DropDown += new System.EventHandler(this.cbAddress_DropDown);
			// 
			// tbAddressText
			// 
			this.tbAddressText.AccessibleDescription = null;
			this.tbAddressText.AccessibleName = null;
			resources.ApplyResources(this.tbAddressText, "tbAddressText");
			this.tbAddressText.BackgroundImage = null;
			this.tbAddressText.Font = null;
			this.tbAddressText.Name = "tbAddressText";
			this.tbAddressText.TextChanged += new System.EventHandler(this.tbAddressText_TextChanged);
			// 
			// btnExtended
			// 
			this.btnExtended.AccessibleDescription = null;
			this.btnExtended.AccessibleName = null;
			resources.ApplyResources(this.btnExtended, "btnExtended");
			this.btnExtended.BackgroundImage = null;
			this.btnExtended.Font = null;
			this.btnExtended.Name = "btnExtended";
			this.btnExtended.UseVisualStyleBackColor = true;
			this.btnExtended.Click += new System.EventHandler(this.btnExtended_Click);
			// 
			// btnBrowse
			// 
			this.btnBrowse.AccessibleDescription = null;
			this.btnBrowse.AccessibleName = null;
			resources.ApplyResources(this.btnBrowse, "btnBrowse");
			this.btnBrowse.BackgroundImage = null;
			this.btnBrowse.Font = null;
			this.btnBrowse.Name = "btnBrowse";
			this.btnBrowse.UseVisualStyleBackColor = true;
			this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
			// 
			// tbAddressIP
			// 
			this.tbAddressIP.AccessibleDescription = null;
			this.tbAddressIP.AccessibleName = null;
			this.tbAddressIP.AllowInternalTab = false;
			resources.ApplyResources(this.tbAddressIP, "tbAddressIP");
			this.tbAddressIP.AutoHeight = true;
			this.tbAddressIP.BackColor = System.Drawing.SystemColors.Window;
			this.tbAddressIP.BackgroundImage = null;
			this.tbAddressIP.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.tbAddressIP.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.tbAddressIP.Font = null;
			this.tbAddressIP.IP = ((System.Net.IPAddress)(resources.GetObject("tbAddressIP.IP")));
			this.tbAddressIP.MinimumSize = new System.Drawing.Size(87, 20);
			this.tbAddressIP.Name = "tbAddressIP";
			this.tbAddressIP.ReadOnly = false;
			this.tbAddressIP.TextChanged += new System.EventHandler(this.tbAddressIP_TextChanged);
			// 
			// tbNetId
			// 
			this.tbNetId.AccessibleDescription = null;
			this.tbNetId.AccessibleName = null;
			this.tbNetId.AllowInternalTab = false;
			resources.ApplyResources(this.tbNetId, "tbNetId");
			this.tbNetId.AutoHeight = true;
			this.tbNetId.BackColor = System.Drawing.SystemColors.Window;
			this.tbNetId.BackgroundImage = null;
			this.tbNetId.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.tbNetId.Cursor = System.Windows.Forms.Cursors.IBeam;
			this.tbNetId.Font = null;
			this.tbNetId.MinimumSize = new System.Drawing.Size(129, 20);
			this.tbNetId.Name = "tbNetId";
			this.tbNetId.ReadOnly = false;
			this.tbNetId.TextChanged += new System.EventHandler(this.tbNetId_TextChanged);
			// 
			// RouteControl
			// 
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = null;
			this.Controls.Add(this.btnBrowse);
			this.Controls.Add(this.btnExtended);
			this.Controls.Add(this.cbAddress);
			this.Controls.Add(this.cbNetId);
			this.Controls.Add(this.cbName);
			this.Controls.Add(this.lblAddress);
			this.Controls.Add(this.lblNetId);
			this.Controls.Add(this.lblName);
			this.Controls.Add(this.tbAddressIP);
			this.Controls.Add(this.tbNetId);
			this.Controls.Add(this.tbName);
			this.Controls.Add(this.tbAddressText);
			this.Font = null;
			this.Name = "RouteControl";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
