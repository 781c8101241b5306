namespace TwinCAT.SystemService.UI
{
    partial class RouteAddressingSelectorForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RouteAddressingSelectorForm));
            this.lblMessage = new System.Windows.Forms.Label();
            this.lblRoutes = new System.Windows.Forms.Label();
            this.rBIP = new System.Windows.Forms.RadioButton();
            this.rBHostName = new System.Windows.Forms.RadioButton();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.btnYes = new System.Windows.Forms.Button();
            this.btnNo = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.rbStatic = new System.Windows.Forms.RadioButton();
            this.rbTemporary = new System.Windows.Forms.RadioButton();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblMessage
            // 
            resources.ApplyResources(this.lblMessage, "lblMessage");
            this.lblMessage.Name = "lblMessage";
            // 
            // lblRoutes
            // 
            resources.ApplyResources(this.lblRoutes, "lblRoutes");
            this.lblRoutes.Name = "lblRoutes";
            // 
            // rBIP
            // 
            resources.ApplyResources(this.rBIP, "rBIP");
            this.rBIP.Name = "rBIP";
            this.rBIP.TabStop = true;
            this.rBIP.UseVisualStyleBackColor = true;
            // 
            // rBHostName
            // 
            resources.ApplyResources(this.rBHostName, "rBHostName");
            this.rBHostName.Name = "rBHostName";
            this.rBHostName.TabStop = true;
            this.rBHostName.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Controls.Add(this.rBHostName);
            this.groupBox1.Controls.Add(this.rBIP);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // btnYes
            // 
            resources.ApplyResources(this.btnYes, "btnYes");
            this.btnYes.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.btnYes.Name = "btnYes";
            this.btnYes.UseVisualStyleBackColor = true;
            // 
            // btnNo
            // 
            resources.ApplyResources(this.btnNo, "btnNo");
            this.btnNo.DialogResult = System.Windows.Forms.DialogResult.No;
            this.btnNo.Name = "btnNo";
            this.btnNo.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            resources.ApplyResources(this.groupBox2, "groupBox2");
            this.groupBox2.Controls.Add(this.rbStatic);
            this.groupBox2.Controls.Add(this.rbTemporary);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.TabStop = false;
            // 
            // rbStatic
            // 
            resources.ApplyResources(this.rbStatic, "rbStatic");
            this.rbStatic.Name = "rbStatic";
            this.rbStatic.TabStop = true;
            this.rbStatic.UseVisualStyleBackColor = true;
            // 
            // rbTemporary
            // 
            resources.ApplyResources(this.rbTemporary, "rbTemporary");
            this.rbTemporary.Name = "rbTemporary";
            this.rbTemporary.TabStop = true;
            this.rbTemporary.UseVisualStyleBackColor = true;
            // 
            // RouteAddressingSelectorForm
            // 
            this.AcceptButton = this.btnYes;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnNo;
            this.ControlBox = false;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.btnNo);
            this.Controls.Add(this.btnYes);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.lblRoutes);
            this.Controls.Add(this.lblMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "RouteAddressingSelectorForm";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.Label lblRoutes;
        private System.Windows.Forms.RadioButton rBIP;
        private System.Windows.Forms.RadioButton rBHostName;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnYes;
        private System.Windows.Forms.Button btnNo;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.RadioButton rbStatic;
        private System.Windows.Forms.RadioButton rbTemporary;
    }
}
