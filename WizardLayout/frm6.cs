using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace WizardLayout
{
    public partial class frm6 : Form
    {
        public frm6()
        {
            InitializeComponent();
        }

        public void ShowLink()
        {
            grantPerm_label.Text = string.Format(Resources.Resource.GrantPermLabel, GlobalModernAuth.UserName);
            textBox1.Text = GlobalModernAuth.link.Trim();
        }

        private void clickHere_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start(textBox1.Text);
        }
    }
}
