/*
 * Gets an app-only access token with MSAL's client-credentials flow, signing in with a certificate
 * loaded from a PFX file. The tenant is taken from UserId. The result carries the token, whole
 * seconds until expiry, the expiry time as text, the extra whole seconds the extended lifetime
 * adds, and the current UTC time. A missing certificate file returns a failure result. Other
 * failures propagate as exceptions.
 */
using Pellara.Office365.Exchange.DataProtect.Tool.Result;
using Pellara.Office365.Exchange.Resource;
using Pellara.Office365.Exchange.Tool.Framework;
using Microsoft.Identity.Client;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Pellara.Office365.Exchange.DataProtect.Tool.Command
{
    public class GetAccessTokenCommand : PellaRaCommand
    {
        public const string CommandName = "GetAccessToken";

        [CommandArgument("ApplicationId", "Please specify the application/client id. like: -ApplicationId:<appid>.", true)]
        public ArgInfo ApplicationId { get; set; }

        [CommandArgument("UserId", "Please specify the user id. like: -UserId:<userid>.", true)]
        public ArgInfo UserId { get; set; }

        [CommandArgument("CertificatePath", "Please specify the Certificate path. like: -CertificatePath:<filepath>.", true)]
        public ArgInfo CertificatePath { get; set; }

        [CommandArgument("CertificatePassword", "Please specify the Certificate password. like: -CertificatePassword:<password>.", true)]
        public ArgInfo CertificatePassword { get; set; }

        [CommandArgument("ApiScope", "Please specify the ApiScope. like: -ApiScope:<scope>.", true)]
        public ArgInfo ApiScope { get; set; }

        public GetAccessTokenCommand(CommandArgs args) : base(args)
        { }

        protected override ResultBase DoExcute()
        {
            string tenantId = "";
            if (!String.IsNullOrWhiteSpace(UserId.Value))
            {
                if (UserId.Value.Contains("@"))
                {
                    tenantId = UserId.Value.Split('@')[1];
                }
                else
                {
                    tenantId = UserId.Value;
                }
            }
            if (!File.Exists(CertificatePath.Value))
            {
                return new GetAccessTokenResult(new Exception(Message.Certificate_File_Not_Found));
            }
            // EphemeralKeySet keeps the private key in memory only, so nothing is persisted to the
            // user's key store.
            X509Certificate2 x509 = new X509Certificate2(CertificatePath.Value, CertificatePassword.Value,
                                                         X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.EphemeralKeySet);
            // Requests one scope, taken as is from ApiScope. Result blocks until the token
            // arrives, and a failed request surfaces wrapped in an AggregateException.
            AuthenticationResult result = ConfidentialClientApplicationBuilder.Create(ApplicationId.Value)
                                                                                                .WithTenantId(tenantId)
                                                                                                .WithCertificate(x509)
                                                                                                .Build()
                                                                                                .AcquireTokenForClient(new string[] { ApiScope.Value })
                                                                                                .ExecuteAsync().Result;

            // Each DateTime.UtcNow is read separately, so the values can differ slightly. For
            // example, if the token expires in 3599.7 s and the extended lifetime ends 7199.4 s
            // from now, the seconds field is "3599" and the extra field is floor(7199.4 - 3599.7)
            // = "3599".
            return new GetAccessTokenResult(result.AccessToken,
                                            Math.Floor((result.ExpiresOn.Subtract(DateTime.UtcNow)).TotalSeconds).ToString(),
                                            result.ExpiresOn.ToString(),
                                            Math.Floor((result.ExtendedExpiresOn.Subtract(DateTime.UtcNow)).TotalSeconds - (result.ExpiresOn.Subtract(DateTime.UtcNow)).TotalSeconds).ToString(),
                                            DateTime.UtcNow.ToString());
        }

        protected override ResultBase GetErrorResultBase(Exception e)
        {
            // The exception itself becomes the failure result.
            return new GetAccessTokenResult(e);
        }

        protected override ResultBase GetInvalidUserPsw()
        {
            return new GetAccessTokenResult();
        }
    }
}
