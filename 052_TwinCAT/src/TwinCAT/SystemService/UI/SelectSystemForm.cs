/*
 * Wraps SelectSystemControl in a dialog whose OK button returns DialogResult.OK and whose Cancel
 * button returns DialogResult.Cancel. SelectedRoute and TargetContext pass straight through to the
 * embedded control. OK is enabled only while the control holds a route, and the control's
 * RouteChanged event keeps that state current.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TwinCAT.Utilities;
using TwinCAT.Utilities.UI;
using System.Drawing;
using TwinCAT.SystemService;

namespace TwinCAT.SystemService.UI
{
    public class SelectSystemForm : SystemServiceBaseForm
    {
        /// <summary>
        /// No context is assigned here, so the control keeps its RouteTarget.Local default.
        /// </summary>
        public SelectSystemForm() : base()
		{
			InitializeComponent();
			this.enableDisableControls();
		}

        /// <summary>
        /// Applies the context before the first OK update, so the list and route editor already use
        /// it.
        /// </summary>
        public SelectSystemForm(RouteTarget context) : base()
        {
            InitializeComponent();
            this.TargetContext = context;
            this.enableDisableControls();
        }

        #region Public Properties
        /// <summary>
        /// Reads and writes go straight to the embedded control's SelectedRoute.
        /// </summary>
        public RouteTarget SelectedRoute
        {
            // Wert abfragen
            get { return this.selectSystemControl1.SelectedRoute; }
            // Wert setzen
            set { this.selectSystemControl1.SelectedRoute = value; }
        }
        #endregion

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public RouteTarget TargetContext
        {
            get
            {
                return this.selectSystemControl1.TargetContext;
            }
            set
            {
                this.selectSystemControl1.TargetContext = value;                
            }
        }

        /// <summary>
        /// OK is enabled only while the control holds a route. It is updated on RouteChanged
        /// and in the constructors.
        /// </summary>
        private void enableDisableControls()
        {

            bool bEnable = (this.selectSystemControl1.SelectedRoute != null);

            this.btnOk.Enabled = bEnable;

        }

        private void selectSystemControl1_ContentChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Keeps OK in step with every route change the control reports.
        /// </summary>
        private void selectSystemControl1_RouteChanged(object sender, EventArgs e)
        {
            this.enableDisableControls();
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private SelectSystemControl selectSystemControl1;
        private System.Windows.Forms.Button btnOk;
        private System.Windows.Forms.Button btnCancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// btnOk is the AcceptButton and btnCancel the CancelButton, so Enter and Escape close the
        /// dialog with their DialogResult values.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SelectSystemForm));
            this.selectSystemControl1 = new SelectSystemControl();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // selectSystemControl1
            // 
            this.selectSystemControl1.AllowSearch = true;
            resources.ApplyResources(this.selectSystemControl1, "selectSystemControl1");
            this.selectSystemControl1.Name = "selectSystemControl1";
            this.selectSystemControl1.SelectedRoute = null;
            this.selectSystemControl1.ContentChanged += new System.EventHandler(this.selectSystemControl1_ContentChanged);
            this.selectSystemControl1.RouteChanged += new System.EventHandler(this.selectSystemControl1_RouteChanged);
            // 
            // btnOk
            // 
            resources.ApplyResources(this.btnOk, "btnOk");
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Name = "btnOk";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // SelectSystemForm
            // 
            this.AcceptButton = this.btnOk;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.selectSystemControl1);
            this.Name = "SelectSystemForm";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
