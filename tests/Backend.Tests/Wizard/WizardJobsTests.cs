using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Backend.Tests.SignIn;
using Newtonsoft.Json.Linq;
using WizardLayout;
using Xunit;

namespace Backend.Tests.Wizard
{
    // The set-up wizard (part 014) driven through its pages, as its user goes through them, on the machine that
    // WizardStandIn lays out.
    [Collection("Wizard")]
    public class WizardJobsTests
    {
        /// <summary>
        /// Texts are read in the invariant culture, so the expected messages do not depend on the
        /// UI culture a test switches to.
        /// </summary>
        private static readonly ResourceManager Texts = new ResourceManager("WizardLayout.Resources.Resource", typeof(frmParent).Assembly);
        private readonly WizardStandIn standIn;

        /// <summary>
        /// The WizardStandIn is shared across the Wizard collection. Each test instance resets the
        /// install folders before it starts.
        /// </summary>
        public WizardJobsTests(WizardStandIn standIn)
        {
            this.standIn = standIn;
            standIn.ResetInstallFolders();
        }

        private static string Text(string name, params object[] args) => string.Format(Texts.GetString(name, CultureInfo.InvariantCulture), args);

        private string[] Users(string part, string field)
        {
            var document = new XmlDocument();
            document.Load(standIn.ConfigurationFile(part));
            // Gives "UserName=value" per User element. A User missing either child element throws
            // NullReferenceException.
            return document.SelectNodes("//User").Cast<XmlNode>().Select(u => u["UserName"].InnerText + "=" + u[field].InnerText).ToArray();
        }

        private string[] ModernAuthEnabled(string part) => Users(part, "ModernAuthEnabled");

        /// <summary>Clicks "Create the application in Azure", signing in as the user given when the script asks.</summary>
        private static void CreateApplication(WizardWindow wizard, string user, string password)
        {
            // Supplies the user and password to the sign-in prompt only for the duration of this
            // click.
            using (new ConsoleInput(user, password))
            {
                wizard.Click("createAppInAzure");
            }
        }

        /// <summary>The consent link shown on the last page and the application of tenant.json it names.</summary>
        private JObject RegisteredApplication(WizardWindow wizard)
        {
            JObject tenant = JObject.Parse(File.ReadAllText(standIn.TenantFile));
            string link = wizard.Find<TextBox>("textBox1").Text;
            // The application id is whatever follows client_id=, and Single requires exactly one
            // application in tenant.json to match it.
            string prefix = "https://login.microsoftonline.com/" + tenant["tenantId"] + "/adminconsent?client_id=";
            Assert.StartsWith(prefix, link);
            var application = (JObject)tenant["applications"].Single(a => (string)a["appId"] == link.Substring(prefix.Length));
            Assert.Equal("Pellara Office 365 backup", (string)application["displayName"]);
            Assert.Contains("full_access_as_app", application["apiPermissions"].SelectMany(p => p["roles"]).Select(r => (string)r));
            Assert.NotNull(application["servicePrincipal"]);
            return application;
        }

        private void AssertPasswordStored(string password)
        {
            // The expected value comes from the same Encrypt call, so the comparison holds only
            // while that encryption gives the same output for the same input.
            string encrypted = AES256.Encrypt(password, "<certificate-secret-key>");
            foreach (string part in new[] { "Engine", "Console" })
            {
                // Only the admin user gets the encrypted password; the other user's field stays
                // empty.
                Assert.Equal(new[] { "admin@contoso.onmicrosoft.com=" + encrypted, "alice@contoso.onmicrosoft.com=" }, Users(part, "CertificatePassword"));
            }
        }

        [Fact]
        public void Start_OpensTheFirstPageInTheCultureOfTheRegistry()
        {
            // The culture is read from this registry value when the wizard starts. It is set back
            // to "en" afterwards.
            WizardStandIn.SetRegistry(@"SOFTWARE\Pellara\Unified Data Protection", "Language", "ja");
            try
            {
                using (var wizard = new WizardWindow())
                {
                    // Both the current thread and threads created later must use the registry's
                    // culture.
                    Assert.Equal("ja-JP", Thread.CurrentThread.CurrentUICulture.Name);
                    Assert.Equal("ja-JP", CultureInfo.DefaultThreadCurrentUICulture.Name);
                    Assert.Same(FrmObjects.f1, wizard.Page);
                    Assert.Equal(Text("AuthenticationSettings"), wizard.Window.Text);
                    Assert.False(wizard.Find<Button>("backButton").Enabled);
                    Assert.True(wizard.Find<Button>("nextButton").Enabled);
                }
            }
            finally
            {
                WizardStandIn.SetRegistry(@"SOFTWARE\Pellara\Unified Data Protection", "Language", "en");
            }
        }

        [Fact]
        public void Prerequisites_InstallsAMissingModuleFromTheGallery_AndNothingWhenBothArePresent()
        {
            // With both modules present, the first Next shows no message. Going back, deleting
            // AzureAD and pressing Next again must reinstall it into a version folder and report
            // success.
            string azureAD = Path.Combine(standIn.Installed, "AzureAD");
            using (var wizard = new WizardWindow())
            {
                wizard.Click("nextButton");
                Assert.Empty(wizard.TakeMessages());
                Assert.Same(FrmObjects.f3, wizard.Page);
                Assert.Single(Directory.GetFiles(azureAD, "AzureAD.psd1", SearchOption.AllDirectories));

                wizard.Click("backButton");
                Directory.Delete(azureAD, true);
                wizard.Click("nextButton");
                Assert.Equal(new[] { Text("PrequisiteInstalledSuccessfully") }, wizard.TakeMessages());
                Assert.True(File.Exists(Path.Combine(azureAD, "2.0.2.140", "AzureAD.psd1")));
                Assert.Same(FrmObjects.f3, wizard.Page);
            }
        }

        [Fact]
        public void BasicAuthentication_TurnsModernAuthenticationOffForTheTenantsUsersInBothFiles_AndRefusesAnUnknownTenant()
        {
            string[] before = ModernAuthEnabled("Engine");
            using (var wizard = new WizardWindow())
            {
                wizard.Check("basicAuth");
                wizard.Click("nextButton");
                Assert.Same(FrmObjects.f2, wizard.Page);

                // An unknown tenant is refused with a message. The window stays open and the
                // configuration files are left untouched.
                wizard.Type("textBox1", "fabrikam.onmicrosoft.com");
                wizard.Click("finishButton");
                Assert.Equal(new[] { Text("InvalidTenantName", "fabrikam.onmicrosoft.com") }, wizard.TakeMessages());
                Assert.True(wizard.Window.Visible);
                Assert.Equal(before, ModernAuthEnabled("Engine"));

                // Differs from the tenant's name only in case, and must still be accepted.
                wizard.Type("textBox1", "Contoso.onmicrosoft.com");
                wizard.Click("finishButton");
                Assert.Equal(new[] { Text("ChangeToBasicDone") }, wizard.TakeMessages());
                Assert.False(wizard.Window.Visible);
            }
            foreach (string part in new[] { "Engine", "Console" })
            {
                Assert.Equal(new[] { "admin@contoso.onmicrosoft.com=false", "alice@contoso.onmicrosoft.com=false" }, ModernAuthEnabled(part));
            }
        }
    
        [Fact]
        public void ModernAuthenticationWithANewCertificate_RegistersTheApplication_AndStoresTheEncryptedPasswordInBothFiles()
        {
            using (var wizard = new WizardWindow())
            {
                wizard.Click("nextButton");
                // A confirmation that does not match keeps the wizard on this page.
                wizard.Type("textBox1", "Cert#2024");
                wizard.Type("textBox2", "Cert#2025");
                wizard.Click("nextButton");
                Assert.Equal(new[] { Text("NotMatchingPassword") }, wizard.TakeMessages());
                wizard.Type("textBox2", "Cert#2024");
                wizard.Click("nextButton");
                Assert.Same(FrmObjects.f5, wizard.Page);

                // Next is refused until the application has been created.
                wizard.Click("nextButton");
                Assert.Equal(new[] { Text("isCreateAzureClicked") }, wizard.TakeMessages());
                // The attempts run in this order: a wrong password cancels and a user without the
                // admin role is refused. Each failure must leave the page usable for the next
                // attempt.
                CreateApplication(wizard, "admin@contoso.onmicrosoft.com", "wrong");
                Assert.Equal(new[] { Text("CancelledAction") }, wizard.TakeMessages());
                CreateApplication(wizard, "alice@contoso.onmicrosoft.com", "Alice#2024");
                Assert.Equal(new[] { Text("Company_Admin_role_not_assigned") }, wizard.TakeMessages());
                CreateApplication(wizard, "admin@contoso.onmicrosoft.com", "Passw0rd!");
                Assert.Equal(new[] { Text("AppRegSuccess") }, wizard.TakeMessages());
                wizard.Click("nextButton");
                Assert.Same(FrmObjects.f6, wizard.Page);

                // The certificate files are named after the tenant. The .pfx opens with the
                // password typed above and carries its private key.
                var certificate = new X509Certificate2(Path.Combine(standIn.CertificateFolder("Engine"), "contoso.onmicrosoft.com.pfx"), "Cert#2024");
                Assert.True(certificate.HasPrivateKey);
                Assert.Equal(certificate.Thumbprint, (string)RegisteredApplication(wizard)["certificates"].Single()["thumbprint"]);
                Assert.True(File.Exists(Path.Combine(standIn.CertificateFolder("Console"), "contoso.onmicrosoft.com.pfx")));
                foreach (string part in new[] { "Engine", "Console" })
                {
                    // The .cer in each folder holds exactly the certificate's DER bytes.
                    Assert.Equal(certificate.RawData, File.ReadAllBytes(Path.Combine(standIn.CertificateFolder(part), "contoso.onmicrosoft.com.cer")));
                }
            }
            AssertPasswordStored("Cert#2024");
        }

        [Fact]
        public void ModernAuthenticationWithAnExistingCertificate_CopiesItToTheCertificateFolders_AfterRefusingAMissingFileAndAWrongPassword()
        {
            string pfx = standIn.SampleCertificate;
            string cer = Path.Combine(standIn.Root, "sample-app.cer");
            var certificate = new X509Certificate2(pfx, SignInServiceProcess.CertificatePassword);
            // The .cer is exported from the .pfx, so both files describe one certificate.
            File.WriteAllBytes(cer, certificate.Export(X509ContentType.Cert));
            string missing = Path.Combine(standIn.Root, "missing.pfx");
            using (var wizard = new WizardWindow())
            {
                wizard.Check("existingCert");
                wizard.Click("nextButton");
                Assert.Same(FrmObjects.f4, wizard.Page);
                // Next stays disabled until the fields are filled in.
                Assert.False(wizard.Find<Button>("nextButton").Enabled);

                wizard.Type("textBox1", missing);
                wizard.Type("textBox2", cer);
                wizard.Type("textBox3", "wrong");
                // The missing file is reported before the password is checked. The wrong password
                // is reported only once the file exists.
                wizard.Click("nextButton");
                Assert.Equal(new[] { Text("InvalidFilePath", missing) }, wizard.TakeMessages());
                wizard.Type("textBox1", pfx);
                wizard.Click("nextButton");
                Assert.Equal(new[] { Text("Error_incorrectpassword") }, wizard.TakeMessages());
                wizard.Type("textBox3", SignInServiceProcess.CertificatePassword);
                wizard.Click("nextButton");
                Assert.Empty(wizard.TakeMessages());
                Assert.Same(FrmObjects.f5, wizard.Page);
                foreach (string part in new[] { "Engine", "Console" })
                {
                    // Both files are copied byte for byte under their own names.
                    Assert.Equal(File.ReadAllBytes(pfx), File.ReadAllBytes(Path.Combine(standIn.CertificateFolder(part), "sample-app.pfx")));
                    Assert.Equal(File.ReadAllBytes(cer), File.ReadAllBytes(Path.Combine(standIn.CertificateFolder(part), "sample-app.cer")));
                }

                // With an existing certificate the wizard goes straight to creating the
                // application, with no new certificate made.
                CreateApplication(wizard, "admin@contoso.onmicrosoft.com", "Passw0rd!");
                Assert.Equal(new[] { Text("AppRegSuccess") }, wizard.TakeMessages());
                wizard.Click("nextButton");
                Assert.Equal(certificate.Thumbprint, (string)RegisteredApplication(wizard)["certificates"].Single()["thumbprint"]);
            }
            AssertPasswordStored(SignInServiceProcess.CertificatePassword);
        }
    }
}
