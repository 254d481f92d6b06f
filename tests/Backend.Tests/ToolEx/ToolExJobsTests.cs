using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Backend.Tests.SignIn;
using Pellara.Office365.Exchange.Resource;
using Xunit;

namespace Backend.Tests.ToolEx
{
    // The commands of part 002, each run from the ToolEx program (-JobType:<CommandName>) against the stand-in tenant.
    public class ToolExJobsTests : IDisposable
    {
        /// <summary>
        /// A new instance per test means every test runs on its own tenant copy.
        /// </summary>
        private readonly ToolExStandIn standIn = new ToolExStandIn();

        public void Dispose() => standIn.Dispose();

        [Fact]
        public void GenerateCertificate_PutsANew4096BitCertificateValidFor50YearsInTheUserStore()
        {
            // This writes to the real CurrentUser My store. The finally block removes the new
            // certificate by thumbprint.
            Assert.Equal(0, standIn.Run("GenerateCertificate", "-CertificatePassword:Secret#1", out XElement result));
            string thumbprint = (string)result.Element("Thumbprint");
            try
            {
                Assert.Equal("Success", (string)result.Element("Status"));
                Assert.StartsWith("O365_", (string)result.Element("CertificateName"));
                Assert.Equal("Secret#1", (string)result.Element("CertificatePassword"));
                var pfx = new X509Certificate2(Convert.FromBase64String((string)result.Element("CertificateData")), "Secret#1");
                Assert.True(pfx.HasPrivateKey);
                Assert.Equal(thumbprint, pfx.Thumbprint);
                Assert.Equal(4096, pfx.PublicKey.Key.KeySize);
                // Only the date is compared, so the time of day the certificate was issued does
                // not matter.
                Assert.Equal(DateTime.Today.AddYears(50), pfx.NotAfter.Date);
                Assert.Equal("CN=" + (string)result.Element("CertificateName"), pfx.Subject);
                string pem = (string)result.Element("Certificate");
                Assert.StartsWith("-----BEGIN CERTIFICATE-----", pem);
                // The PEM body is the base64 of the DER bytes. Convert.FromBase64String skips the
                // line breaks left after removing the markers.
                Assert.Equal(pfx.RawData, Convert.FromBase64String(pem.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "")));
                Assert.Single(ToolExStandIn.FindInStore(thumbprint));
            }
            finally
            {
                ToolExStandIn.FindInStore(thumbprint, remove: true);
            }
        }

        [Fact]
        public void GenerateCertificate_WithData_PutsTheGivenPfxInTheUserStore_AndRefusesAWrongPassword()
        {
            string data = Convert.ToBase64String(File.ReadAllBytes(standIn.CertificateFile));
            var certificate = new X509Certificate2(standIn.CertificateFile, SignInServiceProcess.CertificatePassword);
            // The sample certificate may already be in the store from another test, so it is
            // removed afterwards only if this test added it.
            bool inStoreBefore = ToolExStandIn.FindInStore(certificate.Thumbprint).Count > 0;
            try
            {
                Assert.Equal(0, standIn.Run("GenerateCertificate", "-CertificateData:" + data + " -CertificatePassword:" + SignInServiceProcess.CertificatePassword, out XElement result));
                Assert.Equal(certificate.Thumbprint, (string)result.Element("Thumbprint"));
                // CertificateName is the subject with "CN=" taken out.
                Assert.Equal(certificate.Subject.Replace("CN=", ""), (string)result.Element("CertificateName"));
                // The supplied .pfx data is returned unchanged.
                Assert.Equal(data, (string)result.Element("CertificateData"));
                Assert.Single(ToolExStandIn.FindInStore(certificate.Thumbprint));

                // Importing the same data with a wrong password must fail with exit code 1.
                Assert.Equal(1, standIn.Run("GenerateCertificate", "-CertificateData:" + data + " -CertificatePassword:wrong", out result));
                Assert.Equal(Message.Certificate_Password_Not_Correct, (string)result.Element("Message"));
            }
            finally
            {
                if (!inStoreBefore) ToolExStandIn.FindInStore(certificate.Thumbprint, remove: true);
            }
        }

        [Fact]
        public void GenerateCertificate_WithDataWithoutPassword_PutsThePfxInTheUserStore()
        {
            // Exportable is required so Export can carry the private key into the new PKCS#12.
            var certificate = new X509Certificate2(standIn.CertificateFile, SignInServiceProcess.CertificatePassword, X509KeyStorageFlags.Exportable);
            // Re-exported without a password so the command gets data but no -CertificatePassword.
            string data = Convert.ToBase64String(certificate.Export(X509ContentType.Pkcs12, ""));
            bool inStoreBefore = ToolExStandIn.FindInStore(certificate.Thumbprint).Count > 0;
            try
            {
                Assert.Equal(0, standIn.Run("GenerateCertificate", "-CertificateData:" + data, out XElement result));
                Assert.Equal(certificate.Thumbprint, (string)result.Element("Thumbprint"));
            }
            finally
            {
                if (!inStoreBefore) ToolExStandIn.FindInStore(certificate.Thumbprint, remove: true);
            }
        }

        [Fact]
        public void CheckPrerequisites_SucceedsWithTheModules_AndFailsWithoutExchangeOnline()
        {
            Assert.Equal(0, standIn.Run("CheckPrerequisites", "", out XElement result));
            Assert.Equal("Success", (string)result.Element("Status"));

            // The modules folder here has everything except ExchangeOnlineManagement.
            Assert.Equal(1, standIn.Run("CheckPrerequisites", "", out result, standIn.ModulesWithout("ExchangeOnlineManagement")));
            Assert.Equal("Failure", (string)result.Element("Status"));
            Assert.Equal(Message.Exchange_Online_Module_Missing, (string)result.Element("Message"));
        }

        /// <summary>
        /// An unknown job type answers with an ErrorResult root, while a missing argument answers
        /// with the command's own result root. EndsWith allows for text placed before the message.
        /// </summary>
        [Theory]
        [InlineData("Unknown", "", "ErrorResult", "Possible values: CheckPrerequisites, ConfigureAndGetAllMailbox, ConfigureApiPermissions, GenerateCertificate, GetAccessToken.")]
        [InlineData("GetAccessToken", "-ApplicationId:app -UserId:admin@contoso.onmicrosoft.com", "GetAccessTokenResult", "Please specify the Certificate path. like: -CertificatePath:<filepath>.")]
        public void Program_RefusesAnUnknownJobType_AndAMissingRequiredArgument(string jobType, string arguments, string resultName, string message)
        {
            Assert.Equal(1, standIn.Run(jobType, arguments, out XElement result));
            Assert.Equal(resultName, result.Name.LocalName);
            Assert.Equal("Failure", (string)result.Element("Status"));
            Assert.EndsWith(message, (string)result.Element("Message"));
        }
    }
}
