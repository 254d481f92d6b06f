using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text;
using Newtonsoft.Json;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.EwsApi.TokenCache
{
    /// <summary>
    /// Process-wide holder of one app-only access token, obtained with a certificate-signed client
    /// assertion. The static ApplicationId, TenantId, CertificateData and CertificatePassword must
    /// be set before the first GetInstance.
    /// </summary>
    public sealed class AccessTokenCache
    {
        // for lock
        private static readonly object lockobject = new object();

        // instance
        private static AccessTokenCache instance = null;

        // access token
        private string AccessToken = null;

        // acceess token timeout
        public double ExpireTimeForToken;

        public long AccessTokenExpiresOn = 0;

        // attributes
        public static string ApplicationId = null;
        public static string TenantId = null;
        public static string CertificateData = null; 
        public static string CertificatePassword = null;

        private AccessTokenCache(string appId, string tenantId, string certificatedata, string certificatepassword)
        {
            ApplicationId = appId;
            TenantId = tenantId;
            CertificateData = certificatedata;
            CertificatePassword = certificatepassword;
            AccessToken = CreateAccessToken();


            //Set the timer for expired time
            timer = new System.Timers.Timer();
            // The timer fires 300 s before expires_in runs out. For expires_in 3599 the interval
            // is 3,299,000 ms, about 55 minutes. At 300 or less the timer stays disabled and only
            // GetToken renews.
            if (ExpireTimeForToken > 300)
            {
                timer.Interval = (ExpireTimeForToken - 300) * 1000;
            }
            timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimedEvent);
            timer.AutoReset = true;
            timer.Enabled = ExpireTimeForToken > 300;
         
        }

        /// <summary>
        /// Double-checked creation. The constructor already requests the first token, so the first
        /// caller waits for that request.
        /// </summary>
        public static AccessTokenCache GetInstance()
        {
           
            if (instance == null)
            {
                lock (lockobject)
                {
                    if (instance == null)
                    {
                        instance = new AccessTokenCache(ApplicationId, TenantId, CertificateData, CertificatePassword);
                    }
                }
            }
         
            return instance;
        }


        private System.Timers.Timer timer;
        /// <summary>
        /// A failure here is only logged. With AutoReset the timer keeps its previous interval and
        /// tries again.
        /// </summary>
        private void OnTimedEvent(Object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                AccessToken = CreateAccessToken();

                // as ExpireTimeForToken is updated after last request accquired a new access token,  we need to reset the interval too
                double newTimerInterval = ((ExpireTimeForToken - 300) * 1000);
                timer.Interval = newTimerInterval;
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, string.Format("Not able to renew the access token from AccessTokenCache:{0} for ExpireTimeForToken {1}.",ex.Message, ExpireTimeForToken));
            }
        }

        public string GetToken()
        {
            lock (lockobject)
            {
                //reuse the same access token and timer from instance of token exists
                if (!string.IsNullOrWhiteSpace(AccessToken) && AccessTokenExpiresOn>0 && DateTime.UtcNow.Ticks<AccessTokenExpiresOn)
                {
                    if (LogFactory.LogInstance != null)
                        LogFactory.LogInstance.WriteInfo("Reusing the access token from token cache.");
                    return AccessToken;
                }
                

                //create a new access token
                AccessToken = CreateAccessToken();

                return AccessToken;
            }

        }

        //convert the encode string to base64Url
        private static string Base64UrlEncode(byte[] arg)
        {
            char Equal = '=';
            char Plus = '+';
            char Slash = '/';
            char Minus = '-';
            char UnderLine = '_';
            string s = Convert.ToBase64String(arg); // Standard base64 encoder
            // Base64url drops padding and swaps the two URL-unsafe characters. For example,
            // "ab+/cd==" becomes "ab-_cd".
            s = s.Split(Equal)[0]; // Remove any trailing '='s
            s = s.Replace(Plus, Minus); // 62nd char of encoding
            s = s.Replace(Slash, UnderLine); // 63rd char of encoding
            return s;
        }

        /// <summary>
        /// Any failure is logged and the previous AccessToken is returned, which is null if no
        /// token was ever obtained.
        /// </summary>
        public string CreateAccessToken()
        {
            try
            {
                // Load your app's certificate
                var certificate = new X509Certificate2(Convert.FromBase64String(CertificateData), CertificatePassword, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.EphemeralKeySet);
                var tenantId = TenantId;
                var aud = $"https://login.microsoftonline.com/{tenantId}/oauth2/token";

                // build JWT to authenticate using certificate
                //   jti is a unique identifier for the JWT, a new Guid is suitable for this purpose
                //   aud is the token endpoint of your tenant
                //   iss is your app's application ID
                //   sub is your app's application ID
                //   nbf is "not before" in terms of a Unix timestamp (seconds since epoch), so we are subtracting a few minutes here to allow for clock drift
                //   exp is the expiry time of the JWT
                var payload = new Dictionary<string, object>()
                    {
                        { "aud", aud },
                        { "iss", ApplicationId },
                        { "jti", Guid.NewGuid().ToString() },
                        { "sub", ApplicationId },
                        { "iat", DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds() },
                        { "nbf", DateTimeOffset.UtcNow.AddMinutes(-60).ToUnixTimeSeconds() },
                        { "exp", DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeSeconds() }
                    };

                var rsa = certificate.GetRSAPrivateKey();
                var header = new Dictionary<string, string>()
                    {
                        { "alg", "RS256" },
                        { "typ", "JWT" },
                        { "x5t", Base64UrlEncode(certificate.GetCertHash()) }
                    };

                var headerBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(header);
                var payloadBytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(payload);
                var unsignedToken = Base64UrlEncode(headerBytes) + "." + Base64UrlEncode(payloadBytes);
                var signature = Base64UrlEncode(rsa.SignData(Encoding.UTF8.GetBytes(unsignedToken), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
                var signedClientAssertion = $"{unsignedToken}.{signature}";
                // client_assertion is the JWT token we have generated in the code above

                //Gets an O365 access token from the Microsoft security token service using OAuth2 for a multi-tenant application. 
                //https://msdn.microsoft.com/en-us/office/office365/api/use-outlook-rest-api


                var postData = new Dictionary<string, string>
                {
                    { "grant_type", "client_credentials" },
                    { "client_id", ApplicationId },
                    { "client_assertion", signedClientAssertion },
                    { "client_assertion_type", "urn:ietf:params:oauth:client-assertion-type:jwt-bearer" },
                    { "resource", "https://outlook.office.com/" }
                };

                var content = new FormUrlEncodedContent(postData);
                var client = new HttpClient();



                HttpResponseMessage message = null;
                var ret = client.PostAsync(aud, content);
                // Waits at most 300,000 ms, which is 5 minutes. On timeout it throws, and the
                // catch below turns that into a log line.
                if (ret.Wait(1000 * 300))
                {
                    message = ret.Result;
                    var jres = message.Content.ReadAsStringAsync().Result;

                    var JRes = JsonConvert.DeserializeObject<Dictionary<string, string>>(jres);

                    // The token is stored before the expiry fields are parsed. If a missing or
                    // non-numeric field throws, the new token is kept with the old expiry values.
                    AccessToken = JRes["access_token"];
                    ExpireTimeForToken = Convert.ToUInt32(JRes["expires_in"]);
                    //expired_on is the epoch time when access token is expired.   epoch time is the number of seconds that have elapsed since January 1, 1970. 
                    //But we have to use access token before it's expired. So we reduces 10 minites for safty.
                    AccessTokenExpiresOn = DateTimeOffset.FromUnixTimeSeconds(Convert.ToUInt32(JRes["expires_on"])).AddMinutes(-10).Ticks;

                    if (LogFactory.LogInstance != null)
                        LogFactory.LogInstance.WriteInfo($"New access token created at {DateTime.Now}");
                }
                else
                {
                    throw new Exception("Waited for 5 minutes still not able to accquire token in GetAccessToken");
                }
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteInfo("Not able to accquire Token ", ex.StackTrace, ex.Message);
            }
            return AccessToken;
        }


    }


}
