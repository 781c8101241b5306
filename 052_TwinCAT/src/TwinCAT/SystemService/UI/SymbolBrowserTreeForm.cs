/*
 * A form whose whole client area is filled by one SymbolBrowserTreeControl, with all six context
 * menu options switched on.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TwinCAT.SystemService.UI
    {
    public class SymbolBrowserTreeForm : Form
        {
        private System.ComponentModel.IContainer components;
        private SymbolBrowserTreeControl symbolBrowserTreeControl1;

        public SymbolBrowserTreeForm()
            {

            InitializeComponent();
            }

        public void SetLocalTargets()
            {
            // Fills the hosted tree with the local route and its actual routes.
            symbolBrowserTreeControl1.SetLocalContext();
            }


        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
            {
            if( disposing && ( components != null ) )
                {
                components.Dispose();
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
            this.symbolBrowserTreeControl1 = new TwinCAT.SystemService.UI.SymbolBrowserTreeControl();
            this.SuspendLayout();
            // 
            // symbolBrowserTreeControl1
            // 
            this.symbolBrowserTreeControl1.AllowPing = true;
            this.symbolBrowserTreeControl1.AllowPlcBrowsing = true;
            this.symbolBrowserTreeControl1.AllowRemoteDesktop = true;
            this.symbolBrowserTreeControl1.AllowRouteAssignment = true;
            this.symbolBrowserTreeControl1.AllowTargetControl = true;
            this.symbolBrowserTreeControl1.AllowWebConfig = true;
            this.symbolBrowserTreeControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.symbolBrowserTreeControl1.Location = new System.Drawing.Point(0, 0);
            this.symbolBrowserTreeControl1.Name = "symbolBrowserTreeControl1";
            this.symbolBrowserTreeControl1.SelectedRouteTarget = null;
            this.symbolBrowserTreeControl1.Size = new System.Drawing.Size(284, 262);
            this.symbolBrowserTreeControl1.TabIndex = 0;
            // 
            // SymbolBrowserTreeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 262);
            this.Controls.Add(this.symbolBrowserTreeControl1);
            this.Name = "SymbolBrowserTreeForm";
            this.Text = "SymoblBrowserTreeForm";
            this.ResumeLayout(false);

            }
        #endregion
        }
    }
