/*
 * Shows the target system-state list in a dialog that has no icon, taskbar entry, or minimize and
 * maximize buttons. It hosts one SystemStateListView, and every public property reads or writes
 * that control directly, so the form keeps no state of its own. The constructor must run
 * InitializeComponent before any property is touched.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TwinCAT.SystemManager;

namespace TwinCAT.SystemService.UI
{
	public class SystemStateForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// InitializeComponent creates the hosted list view, and every property below dereferences
		/// it.
		/// </summary>
		public SystemStateForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// The route collection is handed to the list view as given; the form keeps no copy.
		/// </summary>
		public RouteTargetCollection TargetRoutes
		{
			get
			{
				return localSystemStateListView1.Routes;
			}
			set
			{
				localSystemStateListView1.Routes = value;
			}
		}

		/// <summary>
		/// The designer sets only AllowWebConfig to true, so ping and the other options start
		/// disabled until a caller enables them.
		/// </summary>
		public bool AllowPing
		{
			get
			{
				return localSystemStateListView1.AllowPing;
			}
			set
			{
				localSystemStateListView1.AllowPing = value;
			}
		}

		public bool AllowPlcBrowsing
		{
			get
			{
				return localSystemStateListView1.AllowPlcBrowsing;
			}
			set
			{
				localSystemStateListView1.AllowPlcBrowsing = value;
			}
		}

		public bool AllowWebConfig
		{
			get
			{
				return localSystemStateListView1.AllowWebConfig;
			}
			set
			{
				localSystemStateListView1.AllowWebConfig = value;
			}
		}

		public bool AllowRemoteDesktop
		{
			get
			{
				return localSystemStateListView1.AllowRemoteDesktop;
			}
			set
			{
				localSystemStateListView1.AllowRemoteDesktop = value;
			}
		}

		public bool AllowTargetControl
		{
			get
			{
				return localSystemStateListView1.AllowTargetControl;
			}
			set
			{
				localSystemStateListView1.AllowTargetControl = value;
			}
		}

		public bool AllowRouteAssignment
		{
			get
			{
				return localSystemStateListView1.AllowRouteAssignment;
			}
			set
			{
				localSystemStateListView1.AllowRouteAssignment = value;
			}
		}

		/// <summary>
		/// InitializeComponent never assigns components, so the null check is what stops disposal
		/// from throwing.
		/// </summary>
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SystemStateForm));
			this.localSystemStateListView1 = new TwinCAT.SystemService.UI.SystemStateListView();
			this.SuspendLayout();
			// 
			// localSystemStateListView1
			// 
			this.localSystemStateListView1.AccessibleDescription = null;
			this.localSystemStateListView1.AccessibleName = null;
			this.localSystemStateListView1.AllowPing = false;
			this.localSystemStateListView1.AllowPlcBrowsing = false;
			this.localSystemStateListView1.AllowRemoteDesktop = false;
			this.localSystemStateListView1.AllowRouteAssignment = false;
			this.localSystemStateListView1.AllowTargetControl = false;
			this.localSystemStateListView1.AllowWebConfig = true;
			resources.ApplyResources(this.localSystemStateListView1, "localSystemStateListView1");
			this.localSystemStateListView1.BackgroundImage = null;
			this.localSystemStateListView1.Font = null;
			this.localSystemStateListView1.Name = "localSystemStateListView1";
			// 
			// SystemStateForm
			// 
			this.AccessibleDescription = null;
			this.AccessibleName = null;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackgroundImage = null;
			this.Controls.Add(this.localSystemStateListView1);
			this.Font = null;
			this.Icon = null;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SystemStateForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Created in InitializeComponent and added to Controls there; it is null until the
		/// constructor has run.
		/// </summary>
		private SystemStateListView localSystemStateListView1;

	}
}
