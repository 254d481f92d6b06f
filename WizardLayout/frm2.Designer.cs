namespace WizardLayout
{
    partial class frm2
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
            this.basicAuth_label = new System.Windows.Forms.Label();
            this.userInfoMsg1_label = new System.Windows.Forms.Label();
            this.userInfoMsg1_1_label = new System.Windows.Forms.Label();
            this.tenantName_label = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.waterMark_label = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // basicAuth_label
            // 
            this.basicAuth_label.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.basicAuth_label.Location = new System.Drawing.Point(20, 20);
            this.basicAuth_label.Name = "basicAuth_label";
            this.basicAuth_label.Padding = new System.Windows.Forms.Padding(0, 5, 0, 5);
            this.basicAuth_label.Size = new System.Drawing.Size(407, 33);
            this.basicAuth_label.TabIndex = 0;
            this.basicAuth_label.Text = Resources.Resource.BasicAuth;
            // 
            // userInfoMsg1_label
            // 
            this.userInfoMsg1_label.Location = new System.Drawing.Point(34, 62);
            this.userInfoMsg1_label.Name = "userInfoMsg1_label";
            this.userInfoMsg1_label.Size = new System.Drawing.Size(520, 20);
            this.userInfoMsg1_label.TabIndex = 1;
            this.userInfoMsg1_label.Text = Resources.Resource.UserInfoMsg1;
            // 
            // userInfoMsg1_1_label
            // 
            this.userInfoMsg1_1_label.Location = new System.Drawing.Point(34, 84);
            this.userInfoMsg1_1_label.Name = "userInfoMsg1_1_label";
            this.userInfoMsg1_1_label.Size = new System.Drawing.Size(520, 20);
            this.userInfoMsg1_1_label.TabIndex = 2;
            this.userInfoMsg1_1_label.Text = Resources.Resource.UserInfoMsg1_1;
            // 
            // tenantName_label
            // 
            this.tenantName_label.AutoSize = true;
            this.tenantName_label.Location = new System.Drawing.Point(34, 128);
            this.tenantName_label.Name = "tenantName_label";
            this.tenantName_label.TabIndex = 3;
            this.tenantName_label.Text = Resources.Resource.Tenant_Name;
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(185, 125);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(229, 20);
            this.textBox1.TabIndex = 4;
            this.textBox1.TextChanged += new System.EventHandler(this.tenantName_TextChanged);
            // 
            // waterMark_label
            // 
            this.waterMark_label.AutoSize = true;
            this.waterMark_label.ForeColor = System.Drawing.Color.Gray;
            this.waterMark_label.Location = new System.Drawing.Point(185, 150);
            this.waterMark_label.Name = "waterMark_label";
            this.waterMark_label.TabIndex = 5;
            this.waterMark_label.Text = Resources.Resource.TenantNameWaterMark;
            // 
            // frm2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(575, 299);
            this.Controls.Add(this.basicAuth_label);
            this.Controls.Add(this.userInfoMsg1_label);
            this.Controls.Add(this.userInfoMsg1_1_label);
            this.Controls.Add(this.tenantName_label);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.waterMark_label);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "frm2";
            this.Text = "frm2";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        private System.Windows.Forms.Label basicAuth_label;
        private System.Windows.Forms.Label userInfoMsg1_label;
        private System.Windows.Forms.Label userInfoMsg1_1_label;
        private System.Windows.Forms.Label tenantName_label;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Label waterMark_label;
    }
}
