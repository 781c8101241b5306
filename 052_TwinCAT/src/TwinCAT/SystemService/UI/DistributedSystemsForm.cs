/*
 * Shows a dialog that lists distributed systems in a DistributedSystemsListView above a single
 * Close button. The public properties forward straight to the list view, so its settings and
 * selection are the form's only state. The constructor switches off ping, PLC browsing, remote
 * desktop and web configuration after the designer enabled them, and every resize recomputes the
 * layout.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using TwinCAT;
using TwinCAT.Ads;
using TwinCAT.Network;
using TwinCAT.Utilities;
using TwinCAT.SystemService;



namespace TwinCAT.SystemService.UI
{
	/// <summary>
	/// Summary description for DistributedSystemsForm.
	/// </summary>
	public class DistributedSystemsForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private DistributedSystemsListView distributedSystemsListView1;
		private System.Windows.Forms.Button btnOK;

		public DistributedSystemsForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			// These assignments override the true values set in InitializeComponent.
			// AllowRouteAssignment is not set here and keeps the list view's own default.
			this.distributedSystemsListView1.AllowPlcBrowsing = false;
			this.distributedSystemsListView1.AllowRemoteDesktop = false;
			this.distributedSystemsListView1.AllowWebConfig = false;
			this.distributedSystemsListView1.AllowPing = false;
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
		}

        public RouteTargetCollection Selected        
        {
			get
			{
				// Read from the list view on each access; the form caches nothing.
				return distributedSystemsListView1.SelectedRoutes;
			}
		}

		/// <summary>
		/// Gets/Sets the optionn to show the local system in the list
		/// </summary>
		public bool ShowLocalSystem
		{
			get
			{   
				return distributedSystemsListView1.ShowLocalSystem;
			}
			set
			{   
				distributedSystemsListView1.ShowLocalSystem = value;
			}
		}

		/// <summary>
		/// Gets/Sets the option to show the actual AMS routes 
		/// </summary>
		public bool ShowRouteTargets
		{
			get
			{   
				return this.distributedSystemsListView1.ShowActualRoutes;
			}
			set
			{   
				this.distributedSystemsListView1.ShowActualRoutes = value;
			}
		}

		public string CaptionText
		{
			get
			{
				return this.Text;
			}
			set
			{
				this.Text = value;
			}
		}

		/// <summary>
		/// Fills the client area with the list view, keeping a 6-pixel margin on all sides plus
		/// room for the button, which is centred below it. With the designer's 611x477 client size
		/// and 75x23 button, the width is 611-12=599 and the height 477-18-23=436. The button then
		/// sits at x=(611-75)/2=268 and y=6+436+6=448.
		/// </summary>
		private void layout()
		{
			int padding = 6;

			int x = padding;
			int y = padding;

			int width = this.ClientSize.Width - (2 * padding);
			int heigth = this.ClientSize.Height - (3 * padding) - btnOK.Height;

			int x1 = (this.ClientSize.Width - btnOK.Width) / 2;
			int y1 = y + heigth + padding;

			this.distributedSystemsListView1.Location = new Point(x,y);
			this.distributedSystemsListView1.Size = new Size(width, heigth);

			this.btnOK.Location = new Point(x1,y1);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize (e);
			// Needed on every resize, because neither control is docked or anchored.
			layout();
		}

		public bool AllowPing
		{
			get
			{
				return this.distributedSystemsListView1.AllowPing;
			}
			set
			{   
				this.distributedSystemsListView1.AllowPing = value;
			}
		}

		public bool AllowPlcBrowsing
		{
			get
			{
				return this.distributedSystemsListView1.AllowPlcBrowsing;
			}
			set
			{   
				this.distributedSystemsListView1.AllowPlcBrowsing = value;
			}
		}

		public bool AllowRemoteDesktop
		{
			get
			{
				return this.distributedSystemsListView1.AllowRemoteDesktop;
			}
			set
			{   
				this.distributedSystemsListView1.AllowRemoteDesktop = value;
			}
		}

		public bool AllowRouteAssignment
		{
			get
			{
				return this.distributedSystemsListView1.AllowRouteAssignment;
			}
			set
			{   
				this.distributedSystemsListView1.AllowRouteAssignment = value;
			}
		}

		public bool AllowWebConfig
		{
			get
			{
				return this.distributedSystemsListView1.AllowWebConfig;
			}
			set
			{   
				this.distributedSystemsListView1.AllowWebConfig = value;
			}
		}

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
            this.distributedSystemsListView1 = new TwinCAT.SystemService.UI.DistributedSystemsListView();
            this.btnOK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // distributedSystemsListView1
            // 
            this.distributedSystemsListView1.AllowPing = true;
            this.distributedSystemsListView1.AllowPlcBrowsing = true;
            this.distributedSystemsListView1.AllowRemoteDesktop = true;

            this.distributedSystemsListView1.AllowWebConfig = true;
            this.distributedSystemsListView1.Location = new System.Drawing.Point(12, 12);
            this.distributedSystemsListView1.Name = "distributedSystemsListView1";
            this.distributedSystemsListView1.ShowLocalSystem = false;
            this.distributedSystemsListView1.ShowActualRoutes = true;
            this.distributedSystemsListView1.Size = new System.Drawing.Size(587, 429);
            this.distributedSystemsListView1.TabIndex = 0;
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(227, 447);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "Close";
            this.btnOK.UseVisualStyleBackColor = true;
            // 
            // DistributedSystemsForm
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(611, 477);
            this.ControlBox = false;
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.distributedSystemsListView1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DistributedSystemsForm";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.Text = "DistributedSystemsForm";
            this.ResumeLayout(false);

		}
		#endregion
	}
}
