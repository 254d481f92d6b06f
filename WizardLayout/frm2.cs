using System;
using System.Windows.Forms;

namespace WizardLayout
{
    public partial class frm2 : Form
    {
        public frm2()
        {
            InitializeComponent();
        }

        private void tenantName_TextChanged(object sender, EventArgs e)
        {
            Frm2Global.userNameText = textBox1.Text.Trim();
        }
    }
}
