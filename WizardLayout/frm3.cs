using System;
using System.Windows.Forms;

namespace WizardLayout
{
    public partial class frm3 : Form
    {
        public frm3()
        {
            InitializeComponent();
        }

        private void password1_TextChanged(object sender, EventArgs e)
        {
            // Stored untrimmed, so spaces count as content.
            Frm3Global.password1 = textBox1.Text;
            ShowNext();
        }

        private void password2_TextChanged(object sender, EventArgs e)
        {
            Frm3Global.password2 = textBox2.Text;
            ShowNext();
        }

        /// <summary>
        /// Next is enabled only while both password boxes are non-empty; each handler re-checks
        /// after storing its value.
        /// </summary>
        public void ShowNext()
        {
            if (!string.IsNullOrEmpty(Frm3Global.password1) && !string.IsNullOrEmpty(Frm3Global.password2))
            {
                Program.fm.EnableNextButton();
            }
            else
            {
                Program.fm.disableNextButton();
            }
        }
    }
}
