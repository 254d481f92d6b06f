/*
 * Creates a Microsoft Graph client that signs in as an application with a certificate read from a
 * file, for the tenant named in CloudConfig on the Azure public cloud. On any failure it logs at
 * critical level and returns null, so callers must check the result before use.
 */
using System;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util.Setting;
using Microsoft.Graph;
using Azure.Identity;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.EwsApi;
using System.Security.Cryptography.X509Certificates;

namespace Pellara.Office365.Exchange.EwsApi.Impl.Common
{
    class CreateConnection
    {
        public GraphServiceClient CreateGraphAPIConnection(string userName, string appId, string certificateFilePath, string certificatePassword)
        {
           
            GraphServiceClient graphServiceClient = null;

            try
            {
                var tenantId = CloudConfig.Instance.TenantName;



                // The client id of the web API application.

                var clientId = appId;



                TokenCredentialOptions options = new TokenCredentialOptions

                {

                    AuthorityHost = AzureAuthorityHosts.AzurePublicCloud

                };



                // EphemeralKeySet keeps the private key in memory instead of writing it to a key
                // store; a wrong path or password throws here and ends in the catch.
                X509Certificate2 clientCertificate = new X509Certificate2(certificateFilePath, certificatePassword,

                X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.EphemeralKeySet);




                // The .default scope asks for all application permissions already granted to the
                // app, as the client-credential flow requires.
                var scopes = new[] { "https://graph.microsoft.com/.default" };




                var clientCertificateCredentials = new ClientCertificateCredential(tenantId, clientId, clientCertificate, options);

                graphServiceClient =

                    new GraphServiceClient(clientCertificateCredentials, scopes);
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Critical, "Authentication failed for graph client {0}", e.StackTrace.ToString());
            }


            return graphServiceClient;
        }
    }
}
