namespace WizardLayout
{
    partial class frm4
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
            this.modernAuth_label = new System.Windows.Forms.Label();
            this.existingCert_label_lable = new System.Windows.Forms.Label();
            this.pfxCert_label = new System.Windows.Forms.Label();
            this.pubCert_label = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.password1_label = new System.Windows.Forms.Label();
            this.password2_label = new System.Windows.Forms.Label();
            this.textBox3 = new System.Windows.Forms.TextBox();
            this.textBox4 = new System.Windows.Forms.TextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.showPassword = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // modernAuth_label
            // 
            this.modernAuth_label.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.modernAuth_label.Location = new System.Drawing.Point(20, 20);
            this.modernAuth_label.Name = "modernAuth_label";
            this.modernAuth_label.Padding = new System.Windows.Forms.Padding(0, 5, 0, 5);
            this.modernAuth_label.Size = new System.Drawing.Size(407, 33);
            this.modernAuth_label.TabIndex = 1;
            this.modernAuth_label.Text = Resources.Resource.ModernAuth;
            // 
            // existingCert_label_lable
            // 
            this.existingCert_label_lable.AutoSize = true;
            this.existingCert_label_lable.Location = new System.Drawing.Point(34, 60);
            this.existingCert_label_lable.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.existingCert_label_lable.Name = "existingCert_label_lable";
            this.existingCert_label_lable.Size = new System.Drawing.Size(115, 13);
            this.existingCert_label_lable.TabIndex = 2;
            this.existingCert_label_lable.Text = Resources.Resource.UseExistingCertificate;
            // 
            // pfxCert_label
            // 
            this.pfxCert_label.AutoSize = true;
            this.pfxCert_label.Location = new System.Drawing.Point(34, 104);
            this.pfxCert_label.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.pfxCert_label.Name = "pfxCert_label";
            this.pfxCert_label.Size = new System.Drawing.Size(269, 13);
            this.pfxCert_label.TabIndex = 3;
            this.pfxCert_label.Text = Resources.Resource.PathForPfxFile;
            // 
            // pubCert_label
            // 
            this.pubCert_label.AutoSize = true;
            this.pubCert_label.Location = new System.Drawing.Point(34, 152);
            this.pubCert_label.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.pubCert_label.Name = "pubCert_label";
            this.pubCert_label.Size = new System.Drawing.Size(260, 13);
            this.pubCert_label.TabIndex = 4;
            this.pubCert_label.Text = Resources.Resource.PathForCertificate;
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(37, 125);
            this.textBox1.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(377, 20);
            this.textBox1.TabIndex = 5;
            this.textBox1.TextChanged += new System.EventHandler(this.pfxCertPath_TextChanged);
            // 
            // textBox2
            // 
            this.textBox2.Location = new System.Drawing.Point(37, 172);
            this.textBox2.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(377, 20);
            this.textBox2.TabIndex = 6;
            this.textBox2.TextChanged += new System.EventHandler(this.pubCertPath_TextChanged);
            // 
            // password1_label
            // 
            this.password1_label.AutoSize = true;
            this.password1_label.Location = new System.Drawing.Point(34, 220);
            this.password1_label.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.password1_label.Name = "password1_label";
            this.password1_label.Size = new System.Drawing.Size(108, 13);
            this.password1_label.TabIndex = 7;
            this.password1_label.Text = Resources.Resource.CertificatePassword;
            // 
            // password2_label
            // 
            this.password2_label.AutoSize = true;
            this.password2_label.Location = new System.Drawing.Point(63, 325);
            this.password2_label.Name = "password2_label";
            this.password2_label.Size = new System.Drawing.Size(212, 20);
            this.password2_label.TabIndex = 8;
            this.password2_label.Text = Resources.Resource.RenterPassword;
            // 
            // textBox3
            // 
            this.textBox3.Location = new System.Drawing.Point(185, 213);
            this.textBox3.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.textBox3.Name = "textBox3";
            this.textBox3.PasswordChar = '*';
            this.textBox3.Size = new System.Drawing.Size(229, 20);
            this.textBox3.TabIndex = 9;
            this.textBox3.TextChanged += new System.EventHandler(this.password1_TextChanged);
            // 
            // textBox4
            // 
            this.textBox4.Location = new System.Drawing.Point(392, 325);
            this.textBox4.Name = "textBox4";
            this.textBox4.PasswordChar = '*';
            this.textBox4.Size = new System.Drawing.Size(226, 20);
            this.textBox4.TabIndex = 10;
            this.textBox4.TextChanged += new System.EventHandler(this.password2_TextChanged);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(433, 122);
            this.button1.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(109, 23);
            this.button1.TabIndex = 11;
            this.button1.Text = Resources.Resource.Browse;
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.browsePFXFileButton_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(433, 172);
            this.button2.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(109, 23);
            this.button2.TabIndex = 12;
            this.button2.Text = Resources.Resource.Browse;
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.browseCertificateButton_Click);
            // 
            // showPassword
            // 
            this.showPassword.AutoSize = true;
            this.showPassword.Location = new System.Drawing.Point(433, 213);
            this.showPassword.Margin = new System.Windows.Forms.Padding(2, 2, 2, 2);
            this.showPassword.Name = "showPassword";
            this.showPassword.Size = new System.Drawing.Size(53, 17);
            this.showPassword.TabIndex = 8;
            this.showPassword.Text = Resources.Resource.ShowCheckbox;
            this.showPassword.UseVisualStyleBackColor = true;
            this.showPassword.CheckedChanged += new System.EventHandler(this.show_PasswordForCertificate);
            // 
            // frm4
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(575, 299);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.textBox3);
            this.Controls.Add(this.password1_label);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.pubCert_label);
            this.Controls.Add(this.pfxCert_label);
            this.Controls.Add(this.existingCert_label_lable);
            this.Controls.Add(this.modernAuth_label);
            this.Controls.Add(this.showPassword);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "frm4";
            this.Text = "frm3";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        private System.Windows.Forms.Label modernAuth_label;
        private System.Windows.Forms.Label existingCert_label_lable;
        private System.Windows.Forms.Label pfxCert_label;
        private System.Windows.Forms.Label pubCert_label;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.Label password1_label;
        private System.Windows.Forms.Label password2_label;
        private System.Windows.Forms.TextBox textBox3;
        private System.Windows.Forms.TextBox textBox4;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.CheckBox showPassword;
    }
}
