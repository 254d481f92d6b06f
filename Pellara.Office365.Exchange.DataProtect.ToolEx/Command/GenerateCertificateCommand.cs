/*
 * Provides a client certificate either by importing a caller-supplied base64 PFX or by creating a
 * new self-signed one. DoExcute chooses import when CertificateData is non-blank, first passing
 * the data to EwsServiceExtension.CheckAndRegisterCertificate and then to RegisterCertificate.
 * Otherwise it calls GenerateCertificate. Both paths add the certificate to the current user's
 * personal store. Both return the name, password, thumbprint, PEM-wrapped public certificate and
 * base64 PFX in a GenerateCertificateResult.
 */
using Pellara.Office365.Exchange.DataProtect.Tool.Result;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Resource;
using Pellara.Office365.Exchange.Tool.Framework;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pluralsight.Crypto;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Pellara.Office365.Exchange.DataProtect.Tool.Command
{
    public class GenerateCertificateCommand : PellaRaCommand
    {
        public const string CommandName = "GenerateCertificate";

        [CommandArgument("CertificateData", "Please specify the Certificate data. like: -CertificateData:<Base64 encoded value>.", false)]
        public ArgInfo CertificateData { get; set; }

        [CommandArgument("CertificatePassword", "Please specify the Certificate password. like: -CertificatePassword:<password>.", false)]
        public ArgInfo CertificatePassword { get; set; }

        public GenerateCertificateCommand(CommandArgs args) : base(args)
        { }

        protected override ResultBase DoExcute()
        {
            // Only whether each argument is present is logged, never the certificate data or the
            // password.
            LogFactory.LogInstance.WriteInfo(String.Format("Args: Has CertificateData: {0}, Has CertificatePassword: {1} ", (CertificateData != null), (CertificatePassword != null)));
            // Data that is empty or only whitespace counts as absent, so a new certificate is
            // generated instead.
            if (CertificateData != null && !string.IsNullOrWhiteSpace(CertificateData.Value))
            {
                // A missing CertificatePassword argument passes null as the password.
                EwsServiceExtension.CheckAndRegisterCertificate(CertificateData.Value, CertificatePassword?.Value);
                return RegisterCertificate();
            }
            else
            {
                return GenerateCertificate();
            }
        }
        protected override ResultBase GetErrorResultBase(Exception e)
        {
            return new GenerateCertificateResult(e.Message);
        }

        protected override ResultBase GetInvalidUserPsw()
        {
            return new GenerateCertificateResult();
        }

        private ResultBase GenerateCertificate()
        {
            // Cacluate the location for create certificate file.
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The suffix is the current time as a UTC file time, a count of 100-nanosecond ticks,
            // so certificates made in separate runs get different names.
            string certName = "O365_" + DateTime.Now.ToFileTimeUtc().ToString();
            IOEx.PathCombine(folder, certName);


            // Create the certificate with specified password.
            string password = (CertificatePassword != null && !string.IsNullOrWhiteSpace(CertificatePassword.Value)) ? CertificatePassword.Value : Guid.NewGuid().ToString();
            // The context must be opened before it can create a certificate, and disposing it ends
            // the using block after the result is built.
            using (CryptContext ctx = new CryptContext())
            {
                ctx.Open();

                // The private key has to be exportable for the PFX export below. ValidFrom is
                // yesterday, so NotBefore is already in the past when the certificate is returned.
                // ValidTo is 50 years from today.
                X509Certificate2 cert = ctx.CreateSelfSignedCertificate(
                    new SelfSignedCertProperties
                    {
                        IsPrivateKeyExportable = true,
                        KeyBitLength = 4096,
                        Name = new X500DistinguishedName($"CN={certName}"),
                        ValidFrom = DateTime.Today.AddDays(-1.0),
                        ValidTo = DateTime.Today.AddYears(50)
                    });

                // Register new Certificate to store.
                X509Store store = new X509Store(StoreName.My,
                                   StoreLocation.CurrentUser);
                // The store must be opened with ReadWrite for Add to succeed, and it is closed
                // right after.
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
                store.Close();


                var thumbprint = cert.Thumbprint;
                // The PFX holds the private key, protected by the caller's password or, when none
                // was given, by the random GUID string chosen above.
                var pfxDataStr = Convert.ToBase64String(cert.Export(X509ContentType.Pfx, password));
                // PEM text. InsertLineBreaks splits the base64 into 76-character lines between the
                // BEGIN and END markers, joined with CRLF.
                var cerDataStr = @"-----BEGIN CERTIFICATE-----" + "\r\n" +
                                 Convert.ToBase64String(cert.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks) + "\r\n" +
                                 @"-----END CERTIFICATE-----";
                // The returned password matters most when it was randomly generated, because the
                // PFX can't be opened without it.
                return new GenerateCertificateResult(certName, password, thumbprint, cerDataStr, pfxDataStr);
            }
        }

        private ResultBase RegisterCertificate()
        {
            try
            {
                // A wrong password makes this constructor throw, which the catch below turns into
                // a clearer message. PersistKeySet keeps the private key after this object is
                // gone, and Exportable lets the key be exported later.
                X509Certificate2 certificate = new X509Certificate2(Convert.FromBase64String(CertificateData.Value), CertificatePassword?.Value,
                                                                                                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);

                string thumbprint = certificate.Thumbprint;
                // Every "CN=" in the subject is removed. For example, "CN=O365_123" becomes
                // "O365_123", while any further subject parts stay in the name.
                string certName = certificate.Subject.Replace("CN=", "");

                // Register new Certificate to store.
                X509Store store = new X509Store(StoreName.My,
                                                StoreLocation.CurrentUser);
                // The certificate is added to the store before the validity dates are checked, so
                // an expired or not-yet-valid certificate still ends up in the store before the
                // exception.
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                store.Close();

                // Same PEM wrapping as in GenerateCertificate.
                string Base64Cert = @"-----BEGIN CERTIFICATE-----" + "\r\n" +
                                    Convert.ToBase64String(certificate.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks) + "\r\n" +
                                    @"-----END CERTIFICATE-----";


                // Both bounds are compared in UTC. If the current time is past NotAfter, the
                // certificate is reported as expired.
                DateTime expireTime = certificate.NotAfter.ToUniversalTime();
                DateTime utcNow = DateTime.UtcNow;
                if (DateTime.Compare(utcNow, expireTime) > 0)
                {
                    throw new Office365Exception(Message.Certificate_Expired);
                }
                DateTime startTime = certificate.NotBefore.ToUniversalTime();
                // If the current time is before NotBefore, the certificate is not yet valid.
                if (DateTime.Compare(utcNow, startTime) < 0)
                {
                    throw new Office365Exception(Message.Certificate_Invalid_Start_Date);
                }

                
                // The caller's original base64 data is returned as the PFX data, not a re-export.
                return new GenerateCertificateResult(certName, CertificatePassword?.Value, thumbprint, Base64Cert, CertificateData.Value);
            }
            catch (Exception e)
            {
                // Matches either the English system message or its localized resource text, then
                // rethrows it as a certificate-password error. Any other exception, including the
                // two validity errors above, is rethrown as is.
                if (e.Message.Trim().Contains("The specified network password is not correct.") || e.Message.Trim().Contains(Message.Network_Password_Not_Correct))
                {
                    throw new Exception(Message.Certificate_Password_Not_Correct);
                }
                else
                {
                    throw e;
                }
            }
        }
    }
}
