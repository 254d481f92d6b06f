/*
 * Collects either the file paths and password of an existing certificate or the passwords for a
 * new one, and keeps the wizard's Next button in step with them. Each text box's TextChanged
 * handler copies its text into a static field of Frm4Global and then calls ShowNext, which runs
 * VerifyFields on those fields rather than on the controls. Browsing for the .cer file also loads
 * it to check its validity dates before the button state is refreshed.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace WizardLayout
{
    /// <summary>
    /// Static fields outlive the form and can be read by other wizard pages; they start empty, so
    /// the Length checks in VerifyFields never meet null.
    /// </summary>
    internal static class Frm4Global
    {
        public static string password1 = "";
        public static string password2 = "";
        public static string pfxCertPath = "";
        public static string pubCertPath = "";
    }

    public partial class frm4 : Form
    {
        public frm4()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns 0 for an empty path or a certificate inside its validity dates, 1 when it has
        /// expired or is not yet valid, and -1 when the file cannot be loaded as a certificate. For
        /// example, a certificate whose NotAfter was yesterday gives 1.
        /// </summary>
        private static int VerifypubCertificate(string wsFilePath)
        {
            if (string.IsNullOrEmpty(wsFilePath))
            {
                return 0;
            }

            try
            {
                var publicKey = new System.Security.Cryptography.X509Certificates.X509Certificate2(wsFilePath);

                if (publicKey.NotAfter <= DateTime.Now)
                {
                    return 1;
                }
                else if (publicKey.NotBefore >= DateTime.Now)
                {
                    return 1;
                }
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return -1;
            }
            return 0;
        }

        private void browsePFXFileButton_Click(object sender, EventArgs e)
        {
            OpenFileDialog openFileDialog1 = new OpenFileDialog
            {
                Filter = "All files (*.pfx)|*.pfx",
                FilterIndex = 2,
                RestoreDirectory = true
            };

            // A chosen file reaches Frm4Global through textBox1's TextChanged handler; the
            // ShowNext call below still refreshes the Next button when the dialog is cancelled.
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                textBox1.Text = openFileDialog1.FileName;
            }

            ShowNext();
        }

        private void browseCertificateButton_Click(object sender, EventArgs e)
        {             
            OpenFileDialog openFileDialog1 = new OpenFileDialog
            {
                Filter = "All files (*.cer)|*.cer",
                FilterIndex = 2,
                RestoreDirectory = true
            };

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                textBox2.Text = openFileDialog1.FileName;
            }

            // This runs even when the dialog was cancelled; an empty box yields 0, so no message
            // is shown.
            int value= VerifypubCertificate(textBox2.Text);

            if (value == 1)
            {
                MessageBox.Show(Resources.Resource.Error_CER_validity_failed);
            }
            else if (value == -1)
            {
                MessageBox.Show(Resources.Resource.Error_cert_corrupted);
            }

            ShowNext();
        }

        

        private void password1_TextChanged(object sender, EventArgs e)
        {
            Frm4Global.password1 = textBox3.Text;
            ShowNext();
        }


        private void password2_TextChanged(object sender, EventArgs e)
        {
            Frm4Global.password2 = textBox4.Text;
            ShowNext();
        }

        private void pfxCertPath_TextChanged(object sender, EventArgs e)
        {
            Frm4Global.pfxCertPath = textBox1.Text;
            ShowNext();
        }

        /// <summary>
        /// When Frm1Global.CreateCert is false, both file paths and the first password must be
        /// non-empty; when it is true, only the two passwords are required. Paths are not checked
        /// for existence here.
        /// </summary>
        public bool VerifyFields()
        {
            if (!Frm1Global.CreateCert)
            {
                if (Frm4Global.pfxCertPath.Length == 0)
                {
                    return false;
                }
                if (Frm4Global.pubCertPath.Length == 0)
                {
                    return false;
                }
                if (Frm4Global.password1.Length == 0)
                {
                    return false;
                }
            }

            else
            {
                if (Frm4Global.password1.Length == 0)
                {
                    return false;
                }
                if (Frm4Global.password2.Length == 0)
                {
                    return false;
                }
            }

            return true;

        }

        /// <summary>
        /// Handlers call this after every input change, so the Next button always reflects the
        /// latest VerifyFields result.
        /// </summary>
        public void ShowNext()
        {
            if (VerifyFields())
            {
                Program.fm.EnableNextButton();
            }
            else
            {
                Program.fm.disableNextButton();
            }
        }

        private void pubCertPath_TextChanged(object sender, EventArgs e)
        {
            Frm4Global.pubCertPath = textBox2.Text;
            ShowNext();
        }

        /// <summary>
        /// Only the first password box is toggled; a PasswordChar of (char)0 shows the text as
        /// typed.
        /// </summary>
        private void show_PasswordForCertificate(object sender, EventArgs e)
        {
            if (showPassword.Checked)
            {
                textBox3.PasswordChar = (char)0;
            }
            else
            {
                textBox3.PasswordChar = '*';
            }
        }
    }
    
}
