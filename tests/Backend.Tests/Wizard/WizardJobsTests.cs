using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Xml;
using WizardLayout;
using Xunit;

namespace Backend.Tests.Wizard
{
    // The set-up wizard (part 014) driven through its pages, as its user goes through them, on the machine that
    // WizardStandIn lays out.
    [Collection("Wizard")]
    public class WizardJobsTests
    {
        private static readonly ResourceManager Texts = new ResourceManager("WizardLayout.Resources.Resource", typeof(frmParent).Assembly);
        private readonly WizardStandIn standIn;

        public WizardJobsTests(WizardStandIn standIn)
        {
            this.standIn = standIn;
            standIn.ResetInstallFolders();
        }

        private static string Text(string name, params object[] args) => string.Format(Texts.GetString(name, CultureInfo.InvariantCulture), args);

        private string[] ModernAuthEnabled(string part)
        {
            var document = new XmlDocument();
            document.Load(standIn.ConfigurationFile(part));
            return document.SelectNodes("//User").Cast<XmlNode>().Select(u => u["UserName"].InnerText + "=" + u["ModernAuthEnabled"].InnerText).ToArray();
        }

        [Fact]
        public void Start_OpensTheFirstPageInTheCultureOfTheRegistry()
        {
            WizardStandIn.SetRegistry(@"SOFTWARE\Pellara\Unified Data Protection", "Language", "ja");
            try
            {
                using (var wizard = new WizardWindow())
                {
                    Assert.Equal("ja-JP", Thread.CurrentThread.CurrentUICulture.Name);
                    Assert.Equal("ja-JP", CultureInfo.DefaultThreadCurrentUICulture.Name);
                    Assert.Same(FrmObjects.f1, wizard.Page);
                    Assert.Equal(Text("AuthenticationSettings"), wizard.Window.Text);
                    Assert.False(wizard.Find<System.Windows.Forms.Button>("backButton").Enabled);
                    Assert.True(wizard.Find<System.Windows.Forms.Button>("nextButton").Enabled);
                }
            }
            finally
            {
                WizardStandIn.SetRegistry(@"SOFTWARE\Pellara\Unified Data Protection", "Language", "en");
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = null;
            }
        }

        [Fact]
        public void Prerequisites_InstallsAMissingModuleFromTheGallery_AndNothingWhenBothArePresent()
        {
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

                wizard.Type("textBox1", "fabrikam.onmicrosoft.com");
                wizard.Click("finishButton");
                Assert.Equal(new[] { Text("InvalidTenantName", "fabrikam.onmicrosoft.com") }, wizard.TakeMessages());
                Assert.True(wizard.Window.Visible);
                Assert.Equal(before, ModernAuthEnabled("Engine"));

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
    }
}
