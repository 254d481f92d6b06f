using System;
using System.Windows.Forms;

namespace WizardLayout
{
    public static class Frm1Global
    {
        /// <summary>
        /// Defaults mirror the designer's initial selections, since values change only in the
        /// handler.
        /// </summary>
        public static bool BasicAuth = false;
        public static bool CreateCert = true;
    }

    public partial class frm1 : Form
    {
        public frm1()
        {
            InitializeComponent();
        }

        private void authenticationMode_CheckedChanged(object sender, EventArgs e)
        {
            Frm1Global.BasicAuth = basicAuth.Checked;
            Frm1Global.CreateCert = createCert.Checked;
            // Certificate options apply only under modern auth.
            certificatePanel.Enabled = modernAuth.Checked;
        }
    }
}
