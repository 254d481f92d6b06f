namespace WizardLayout
{
    partial class frm6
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
            this.msg6_label = new System.Windows.Forms.Label();
            this.msg6_1_label = new System.Windows.Forms.Label();
            this.grantPerm_label = new System.Windows.Forms.Label();
            this.clickHere = new System.Windows.Forms.LinkLabel();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.msg7_label = new System.Windows.Forms.Label();
            this.msg7_1_label = new System.Windows.Forms.Label();
            this.msg7_2_label = new System.Windows.Forms.Label();
            this.msg8_label = new System.Windows.Forms.Label();
            this.msg8_1_label = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // msg6_label
            // 
            this.msg6_label.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.msg6_label.Location = new System.Drawing.Point(20, 20);
            this.msg6_label.Name = "msg6_label";
            this.msg6_label.Padding = new System.Windows.Forms.Padding(0, 5, 0, 5);
            this.msg6_label.Size = new System.Drawing.Size(407, 33);
            this.msg6_label.TabIndex = 0;
            this.msg6_label.Text = Resources.Resource.Msg6;
            // 
            // msg6_1_label
            // 
            this.msg6_1_label.Location = new System.Drawing.Point(34, 58);
            this.msg6_1_label.Name = "msg6_1_label";
            this.msg6_1_label.Size = new System.Drawing.Size(520, 20);
            this.msg6_1_label.TabIndex = 1;
            this.msg6_1_label.Text = Resources.Resource.Msg6_1;
            // 
            // grantPerm_label
            // 
            this.grantPerm_label.Location = new System.Drawing.Point(34, 84);
            this.grantPerm_label.Name = "grantPerm_label";
            this.grantPerm_label.Size = new System.Drawing.Size(520, 20);
            this.grantPerm_label.TabIndex = 2;
            // 
            // clickHere
            // 
            this.clickHere.AutoSize = true;
            this.clickHere.Location = new System.Drawing.Point(34, 108);
            this.clickHere.Name = "clickHere";
            this.clickHere.TabIndex = 3;
            this.clickHere.TabStop = true;
            this.clickHere.Text = Resources.Resource.clickHere;
            this.clickHere.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.clickHere_LinkClicked);
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(37, 130);
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(505, 20);
            this.textBox1.TabIndex = 4;
            // 
            // msg7_label
            // 
            this.msg7_label.Location = new System.Drawing.Point(34, 165);
            this.msg7_label.Name = "msg7_label";
            this.msg7_label.Size = new System.Drawing.Size(520, 20);
            this.msg7_label.TabIndex = 5;
            this.msg7_label.Text = Resources.Resource.Msg7;
            // 
            // msg7_1_label
            // 
            this.msg7_1_label.Location = new System.Drawing.Point(34, 185);
            this.msg7_1_label.Name = "msg7_1_label";
            this.msg7_1_label.Size = new System.Drawing.Size(520, 20);
            this.msg7_1_label.TabIndex = 6;
            this.msg7_1_label.Text = Resources.Resource.Msg7_1;
            // 
            // msg7_2_label
            // 
            this.msg7_2_label.Location = new System.Drawing.Point(34, 205);
            this.msg7_2_label.Name = "msg7_2_label";
            this.msg7_2_label.Size = new System.Drawing.Size(520, 20);
            this.msg7_2_label.TabIndex = 7;
            this.msg7_2_label.Text = Resources.Resource.Msg7_2;
            // 
            // msg8_label
            // 
            this.msg8_label.Location = new System.Drawing.Point(34, 235);
            this.msg8_label.Name = "msg8_label";
            this.msg8_label.Size = new System.Drawing.Size(520, 20);
            this.msg8_label.TabIndex = 8;
            this.msg8_label.Text = Resources.Resource.Msg8;
            // 
            // msg8_1_label
            // 
            this.msg8_1_label.Location = new System.Drawing.Point(34, 255);
            this.msg8_1_label.Name = "msg8_1_label";
            this.msg8_1_label.Size = new System.Drawing.Size(520, 20);
            this.msg8_1_label.TabIndex = 9;
            this.msg8_1_label.Text = Resources.Resource.Msg8_1;
            // 
            // frm6
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(575, 299);
            this.Controls.Add(this.msg6_label);
            this.Controls.Add(this.msg6_1_label);
            this.Controls.Add(this.grantPerm_label);
            this.Controls.Add(this.clickHere);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.msg7_label);
            this.Controls.Add(this.msg7_1_label);
            this.Controls.Add(this.msg7_2_label);
            this.Controls.Add(this.msg8_label);
            this.Controls.Add(this.msg8_1_label);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "frm6";
            this.Text = "frm6";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
        private System.Windows.Forms.Label msg6_label;
        private System.Windows.Forms.Label msg6_1_label;
        private System.Windows.Forms.Label grantPerm_label;
        private System.Windows.Forms.LinkLabel clickHere;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Label msg7_label;
        private System.Windows.Forms.Label msg7_1_label;
        private System.Windows.Forms.Label msg7_2_label;
        private System.Windows.Forms.Label msg8_label;
        private System.Windows.Forms.Label msg8_1_label;
    }
}
