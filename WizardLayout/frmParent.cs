/*
 * Hosts the configuration wizard: frmParent shows one page form at a time in a panel and keeps
 * visited pages in a stack, pages, indexed by GlobalParent.top. Small static classes carry values
 * between pages and ModernAuth: the tenant name, the new-certificate passwords, registry paths and
 * file names, and registration results. Next validates the current page before pushing the next
 * one, and Back only lowers the index. Finish applies the basic-authentication setting when that
 * page is showing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;
using WizardLayout.Resources;

namespace WizardLayout
{
    internal static class Frm2Global
    {
        public static string tenantName;
    }
    internal static class Frm3Global
    {
        public static string password1;
        public static string password2;
    }
    /// <summary>
    /// Holds relative HKLM key paths and the name pieces that are joined to an install Path to
    /// reach the Office 365 configuration file and certificate folder.
    /// </summary>
    public static class RegUDP
    {
        public static string EngineInstallPath = "SOFTWARE\\Pellara\\Unified Data Protection\\Engine\\InstallPath";
        public static string MgtConsolePath = "SOFTWARE\\Pellara\\Unified Data Protection\\Management\\Console";
        public static string Path = "Path";
        public static string Office365 = System.IO.Path.Combine("BIN", "Office365") + System.IO.Path.DirectorySeparatorChar;
        public static string Certificate = "Certificate";
        public static string ModernAuthXML = "ModernAuthenticationConfiguration.xml";
    }
    public static class GlobalModernAuth
    {
        public static string UserName;
        public static string link;
        public static bool tenantExists;
    }

    public partial class frmParent : Form
    {
        // The pages shown on the way to the current one, GlobalParent.top being the current one.
        private Form[] pages = new Form[4];

        public frmParent()
        {
            // ModernAuth is created before InitializeComponent because its constructor sets the
            // thread culture from the registry, so the form's components are built under that
            // culture.
            GlobalParent.mAuth = new ModernAuth();
            InitializeComponent();
            // top starts at -1 so the first ShowPage puts the first page at index 0. The basic
            // flow has two pages (f1, f2), and the modern flow has four (f1, f3 or f4, f5, f6).
            GlobalParent.top = -1;
            GlobalParent.basicPageCount = 2;
            GlobalParent.modernPageCount = 4;
            ShowPage(FrmObjects.f1);
        }

        public void EnableNextButton()
        {
            nextButton.Enabled = true;
        }

        public void disableNextButton()
        {
            nextButton.Enabled = false;
        }

        private void ShowPage(Form page)
        {
            // Entries above top that Back left behind are overwritten here. The four-slot array
            // fits the longest flow.
            pages[++GlobalParent.top] = page;
            Display();
        }

        private void Display()
        {
            Form page = pages[GlobalParent.top];
            page.TopLevel = false;
            pagePanel.Controls.Clear();
            pagePanel.Controls.Add(page);
            page.Show();
            // The last index is 1 for basic and 3 for modern; on f1, f3, f5, f6, top reaches 3 and
            // only Finish is enabled. Pages f3, f4 and f6 refresh each time they are shown,
            // including after Back.
            bool last = GlobalParent.top == (Frm1Global.BasicAuth ? GlobalParent.basicPageCount : GlobalParent.modernPageCount) - 1;
            backButton.Enabled = GlobalParent.top > 0;
            nextButton.Enabled = !last;
            finishButton.Enabled = last;
            if (page == FrmObjects.f3)
            {
                FrmObjects.f3.ShowNext();
            }
            else if (page == FrmObjects.f4)
            {
                FrmObjects.f4.ShowNext();
            }
            else if (page == FrmObjects.f6)
            {
                FrmObjects.f6.ShowLink();
            }
        }

        private void backButton_Click(object sender, EventArgs e)
        {
            // No bounds check is needed, because Back is enabled only when top > 0.
            GlobalParent.top--;
            Display();
        }

        private void nextButton_Click(object sender, EventArgs e)
        {
            Form page = pages[GlobalParent.top];
            if (page == FrmObjects.f1)
            {
                // In modern mode, leaving the first page runs the prerequisite installer, and a
                // nonzero result keeps the user here. Basic mode goes to the tenant page; modern
                // mode goes to the new- or existing-certificate page.
                if (!Frm1Global.BasicAuth && new PrequisiteInstalltion().InstallPrequisite() != 0)
                {
                    return;
                }
                ShowPage(Frm1Global.BasicAuth ? FrmObjects.f2 : Frm1Global.CreateCert ? (Form)FrmObjects.f3 : FrmObjects.f4);
            }
            else if (page == FrmObjects.f3)
            {
                if (Frm3Global.password1 != Frm3Global.password2)
                {
                    MessageBox.Show(Resource.NotMatchingPassword);
                    return;
                }
                ShowPage(FrmObjects.f5);
            }
            else if (page == FrmObjects.f4)
            {
                if (VerifyCertificate())
                {
                    // Both files are copied into the install folders only after passing
                    // VerifyCertificate.
                    GlobalParent.mAuth.setCertificatepath(Frm4Global.pfxCertPath);
                    GlobalParent.mAuth.setCertificatepath(Frm4Global.pubCertPath);
                    ShowPage(FrmObjects.f5);
                }
            }
            else if (page == FrmObjects.f5)
            {
                if (!Frm5Global.isAppCreated)
                {
                    MessageBox.Show(Resource.isCreateAzureClicked);
                    return;
                }
                ShowPage(FrmObjects.f6);
            }
        }

        // The existing certificate: the .pfx opens with the password, is valid today and holds the .cer's certificate.
        private bool VerifyCertificate()
        {
            foreach (string file in new[] { Frm4Global.pfxCertPath, Frm4Global.pubCertPath })
            {
                if (!File.Exists(file))
                {
                    MessageBox.Show(string.Format(Resource.InvalidFilePath, file));
                    return false;
                }
            }
            X509Certificate2 pfx, cer;
            try
            {
                // Any CryptographicException while opening the .pfx is reported as a wrong
                // password.
                pfx = new X509Certificate2(Frm4Global.pfxCertPath, Frm4Global.password1);
            }
            catch (CryptographicException)
            {
                MessageBox.Show(Resource.Error_incorrectpassword);
                return false;
            }
            try
            {
                cer = new X509Certificate2(Frm4Global.pubCertPath);
            }
            catch (CryptographicException)
            {
                MessageBox.Show(Resource.Error_cert_corrupted);
                return false;
            }
            // Only the first failing check is reported: an expired .pfx shows the validity error
            // even when the thumbprints also differ.
            string error = !pfx.HasPrivateKey ? Resource.Error_invalid_cert_data
                : pfx.NotAfter <= DateTime.Now || pfx.NotBefore >= DateTime.Now ? Resource.Error_PFX_validity_failed
                : pfx.Thumbprint != cer.Thumbprint ? Resource.Error_thumb_mismatch : null;
            if (error != null)
            {
                MessageBox.Show(error);
                return false;
            }
            return true;
        }

        private void finishButton_Click(object sender, EventArgs e)
        {
            // Only the basic-authentication page needs work on Finish. An empty tenant name or a
            // failed configuration update keeps the wizard open; on any other last page, Finish
            // just closes.
            if (pages[GlobalParent.top] == FrmObjects.f2)
            {
                if (string.IsNullOrEmpty(Frm2Global.tenantName))
                {
                    MessageBox.Show(Resource.TenantNameError);
                    return;
                }
                if (GlobalParent.mAuth.setBasicAuthInConfig() != 0)
                {
                    return;
                }
            }
            Close();
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
