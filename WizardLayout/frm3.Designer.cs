namespace WizardLayout
{
    partial class frm3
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
            this.selfSignPass_label = new System.Windows.Forms.Label();
            this.msg2_label = new System.Windows.Forms.Label();
            this.msg2_1_label = new System.Windows.Forms.Label();
            this.password1_label = new System.Windows.Forms.Label();
            this.password2_label = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // selfSignPass_label
            // 
            this.selfSignPass_label.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.selfSignPass_label.Location = new System.Drawing.Point(20, 20);
            this.selfSignPass_label.Name = "selfSignPass_label";
            this.selfSignPass_label.Padding = new System.Windows.Forms.Padding(0, 5, 0, 5);
            this.selfSignPass_label.Size = new System.Drawing.Size(500, 33);
            this.selfSignPass_label.TabIndex = 0;
            this.selfSignPass_label.Text = Resources.Resource.SelfSignPass;
            // 
            // msg2_label
            // 
            this.msg2_label.Location = new System.Drawing.Point(34, 62);
            this.msg2_label.Name = "msg2_label";
            this.msg2_label.Size = new System.Drawing.Size(520, 20);
            this.msg2_label.TabIndex = 1;
            this.msg2_label.Text = Resources.Resource.Msg2;
            // 
            // msg2_1_label
            // 
            this.msg2_1_label.Location = new System.Drawing.Point(34, 84);
            this.msg2_1_label.Name = "msg2_1_label";
            this.msg2_1_label.Size = new System.Drawing.Size(520, 20);
            this.msg2_1_label.TabIndex = 2;
            this.msg2_1_label.Text = Resources.Resource.Msg2_1;
            // 
            // password1_label
            // 
            this.password1_label.AutoSize = true;
            this.password1_label.Location = new System.Drawing.Point(34, 128);
            this.password1_label.Name = "password1_label";
            this.password1_label.TabIndex = 3;
            this.password1_label.Text = Resources.Resource.EnterThePassword;
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(185, 125);
            this.textBox1.Name = "textBox1";
            this.textBox1.PasswordChar = '*';
            this.textBox1.Size = new System.Drawing.Size(229, 20);
            this.textBox1.TabIndex = 4;
            this.textBox1.TextChanged += new System.EventHandler(this.password1_TextChanged);
            // 
            // password2_label
            // 
            this.password2_label.AutoSize = true;
            this.password2_label.Location = new System.Drawing.Point(34, 163);
            this.password2_label.Name = "password2_label";
            this.password2_label.TabIndex = 5;
            this.password2_label.Text = Resources.Resource.RenterPassword;
            // 
            // textBox2
            // 
            this.textBox2.Location = new System.Drawing.Point(185, 160);
            this.textBox2.Name = "textBox2";
            this.textBox2.PasswordChar = '*';
            this.textBox2.Size = new System.Drawing.Size(229, 20);
            this.textBox2.TabIndex = 6;
            this.textBox2.TextChanged += new System.EventHandler(this.password2_TextChanged);
            // 
            // frm3
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(575, 299);
            this.Controls.Add(this.selfSignPass_label);
            this.Controls.Add(this.msg2_label);
            this.Controls.Add(this.msg2_1_label);
            this.Controls.Add(this.password1_label);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.password2_label);
            this.Controls.Add(this.textBox2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "frm3";
            this.Text = "frm3";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        private System.Windows.Forms.Label selfSignPass_label;
        private System.Windows.Forms.Label msg2_label;
        private System.Windows.Forms.Label msg2_1_label;
        private System.Windows.Forms.Label password1_label;
        private System.Windows.Forms.Label password2_label;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.TextBox textBox2;
    }
}
