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
            // Stored trimmed on every keystroke, so whitespace-only input becomes an empty string.
            Frm2Global.tenantName = textBox1.Text.Trim();
        }
    }
}
