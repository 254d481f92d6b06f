using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Backend.Tests.SignIn;
using Newtonsoft.Json.Linq;
using Pellara.Office365.Exchange.Resource;
using Xunit;

namespace Backend.Tests.ToolEx
{
    // The ToolEx commands that sign the sample application in with its certificate, run from the program through the
    // sign-in stand-in. They run alone (the Office365 collection): the stand-in serves the tenant copy of one test at a time.
    [Collection("Office365")]
    public class ToolExCertificateJobsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so every test gets its own tenant copy and temp
        /// folder.
        /// </summary>
        private readonly ToolExStandIn standIn = new ToolExStandIn();
        private readonly SignInServiceProcess signIn;
        private readonly string certificateArguments;

        public ToolExCertificateJobsTests()
        {
            // one mailbox more than the sample, whose address sorts first
            JObject tenant = standIn.Tenant;
            ((JArray)tenant["mailboxes"]).Add(new JObject
            {
                ["guid"] = "9f3b2d6e-71a4-4c85-b0e2-0000000000f1", ["address"] = "aaron@contoso.com", ["displayName"] = "Aaron Abbott",
                ["type"] = "UserMailbox", ["userPrincipalName"] = "aaron@contoso.onmicrosoft.com", ["archive"] = false, ["size"] = 1024, ["itemCount"] = 3,
            });
            // Tenant hands back a parsed copy, so changes count only once they are written back to
            // the file.
            standIn.Tenant = tenant;
            // Points the shared sign-in service at this test's tenant copy.
            signIn = new SignInServiceProcess(standIn.Root);
            // The thumbprint comes from the tenant's registration of the sample application, so
            // the commands sign in with a certificate the tenant knows.
            certificateArguments = string.Format("-AdminUserName:{0} -ApplicationId:{1} -Thumbprint:{2} -PrivateKeyCertificatePath:{3} -CertificatePassword:{4}",
                ToolExStandIn.Admin, SignInServiceProcess.AppId, (string)App(tenant)["certificates"][0]["thumbprint"], standIn.CertificateFile,
                SignInServiceProcess.CertificatePassword);
        }

        public void Dispose()
        {
            signIn.Dispose();
            standIn.Dispose();
        }

        /// <summary>
        /// First throws if tenant.json has no application with AppId.
        /// </summary>
        private static JObject App(JObject tenant) => (JObject)tenant["applications"].First(a => (string)a["appId"] == SignInServiceProcess.AppId);

        /// <summary>
        /// Withdraws admin consent in the tenant file so the permission checks have something to
        /// fail on.
        /// </summary>
        private void WithoutConsent()
        {
            JObject tenant = standIn.Tenant;
            App(tenant)["consentGranted"] = false;
            standIn.Tenant = tenant;
        }

        [Fact]
        public void GetAccessToken_GivesAnApplicationTokenWithItsExpiry_AndRefusesAnUnknownApplication()
        {
            string arguments = string.Format("-UserId:{0} -CertificatePath:{1} -CertificatePassword:{2} -ApiScope:https://graph.microsoft.com/.default",
                ToolExStandIn.Admin, standIn.CertificateFile, SignInServiceProcess.CertificatePassword);
            Assert.Equal(0, standIn.Run("GetAccessToken", "-ApplicationId:" + SignInServiceProcess.AppId + " " + arguments, out XElement result));
            // The token payload is the second dot-separated part, in base64url. Mapping '-' and
            // '_' back to the base64 alphabet lets Convert read it.
            string payload = ((string)result.Element("AccessToken")).Split('.')[1].Replace('-', '+').Replace('_', '/');
            // Padding rounds the length up to a multiple of 4. For example, 10 characters get (4 -
            // 2) % 4 = 2 '=' and become 12, while 12 characters get (4 - 0) % 4 = 0.
            JObject claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))));
            Assert.Equal(SignInServiceProcess.AppId, (string)claims["appid"]);
            Assert.Equal("https://graph.microsoft.com", (string)claims["aud"]);
            // ExpiresIn is in seconds. The ExpiresOn window of 50 to 61 minutes leaves room for
            // the time the run takes.
            Assert.InRange(int.Parse((string)result.Element("ExpiresIn")), 3000, 3600);
            Assert.InRange(DateTimeOffset.Parse((string)result.Element("ExpiresOn")), DateTimeOffset.UtcNow.AddMinutes(50), DateTimeOffset.UtcNow.AddMinutes(61));
            Assert.Equal("0", (string)result.Element("ExtExpiresIn"));
            Assert.InRange(DateTime.Parse((string)result.Element("UtcNow")), DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow);

            // An application id the tenant does not hold must give exit code 1 and an error
            // message starting with this code.
            Assert.Equal(1, standIn.Run("GetAccessToken", "-ApplicationId:00000000-1111-2222-3333-444444444444 " + arguments, out result));
            Assert.StartsWith("AADSTS700016", (string)result.Element("Message"));
        }

        [Fact]
        public void ConfigureApiPermissions_FailsWithoutThem_ThenAddsThemWithTheExchangeRoles()
        {
            // Consent is withdrawn first so the first run below fails with No_App_Permission.
            WithoutConsent();
            // the certificate is in the user's store already (GenerateCertificate put it there): the command registers it again
            var certificate = new X509Certificate2(standIn.CertificateFile, SignInServiceProcess.CertificatePassword);
            // Recorded so the finally block removes the certificate only if this test was the one
            // that put it there.
            bool inStoreBefore = ToolExStandIn.FindInStore(certificate.Thumbprint).Count > 0;
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Added up front so the command meets an existing entry. Single then shows it does not
            // add a duplicate.
            store.Add(certificate);
            store.Close();
            try
            {
                ConfigureApiPermissions();
                Assert.Single(ToolExStandIn.FindInStore(certificate.Thumbprint));
            }
            finally
            {
                if (!inStoreBefore) ToolExStandIn.FindInStore(certificate.Thumbprint, remove: true);
            }
        }

        private void ConfigureApiPermissions()
        {
            // The order matters. Without consent, checking alone fails. Assigning then grants
            // consent and the roles. Checking again then succeeds because the roles are now
            // present.
            Assert.Equal(1, standIn.Run("ConfigureApiPermissions", certificateArguments + " -NeedToAssignPermissions:0 -NodeType:1", out XElement result));
            Assert.Equal(Message.No_App_Permission, (string)result.Element("Message"));

            Assert.Equal(0, standIn.Run("ConfigureApiPermissions", certificateArguments + " -NeedToAssignPermissions:1 -NodeType:0", out result));
            Assert.Equal("1", (string)result.Element("AdminConsentGranted"));
            JObject tenant = standIn.Tenant;
            var granted = App(tenant)["servicePrincipal"]["appRoleAssignments"].Select(a => (string)a["appRoleId"]).ToList();
            Assert.Contains("dc890d15-9560-4a4c-9b7f-a736ec74ec40", granted); // Exchange full_access_as_app
            Assert.Contains(tenant["roleAssignments"], a => (string)a["role"] == "ApplicationImpersonation" && (string)a["user"] == ToolExStandIn.Admin);

            Assert.Equal(0, standIn.Run("ConfigureApiPermissions", certificateArguments + " -NeedToAssignPermissions:0 -NodeType:0", out result));
            Assert.Equal("Success", (string)result.Element("Status"));
        }

        /// <summary>
        /// Addresses come out sorted, so the mailbox added in the constructor comes first. Selected
        /// lists keep only addresses the tenant holds, and NodeType:2 yields an empty list.
        /// </summary>
        [Theory]
        [InlineData("", "aaron@contoso.com admin@contoso.com alice@contoso.com boardroom@contoso.com bob@contoso.com info@contoso.com projector@contoso.com")]
        [InlineData("-IncludeMailType:MS365,SECURITY", "engineering sales")]
        [InlineData("-IncludePublicFolder:1", "aaron@contoso.com admin@contoso.com alice@contoso.com boardroom@contoso.com bob@contoso.com info@contoso.com pfmailbox1@contoso.onmicrosoft.com projector@contoso.com sales@contoso.com")]
        [InlineData("-Selected:{0}null.txt -ExcludeShareMailbox:1", "aaron@contoso.com admin@contoso.com alice@contoso.com bob@contoso.com")]
        [InlineData("-Selected:{0}selected.txt", "boardroom@contoso.com bob@contoso.com")]
        [InlineData("-NodeType:2", "")]
        public void ConfigureAndGetAllMailbox_ListsTheTenantsMailboxesSortedByAddress(string arguments, string addresses)
        {
            // null.txt holds the literal NULL. selected.txt holds base64 of a JSON array that
            // includes an address absent from the tenant.
            File.WriteAllText(Path.Combine(standIn.Root, "null.txt"), "NULL");
            string selected = Convert.ToBase64String(Encoding.UTF8.GetBytes("[\"bob@contoso.com\",\"nobody@contoso.com\",\"boardroom@contoso.com\"]"));
            File.WriteAllText(Path.Combine(standIn.Root, "selected.txt"), selected);
            // -NodeType:0 is added unless the case sets its own node type.
            string nodeType = arguments.Contains("-NodeType") ? "" : " -NodeType:0";

            Assert.Equal(0, standIn.Run("ConfigureAndGetAllMailbox", certificateArguments + " -AdminConsentGranted:1 -NeedToAssignPermissions:0" + nodeType + " "
                                                                      + string.Format(arguments, standIn.Root + Path.DirectorySeparatorChar), out XElement result));
            Assert.Equal(addresses, string.Join(" ", result.Element("Mailboxes").Elements("Mailbox").Select(m => (string)m.Element("MailAddress"))));
            Assert.Equal("1", (string)result.Element("AdminConsentGranted"));
        }

        [Fact]
        public void ConfigureAndGetAllMailbox_ChecksThePermissionsWhenConsentIsNotGranted()
        {
            WithoutConsent();
            Assert.Equal(1, standIn.Run("ConfigureAndGetAllMailbox", certificateArguments + " -AdminConsentGranted:0 -NeedToAssignPermissions:0 -NodeType:1", out XElement result));
            // The permission message is expected inside the GetAllMailbox error format, not on its
            // own.
            Assert.Equal(string.Format(Message.GetAllMailbox_Fails_With_Unhandle_Error, Message.No_App_Permission), (string)result.Element("Message"));
        }
    }
}
