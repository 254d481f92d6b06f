namespace WizardLayout
{
    partial class frm5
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
            this.instruction_label = new System.Windows.Forms.Label();
            this.msg3_label = new System.Windows.Forms.Label();
            this.msg3_1_label = new System.Windows.Forms.Label();
            this.msg3_2_label = new System.Windows.Forms.Label();
            this.msg4_label = new System.Windows.Forms.Label();
            this.createAppInAzure = new System.Windows.Forms.Button();
            this.msg5_label = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // instruction_label
            // 
            this.instruction_label.Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.instruction_label.Location = new System.Drawing.Point(20, 20);
            this.instruction_label.Name = "instruction_label";
            this.instruction_label.Padding = new System.Windows.Forms.Padding(0, 5, 0, 5);
            this.instruction_label.Size = new System.Drawing.Size(407, 33);
            this.instruction_label.TabIndex = 0;
            this.instruction_label.Text = Resources.Resource.Instruction;
            // 
            // msg3_label
            // 
            this.msg3_label.Location = new System.Drawing.Point(34, 62);
            this.msg3_label.Name = "msg3_label";
            this.msg3_label.Size = new System.Drawing.Size(520, 20);
            this.msg3_label.TabIndex = 1;
            this.msg3_label.Text = Resources.Resource.Msg3;
            // 
            // msg3_1_label
            // 
            this.msg3_1_label.Location = new System.Drawing.Point(34, 84);
            this.msg3_1_label.Name = "msg3_1_label";
            this.msg3_1_label.Size = new System.Drawing.Size(520, 20);
            this.msg3_1_label.TabIndex = 2;
            this.msg3_1_label.Text = Resources.Resource.Msg3_1;
            // 
            // msg3_2_label
            // 
            this.msg3_2_label.Location = new System.Drawing.Point(34, 106);
            this.msg3_2_label.Name = "msg3_2_label";
            this.msg3_2_label.Size = new System.Drawing.Size(520, 20);
            this.msg3_2_label.TabIndex = 3;
            this.msg3_2_label.Text = Resources.Resource.Msg3_2;
            // 
            // msg4_label
            // 
            this.msg4_label.Location = new System.Drawing.Point(34, 128);
            this.msg4_label.Name = "msg4_label";
            this.msg4_label.Size = new System.Drawing.Size(520, 20);
            this.msg4_label.TabIndex = 4;
            this.msg4_label.Text = Resources.Resource.Msg4;
            // 
            // createAppInAzure
            // 
            this.createAppInAzure.Location = new System.Drawing.Point(37, 165);
            this.createAppInAzure.Name = "createAppInAzure";
            this.createAppInAzure.Size = new System.Drawing.Size(260, 30);
            this.createAppInAzure.TabIndex = 5;
            this.createAppInAzure.Text = Resources.Resource.CreateAppInAzure;
            this.createAppInAzure.UseVisualStyleBackColor = true;
            this.createAppInAzure.Click += new System.EventHandler(this.createAppInAzure_Click);
            // 
            // msg5_label
            // 
            this.msg5_label.Location = new System.Drawing.Point(34, 210);
            this.msg5_label.Name = "msg5_label";
            this.msg5_label.Size = new System.Drawing.Size(520, 20);
            this.msg5_label.TabIndex = 6;
            this.msg5_label.Text = Resources.Resource.Msg5;
            // 
            // frm5
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(575, 299);
            this.Controls.Add(this.instruction_label);
            this.Controls.Add(this.msg3_label);
            this.Controls.Add(this.msg3_1_label);
            this.Controls.Add(this.msg3_2_label);
            this.Controls.Add(this.msg4_label);
            this.Controls.Add(this.createAppInAzure);
            this.Controls.Add(this.msg5_label);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "frm5";
            this.Text = "frm5";
            this.ResumeLayout(false);
        }

        #endregion
        private System.Windows.Forms.Label instruction_label;
        private System.Windows.Forms.Label msg3_label;
        private System.Windows.Forms.Label msg3_1_label;
        private System.Windows.Forms.Label msg3_2_label;
        private System.Windows.Forms.Label msg4_label;
        private System.Windows.Forms.Button createAppInAzure;
        private System.Windows.Forms.Label msg5_label;
    }
}
