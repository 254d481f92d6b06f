namespace WizardLayout
{
    partial class frm1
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.authenticationMode_label = new System.Windows.Forms.Label();
            this.basicAuth = new System.Windows.Forms.RadioButton();
            this.modernAuth = new System.Windows.Forms.RadioButton();
            this.certificatePanel = new System.Windows.Forms.Panel();
            this.createCert = new System.Windows.Forms.RadioButton();
            this.existingCert = new System.Windows.Forms.RadioButton();
            this.msg1_label = new System.Windows.Forms.Label();
            this.msg1_1_label = new System.Windows.Forms.Label();
            this.msg1_2_label = new System.Windows.Forms.Label();
            this.certificatePanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // authenticationMode_label
            // 
            this.authenticationMode_label.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.authenticationMode_label.Location = new System.Drawing.Point(20, 20);
            this.authenticationMode_label.Name = "authenticationMode_label";
            this.authenticationMode_label.Padding = new System.Windows.Forms.Padding(0, 5, 0, 5);
            this.authenticationMode_label.Size = new System.Drawing.Size(407, 33);
            this.authenticationMode_label.TabIndex = 0;
            this.authenticationMode_label.Text = Resources.Resource.AuthenticationMode;
            // 
            // basicAuth
            // 
            this.basicAuth.AutoSize = true;
            this.basicAuth.Location = new System.Drawing.Point(37, 62);
            this.basicAuth.Name = "basicAuth";
            this.basicAuth.TabIndex = 1;
            this.basicAuth.Text = Resources.Resource.BasicAuth;
            this.basicAuth.CheckedChanged += new System.EventHandler(this.authenticationMode_CheckedChanged);
            // 
            // modernAuth
            // 
            this.modernAuth.AutoSize = true;
            this.modernAuth.Checked = true;
            this.modernAuth.Location = new System.Drawing.Point(37, 88);
            this.modernAuth.Name = "modernAuth";
            this.modernAuth.TabIndex = 2;
            this.modernAuth.Text = Resources.Resource.ModernAuth;
            this.modernAuth.CheckedChanged += new System.EventHandler(this.authenticationMode_CheckedChanged);
            // 
            // certificatePanel
            // 
            this.certificatePanel.Controls.Add(this.createCert);
            this.certificatePanel.Controls.Add(this.existingCert);
            this.certificatePanel.Location = new System.Drawing.Point(57, 112);
            this.certificatePanel.Name = "certificatePanel";
            this.certificatePanel.Size = new System.Drawing.Size(400, 52);
            this.certificatePanel.TabIndex = 3;
            // 
            // createCert
            // 
            this.createCert.AutoSize = true;
            this.createCert.Checked = true;
            this.createCert.Location = new System.Drawing.Point(0, 2);
            this.createCert.Name = "createCert";
            this.createCert.TabIndex = 0;
            this.createCert.Text = Resources.Resource.CreateCert;
            this.createCert.CheckedChanged += new System.EventHandler(this.authenticationMode_CheckedChanged);
            // 
            // existingCert
            // 
            this.existingCert.AutoSize = true;
            this.existingCert.Location = new System.Drawing.Point(0, 27);
            this.existingCert.Name = "existingCert";
            this.existingCert.TabIndex = 1;
            this.existingCert.Text = Resources.Resource.UseExistingCertificate;
            // 
            // msg1_label
            // 
            this.msg1_label.Location = new System.Drawing.Point(34, 180);
            this.msg1_label.Name = "msg1_label";
            this.msg1_label.Size = new System.Drawing.Size(520, 30);
            this.msg1_label.TabIndex = 4;
            this.msg1_label.Text = Resources.Resource.Msg1;
            // 
            // msg1_1_label
            // 
            this.msg1_1_label.Location = new System.Drawing.Point(34, 213);
            this.msg1_1_label.Name = "msg1_1_label";
            this.msg1_1_label.Size = new System.Drawing.Size(520, 30);
            this.msg1_1_label.TabIndex = 5;
            this.msg1_1_label.Text = Resources.Resource.Msg1_1;
            // 
            // msg1_2_label
            // 
            this.msg1_2_label.Location = new System.Drawing.Point(34, 246);
            this.msg1_2_label.Name = "msg1_2_label";
            this.msg1_2_label.Size = new System.Drawing.Size(520, 30);
            this.msg1_2_label.TabIndex = 6;
            this.msg1_2_label.Text = Resources.Resource.Msg1_2;
            // 
            // frm1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(575, 299);
            this.Controls.Add(this.authenticationMode_label);
            this.Controls.Add(this.basicAuth);
            this.Controls.Add(this.modernAuth);
            this.Controls.Add(this.certificatePanel);
            this.Controls.Add(this.msg1_label);
            this.Controls.Add(this.msg1_1_label);
            this.Controls.Add(this.msg1_2_label);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "frm1";
            this.Text = "frm1";
            this.certificatePanel.ResumeLayout(false);
            this.certificatePanel.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        private System.Windows.Forms.Label authenticationMode_label;
        private System.Windows.Forms.RadioButton basicAuth;
        private System.Windows.Forms.RadioButton modernAuth;
        private System.Windows.Forms.Panel certificatePanel;
        private System.Windows.Forms.RadioButton createCert;
        private System.Windows.Forms.RadioButton existingCert;
        private System.Windows.Forms.Label msg1_label;
        private System.Windows.Forms.Label msg1_1_label;
        private System.Windows.Forms.Label msg1_2_label;
    }
}
