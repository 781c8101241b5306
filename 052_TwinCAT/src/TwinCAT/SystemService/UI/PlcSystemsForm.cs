/*
 * Shows a PlcSystemsTreeView in a form whose layout and caption come from the form's resources.
 * Online mode and target routes pass straight through to the tree view, and Selected returns the
 * PLC target info of the tree's current node.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using TwinCAT.Network;

namespace TwinCAT.SystemService.UI
{
	/// <summary>
	/// Summary description for PlcSystemsForm.
	/// </summary>
	public class PlcSystemsForm : System.Windows.Forms.Form
	{
		#region Members

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private TwinCAT.SystemService.UI.PlcSystemsTreeView plcSystemsTreeView1;


		#endregion Members

		#region Constructors

		public PlcSystemsForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

		}
		#endregion Constructors

		#region Properties

		public OnlineOfflineMode OnlineMode
		{
			get
			{
				// Forwarded unchanged; the form keeps no copy of its own.
				return this.plcSystemsTreeView1.OnlineMode;
			}
			set
			{
				this.plcSystemsTreeView1.OnlineMode = value;
			}
		}

		public RouteTargetCollection TargetRoutes
		{
			get
			{
				return this.plcSystemsTreeView1.TargetRoutes;
			}
			set
			{
				this.plcSystemsTreeView1.TargetRoutes = value;
			}
		}

		public PlcTargetInfo Selected
		{
			get
			{
				// The selected node is used without a null check, so a node must be selected
				// before Selected is read.
				PlcSystemsNode selected = this.plcSystemsTreeView1.SelectedNode;
				return selected.PlcTargetInfo;
			}
		}

		#endregion Properties

		#region Methods
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PlcSystemsForm));
            this.plcSystemsTreeView1 = new TwinCAT.SystemService.UI.PlcSystemsTreeView();
            this.SuspendLayout();
            // 
            // plcSystemsTreeView1
            // 
            resources.ApplyResources(this.plcSystemsTreeView1, "plcSystemsTreeView1");
            this.plcSystemsTreeView1.Name = "plcSystemsTreeView1";
            this.plcSystemsTreeView1.SelectedAddress = null;
            this.plcSystemsTreeView1.ShowTasks = true;
            // 
            // PlcSystemsForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.plcSystemsTreeView1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "PlcSystemsForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);

		}
		#endregion

		#endregion Methods

	}
}
