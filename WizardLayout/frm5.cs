/*
 * Holds wizard-wide shared state and starts app creation from this page. FrmObjects builds one
 * instance of each page form the first time it is accessed. The click handler sends ModernAuth a
 * command carrying either the new certificate's password or the existing .cer path, and records
 * success in Frm5Global.isAppCreated.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace WizardLayout
{
    public static class Frm5Global
    {
        public static bool isAppCreated = false;
    }

    public static class GlobalParent
    {
        public static int top = -1, basicPageCount, modernPageCount;
        public static ModernAuth mAuth;
    }

    public static class FrmObjects
    {
        public static frm1 f1 = new frm1();
        public static frm2 f2 = new frm2();
        public static frm3 f3 = new frm3();
        public static frm4 f4 = new frm4();
        public static frm5 f5 = new frm5();
        public static frm6 f6 = new frm6();
    }

    public partial class frm5 : Form
    {
        public frm5()
        {
            InitializeComponent();
        }

        private void createAppInAzure_Click(object sender, EventArgs e)
        {
            string command = Frm1Global.CreateCert ? "NewCertificate:" + Frm3Global.password1 : "ExistingCertificate:" + Frm4Global.pubCertPath;
            // A return of 0 counts as success. Every click overwrites the flag, so a later failure
            // clears it. GlobalParent.mAuth must be assigned before this runs.
            Frm5Global.isAppCreated = GlobalParent.mAuth.ExecuteCommandForAutoCreate(command) == 0;
            if (Frm5Global.isAppCreated && Frm1Global.CreateCert)
            {
                // The script leaves the new certificate (.pfx and .cer) beside itself, named after the tenant of the account that signed in.
                string tenant = GlobalModernAuth.UserName.Substring(GlobalModernAuth.UserName.IndexOf('@') + 1);
                GlobalParent.mAuth.setCertificatepath(Path.Combine(Directory.GetCurrentDirectory(), tenant + ".pfx"));
                GlobalParent.mAuth.setCertificatepath(Path.Combine(Directory.GetCurrentDirectory(), tenant + ".cer"));
            }
        }
    }
}
