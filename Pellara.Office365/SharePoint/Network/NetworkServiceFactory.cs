/*
 * Builds and caches SharePoint client-side object model contexts keyed by root site URL, and runs
 * queries through them with timeouts and retries. A pool is registered per root URL with either a
 * user name and password or app-only certificate details, and GetInstance later maps any site URL
 * back to the closest registered pool. For certificate authentication, GetAccessToken gets app
 * tokens through MSAL and caches them in a static dictionary shared by all pools. Request handlers
 * then put those tokens into the Authorization header. ExecuteQuery and its variants wrap a
 * context, set its RequestTimeout from CloudConfig and pass it to ExecuteQueryInternal, which runs
 * the action under RetryTimeOutHelper with cancellation checks.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;

using System.Linq;
using Pellara.Office365.SharePoint.Service;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System.Net;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.SharePoint.Util;
using System.IO;
using System.Diagnostics;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Manager;
using Microsoft.Identity.Client;
using LogLevel = Pellara.Office365.Log.LogLevel;
using System.Threading;
using Pellara.Office365.Exchange;
using Pellara.Office365.SharePoint.Network;

namespace Pellara.Office365.SharePoint.Network
{
    public partial class NetworkServiceFactory
    {
        /// <summary>
        /// Returns a new DefaultArcWebServiceForTree for rootUrl on each call; nothing is cached.
        /// </summary>
        public static IArcWebService NewWebServiceForTree(UriEx rootUrl)
        {
            return new DefaultArcWebServiceForTree(rootUrl);
        }

        internal static IDataConvertToArc NewDataConvertForArc()
        {
            return new DataConvertToArc();
        }
    }

    public class SharePointContextPool
    {
        #region binding data

        /// <summary>
        /// Guards lazy creation of the URL-to-pool dictionary and every lookup in GetInstance, and
        /// is handed to CollectionUtil for inserts by NewSharePointPool.
        /// </summary>
        private static object _instanceLock = new object();

        public readonly string UserName;

        public readonly string Password;

        public readonly string RootUrl;
        public readonly string Clientid;

        public readonly string Tenantid;

        public readonly string Certificatepath;

        public readonly string Certificatepassword;

        /// <summary>
        /// Only the exact string "ClientCertificate" switches the methods here to bearer tokens;
        /// any other value, including null from the password constructor, falls back to
        /// credentials.
        /// </summary>
        public readonly string Authtype;

        /// <summary>
        /// Static token cache shared by all pools and both token methods; each clientId and host
        /// pair uses two keys, "{clientId}_{url}_token" and "{clientId}_{url}_expiry", and the
        /// second holds ticks as a string that are compared with DateTime.UtcNow.Ticks.
        /// </summary>
        public static Dictionary<String, string> AccessTokenList;

        private static readonly object _accessTokenLock = new object();

        #endregion

        #region Protected Method
        /// <summary>
        /// Leaves the certificate fields and Authtype null, so a pool built this way always
        /// authenticates with credentials.
        /// </summary>
        protected SharePointContextPool(string rootUrl, string userName, string password)
        {
            UserName = userName;
            Password = password;
            RootUrl = rootUrl;
        }
        /// <summary>
        /// Leaves Password null; Authtype alone decides whether the certificate fields are used.
        /// </summary>
        protected SharePointContextPool(string rootUrl, string userName, string clientid, string tenantid, string certificatepath, string certificatepassword, string authtype)
        {
            UserName = userName;
            RootUrl = rootUrl;
            Clientid = clientid;
            Tenantid = tenantid;
            Certificatepath = certificatepath;
            Certificatepassword = certificatepassword;
            Authtype = authtype;
        }

        #endregion

        /// <summary>
        /// Maps each registered root URL to its pool; the dispose action registered below sets it
        /// back to null, and the next access then builds a fresh empty dictionary.
        /// </summary>
        private static Dictionary<UriEx, SharePointContextPool> _urlToPoolInstance;

        private static Dictionary<UriEx, SharePointContextPool> UrlToPool
        {
            get 
            {
                // Double-checked creation: the outer test avoids locking on every read, and the
                // inner test stops two threads that both saw null from each building a dictionary
                // and registering the reset action twice.
                if (_urlToPoolInstance == null)
                {
                    lock (_instanceLock)
                    {
                        if (_urlToPoolInstance == null)
                        {
                            InitDisposeStaticObject.RegisterDisposeObjectAction(() =>
                                {
                                    _urlToPoolInstance = null;
                                });
                            _urlToPoolInstance = new Dictionary<UriEx, SharePointContextPool>();
                        }
                    }
                }
                return _urlToPoolInstance;
            }
        }

        /// <summary>
        /// Resolves which registered pool serves url; ExecuteQueryInternal and NewWebClient depend
        /// on it to find the authentication settings for a context.
        /// </summary>
        public static SharePointContextPool GetInstance(UriEx url)
        {
            SharePointContextPool result = null;
            // With one pool, any URL related to its root returns it and an unrelated URL throws.
            // With several, unrelated roots are skipped, a root that matches except for letter
            // case wins at once, and otherwise the entry UriEx.GetClosest prefers by level is
            // kept, starting from int.MaxValue. An empty dictionary falls into the loop, finds
            // nothing and throws InvalidProgramException, so a pool must be registered before any
            // query.
            using (_instanceLock.LockWhile(() =>
                {
                    if (UrlToPool.Count == 1)
                    {
                        UriEx.UrlRelationShipDetail rs = UriEx.GetUrlRelationShipDetail(UrlToPool.Keys.ElementAt(0), url);

                        if (rs == UriEx.UrlRelationShipDetail.NoneSubSite)
                            throw new InvalidProgramException("Code error for pool with 1 cache.");
                        result = UrlToPool.Values.ElementAt(0);
                    }
                    else
                    {
                        UriEx findUrl = null;
                        SharePointContextPool pool = null;
                        int currentLevel = int.MaxValue;
                        foreach (var item in UrlToPool)
                        {
                            int calcLevel = 0;
                            UriEx.UrlRelationShipDetail rs = UriEx.GetUrlRelationShipDetail(item.Key, url, out calcLevel);
                            if (rs == UriEx.UrlRelationShipDetail.NoneSubSite)
                            {
                                continue;
                            }
                            else if (rs == UriEx.UrlRelationShipDetail.AllMatchButCaseDonotMatch)
                            {
                                findUrl = item.Key;
                                pool = item.Value;
                                break;
                            }
                            bool getClosest = UriEx.GetClosest(calcLevel, currentLevel, true);
                            if (getClosest)
                            {
                                findUrl = item.Key;
                                pool = item.Value;
                                currentLevel = calcLevel;
                            }
                        }
                        result = pool;
                        if (result == null)
                            throw new InvalidProgramException("Code Error for pool");
                    }
                }
                ))
            { }
            return result;
        }

        /// <summary>
        /// Registers a password pool under rootSiteUrl. The lambda reads the pool already stored
        /// for that URL and replaces it only when the user name or password differ, so repeating
        /// identical settings keeps the existing instance.
        /// </summary>
        public static void NewSharePointPool(UriEx rootSiteUrl, string userName, string password)
        {
            SharePointContextPool pool = new SharePointContextPool(rootSiteUrl, userName, password);
            CollectionUtil.Dic_AddToDictionary<UriEx, SharePointContextPool>(pool, UrlToPool, item => (UriEx)item.RootUrl, p =>
            {
                var f = UrlToPool[rootSiteUrl];
                if (f.UserName != userName || f.Password != password)
                {
                    UrlToPool[rootSiteUrl] = pool;
                }
            }, _instanceLock);
        }
        /// <summary>
        /// In the certificate variant, an existing entry is replaced only when the user name or
        /// client ID differ, so changing only the tenant, certificate path or certificate password
        /// leaves the old pool in place.
        /// </summary>
        public static void NewSharePointPool(UriEx rootSiteUrl, string userName, string clientId, string tenantId, string certificatePath, string certificatePassword, string authenticationMethod)
        {
            SharePointContextPool pool = new SharePointContextPool(rootSiteUrl, userName, clientId, tenantId, certificatePath, certificatePassword, authenticationMethod);
            CollectionUtil.Dic_AddToDictionary<UriEx, SharePointContextPool>(pool, UrlToPool, item => (UriEx)item.RootUrl, p =>
            {
                var f = UrlToPool[rootSiteUrl];
                if (f.UserName != userName || f.Clientid != clientId)
                {
                    UrlToPool[rootSiteUrl] = pool;
                }
            }, _instanceLock);
        }

        /// <summary>
        /// Authenticates the client the same way as the pool GetInstance resolves for the context's
        /// URL: a bearer header for certificate pools, the context's credentials otherwise. The
        /// requests also use the file transfer timeout.
        /// </summary>
        public static WebClient NewWebClient(ClientContext context)
        {
            WebClientForDownload webClient = new WebClientForDownload();

            var spContext = GetInstance(new UriEx(context.Url));
            if (spContext.Authtype == "ClientCertificate")
            {
                string token = GetAccessToken(spContext);
                webClient.Headers.Add(System.Net.HttpRequestHeader.Authorization, "Bearer " + token);
            }
            else
            {
                webClient.Credentials = context.Credentials;
            }
           
            webClient.Headers.Add("X-FORMS_BASED_AUTH_ACCEPTED", "f");

            return webClient;
        }

        public static string GetAccessToken(SharePointContextPool spContext)
        {
            string scopeUrl = spContext.RootUrl.Substring(0, spContext.RootUrl.IndexOf("sharepoint.com") - 1) + ".sharepoint.com";

            // For personal sites an ".onmicrosoft" host is rewritten to the "-my.sharepoint" form,
            // and to ".sharepoint" for other sites; a URL without ".onmicrosoft" passes through
            // unchanged.
            string Url = spContext.RootUrl.Contains("/personal/") ? scopeUrl.Replace(".onmicrosoft", "-my.sharepoint") : scopeUrl.Replace(".onmicrosoft", ".sharepoint");

            return GetAccessToken(spContext.Certificatepath, spContext.Certificatepassword, spContext.Clientid, spContext.Tenantid, Url);
        }
        /// <summary>
        /// Instance variant that derives the host itself and writes to the same static cache with
        /// the same key format, so it shares entries with GetAccessToken; it stores the expiry five
        /// minutes early instead of ten.
        /// </summary>
        public string GetAccessTokenEx(string certificatePath, string certificatePassword, string clientId, string tenantId, string rootUrl)
        {
            string scopeUrl = rootUrl.Substring(0, rootUrl.IndexOf("sharepoint.com") - 1) + ".sharepoint.com";

            string Url = rootUrl.Contains("/personal/") ? scopeUrl.Replace(".onmicrosoft", "-my.sharepoint") : scopeUrl.Replace(".onmicrosoft", ".sharepoint");
            int firstIndex = Url.IndexOf(".");
            if (firstIndex != -1)
            {
                Url = Url.Substring(0, firstIndex);
                Url += ".sharepoint.com";
            }
            // Lookup and acquisition both run under _accessTokenLock, and ExecuteAsync().Result
            // blocks inside it, so threads asking for any token wait while one is fetched.
            lock (_accessTokenLock)
            {
            #region use cache access tokenList
            if (AccessTokenList == null)
            {
                AccessTokenList = new Dictionary<string, string>();
            }

            string accessToken = AccessTokenList.ContainsKey(clientId + "_" + Url + "_token") ? AccessTokenList[clientId + "_" + Url + "_token"] : "";

            long expireTime = AccessTokenList.ContainsKey(clientId + "_" + Url + "_expiry") ? Convert.ToInt64(AccessTokenList[clientId + "_" + Url + "_expiry"]) : 0;

            // A cached token is reused only when it is not blank, its stored expiry is positive
            // and the current UTC ticks are still below that expiry.
            if (!string.IsNullOrWhiteSpace(accessToken) && expireTime > 0 && DateTime.UtcNow.Ticks < expireTime)
            {
                return accessToken;
            }
            #endregion
            // EphemeralKeySet keeps the private key in memory instead of writing it to a key file.
            var cert = new X509Certificate2(certificatePath, certificatePassword, X509KeyStorageFlags.EphemeralKeySet | X509KeyStorageFlags.UserKeySet);

            var app = ConfidentialClientApplicationBuilder.Create(clientId).WithCertificate(cert).WithTenantId(tenantId).Build();

            // The "/.default" scope asks for the application permissions already granted to
            // clientId for that host, as the client-credentials flow requires.
            var scopes = new List<string> { $"{Url}/.default" };

            var result = app.AcquireTokenForClient(scopes).ExecuteAsync().Result;

            accessToken = result.AccessToken;
            // The expiry is moved five minutes earlier so a token is renewed before SharePoint
            // rejects it; for example, an ExpiresOn of 12:00 is stored as the ticks of 11:55.
            expireTime = result.ExpiresOn.AddMinutes(-5).Ticks;


            AccessTokenList[clientId + "_" + Url + "_token"] = accessToken;
            AccessTokenList[clientId + "_" + Url + "_expiry"] = expireTime.ToString();

            LogFactory.LogInstance?.WriteInfo($"New access token created at {DateTime.Now}");

            return accessToken;
            }
        }
        public static string GetAccessToken(string certificatePath, string certificatePassword, string clientId, string tenantId, string scopeUrl)
        {
            int firstIndex = scopeUrl.IndexOf(".");
            if (firstIndex != -1)
            {
                scopeUrl = scopeUrl.Substring(0, firstIndex);
                scopeUrl += ".sharepoint.com";
            }

            lock (_accessTokenLock)
            {
            #region use cache access tokenList
            if (AccessTokenList == null)
            {
                AccessTokenList = new Dictionary<string, string>();
            }

            string accessToken = AccessTokenList.ContainsKey(clientId + "_" + scopeUrl + "_token") ? AccessTokenList[clientId + "_" + scopeUrl + "_token"] : "";

            long expireTime = AccessTokenList.ContainsKey(clientId + "_" + scopeUrl + "_expiry") ? Convert.ToInt64(AccessTokenList[clientId + "_" + scopeUrl + "_expiry"]) : 0;

            if (!string.IsNullOrWhiteSpace(accessToken) && expireTime > 0 && DateTime.UtcNow.Ticks < expireTime)
            {
                return accessToken;
            }
            #endregion
            var cert = new X509Certificate2(certificatePath, certificatePassword, X509KeyStorageFlags.EphemeralKeySet | X509KeyStorageFlags.UserKeySet);

            var app = ConfidentialClientApplicationBuilder.Create(clientId).WithCertificate(cert).WithTenantId(tenantId).Build();

            var scopes = new List<string> { $"{scopeUrl}/.default" };

            var result = app.AcquireTokenForClient(scopes).ExecuteAsync().Result;

            accessToken = result.AccessToken;
            // The margin here is ten minutes, against five in GetAccessTokenEx; whichever method
            // refreshed the entry last decides when both treat it as expired.
            expireTime = result.ExpiresOn.AddMinutes(-10).Ticks;


            AccessTokenList[clientId + "_" + scopeUrl + "_token"] = accessToken;
            AccessTokenList[clientId + "_" + scopeUrl + "_expiry"] = expireTime.ToString();

            LogFactory.LogInstance?.WriteInfo($"New access token created at {DateTime.Now}");

            return accessToken;
            }
        }

        /// <summary>
        /// For restore with no retry and not default action retry
        /// </summary>
        /// <param name="siteUrl"></param>
        /// <param name="action"></param>
        public virtual void ExecuteQueryRestore(UriEx siteUrl, Action<ClientContext> action)
        {
            // Runs the action once on a context from GetSharePointContext, with no timeout change,
            // no retry and no extra token handler; the wrapper's Dispose runs when the block ends.
            using (var wrapper = GetSharePointContext(siteUrl))
            {
                action(wrapper.Context);
            }
        }


        /// <summary>
        /// call this method to do execute query for the spcontext.
        /// </summary>
        /// <param name="siteUrl"></param>
        /// <param name="action"></param>
        public virtual void ExecuteQuery(UriEx siteUrl, Action<ClientContext> action, String descriptionFormat, params object[] args)
        {
            // Only the token-expired error is retried, up to three attempts in all. Other
            // exceptions are rethrown at once, and a successful pass leaves through break.
            using (var wrapper = GetSharePointContext(siteUrl))
            {
                // Handlers run in the order they were added, so this one runs after the context's
                // constructor handler. On each request it overwrites the Authorization header with
                // a token from the cache, replacing the token fixed at construction.
                if (Authtype == "ClientCertificate")
                    wrapper.Context.ExecutingWebRequest +=
                        (sender, ex) =>
                        {
                            ex.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + GetAccessToken(this.Certificatepath, this.Certificatepassword, this.Clientid, this.Tenantid, siteUrl);
                        };
                // The setting is in seconds and RequestTimeout takes milliseconds, so 120 becomes
                // 120000.
                wrapper.Context.RequestTimeout = CloudConfig.Instance.SharePointNormalRequestTimeOutInSecond * 1000;
                int retryTimes = 0;
                do
                {
                    try
                    {
                        ExecuteQueryInternal(wrapper.Context, action, descriptionFormat, args);
                        break;
                    }
                    catch (Exception e)
                    {
                        // Matched by message text; retryTimes counts failures, and the third
                        // expired-token failure rethrows.
                        if (e.Message.Contains("The access token has expired"))
                        {
                            if (Authtype == "ClientCertificate")
                                wrapper.Context.ExecutingWebRequest +=
                                    (sender, ex) =>
                                    {
                                        ex.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + GetAccessToken(this.Certificatepath, this.Certificatepassword, this.Clientid, this.Tenantid, siteUrl);
                                    };
                            retryTimes++;
                            if (retryTimes >= 3)
                                throw;
                        }
                        else
                        {
                            throw e;
                        }
                    }
                } while (retryTimes > 0 && retryTimes < 3);
            }
        }

        /// <summary>
        /// call this method to do execute query for the spcontext.
        /// </summary>
        /// <param name="siteUrl"></param>
        /// <param name="action"></param>
        public virtual void ExcuteQueryForFileDownloadAndUpload(UriEx siteUrl, Action<ClientContext> action, string descriptionFormat, params object[] args)
        {
            // Same as ExecuteQuery but with the longer file transfer timeout and no expired-token
            // retry; retries still come from ExecuteQueryInternal.
            using (var wrapper = GetSharePointContext(siteUrl))
            {
                wrapper.Context.RequestTimeout = CloudConfig.Instance.SharePointDownloadAndUploadFileTimeOut * 1000;
                ExecuteQueryInternal(wrapper.Context, action, descriptionFormat, args);
            }
        }

        /// <summary>
        /// Static form for a context the caller owns; it only sets the timeout and does not dispose
        /// the context.
        /// </summary>
        public static void ExecuteQueryForFileDownloadAndUpload(ClientContext context, Action<ClientContext> action, string descriptionFormat, params object[] args)
        {
            context.RequestTimeout = CloudConfig.Instance.SharePointDownloadAndUploadFileTimeOut * 1000;
            ExecuteQueryInternal(context, action, descriptionFormat, args);
        }
        
        /// <summary>
        /// Shared core of every ExecuteQuery variant. It resolves the pool for context.Url through
        /// GetInstance, so a pool covering that URL must be registered or InvalidProgramException
        /// is thrown. For certificate pools it adds another handler that sets the bearer token on
        /// each request. The action then runs inside RetryTimeOutHelper.DoAction, which tells the
        /// callback whether this attempt is a retry and what failure caused it.
        /// </summary>
        protected static void ExecuteQueryInternal(ClientContext context, Action<ClientContext> action, string descriptionFormat, params object[] args)
        {
            var spContext = GetInstance(new UriEx(context.Url));
            if (spContext.Authtype == "ClientCertificate")
                context.ExecutingWebRequest +=
                    (sender, ex) =>
                    {
                        ex.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + GetAccessToken(spContext);
                    };
            #region do action
            using (RetryTimeOutHelper.DoAction((retry, RetryEx) =>
            {
                // Every attempt, first or retried, calls the job cancellation and task termination
                // checks before touching SharePoint.
                ProgressManager.Instance.IsJobCanceled();
                ExceptionHandlerFactory.Instance.IsCanceled();
                ExceptionHandlerFactory.Instance.IsTerminateTask();

                if (retry)
                {
                    #region try to retry with clientrequest
                    // On a 429 or 503 that carries a saved request, that request is replayed
                    // through context.RetryQuery and the action is not run again. Without a saved
                    // request, or for other failures, the attempt is logged and the action runs
                    // again from the start.
                    if (RetryEx != null && (RetryEx.StatusCode == (HttpStatusCode)429 || RetryEx.StatusCode == HttpStatusCode.ServiceUnavailable))
                    {
                        if (RetryEx.Wrapper != null && RetryEx.Wrapper.Value != null)
                        {
                            LogFactory.LogInstance.WriteLog(LogLevel.Debug,
                                string.Format("ExecuteQueryInternal: retry with clientrequest when error 429 or 503 occur :{0}.", RetryEx.Wrapper.Value.ToString()));
                            context.RetryQuery(RetryEx.Wrapper.Value);
                            return;
                        }
                        LogFactory.LogInstance.WriteLog(LogLevel.Debug,
                            "Retry with default action, RetryEx:{0}, StatuCode:{1}, wrapper value: {2}",
                            RetryEx == null ? "NULL" : "NoNull", RetryEx == null ? "No StatuCode" : RetryEx.StatusCode.ToString(),
                            RetryEx != null && RetryEx.Wrapper != null && RetryEx.Wrapper.Value != null ? RetryEx.Wrapper.Value.ToString() : "NULL");
                    }
                    #endregion
                    else
                    {
                        LogFactory.LogInstance.WriteLog(LogLevel.Debug,
                            "Retry with default action, RetryEx:{0}, StatuCode:{1}",
                            RetryEx == null ? "NULL" : "NoNull", RetryEx == null ? "No StatuCode" : RetryEx.StatusCode.ToString());
                    }
                }
                #region  do real action

                action(context);

                #endregion
            }, string.Format(descriptionFormat, args)))
            {

            }
            #endregion
        }

        public static void ExecuteQuery(ClientContext context, Action<ClientContext> action, String descriptionFormat, params object[] args)
        {
            context.RequestTimeout = CloudConfig.Instance.SharePointNormalRequestTimeOutInSecond * 1000;
            ExecuteQueryInternal(context, action, descriptionFormat, args);
        }

        /// <summary>
        /// Applies the file transfer timeout, converted from seconds to milliseconds, to every
        /// request this WebClient creates.
        /// </summary>
        class WebClientForDownload : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest w = base.GetWebRequest(uri);
                w.Timeout = CloudConfig.Instance.SharePointDownloadAndUploadFileTimeOut * 1000; // milliseconds
                return w;
            }
        }

        /// <summary>
        /// Builds a new context on each call; SharePointContextPoolForThread overrides this to
        /// reuse cached contexts. Certificate contexts fetch a token while they are being built.
        /// </summary>
        protected virtual ISharePointContext GetSharePointContext(UriEx siteUrl)
        {
            if (this.Authtype == "ClientCertificate")
                return new SharePointContext(this.UserName,siteUrl,this.Clientid,this.Tenantid,this.Certificatepath,this.Certificatepassword);
            else
                return new SharePointContext(UserName, Password, siteUrl);
        }

        protected class SharePointContext : ISharePointContext
        {
            /// <summary>
            /// A URL containing "sharepoint.com" in any letter case is treated as SharePoint
            /// Online, and anything else as on-premises. The result is written to the shared
            /// CloudConfig.SharePointLocalServer flag, so every later reader of that setting sees
            /// it. The password is copied into a SecureString one character at a time, and a null
            /// password throws in the loop.
            /// </summary>
            public static ICredentials GetCredential(string userName, string password, UriEx webFullUrl)
            {
                if(webFullUrl.ToString().ToLower().IndexOf("sharepoint.com") >= 0)
                    CloudConfig.Instance.SharePointLocalServer = false;
                else
                    CloudConfig.Instance.SharePointLocalServer = true;
                var credent = new SecureString();
                foreach (var c in password)
                {
                    credent.AppendChar(c);
                }
                if (CloudConfig.Instance.SharePointLocalServer)
                    return new NetworkCredential(userName, credent);
                else
                    return new SharePointOnlineCredentials(userName, credent);

            }


            protected readonly ClientContext _context;

            internal SharePointContext(string userName, string password, UriEx webFullUrl)
            {
                var context = new ClientContext(webFullUrl);
                context.Tag = new Object();
                context.Credentials = GetCredential(userName, password, webFullUrl);
                _context = context;
            }

            /// <summary>
            /// Fetches one token during construction and captures it in the handler, which also
            /// sets the configured user agent on every request. Handlers added later by
            /// ExecuteQuery and ExecuteQueryInternal overwrite that header with the current cached
            /// token.
            /// </summary>
            internal SharePointContext(string userName, UriEx webFullUrl, string clientId, string tenantId, string certificatePath, string certificatePassword)
            {
                var context = new ClientContext(webFullUrl.Url);
                context.Tag = new Object();

                // Same host derivation as GetAccessToken(spContext) but without the ".onmicrosoft"
                // rewrite; webFullUrl must contain "sharepoint.com".
                string scopeUrl = webFullUrl.Url.Substring(0, webFullUrl.Url.IndexOf("sharepoint.com") - 1) + ".sharepoint.com";

                string accessToken = SharePointContextPool.GetAccessToken(certificatePath, certificatePassword, clientId, tenantId, scopeUrl);

                context.ExecutingWebRequest += (sender, e) =>
                {
                    e.WebRequestExecutor.WebRequest.UserAgent = CloudConfig.Instance.Office365Config.EwsSetting.UserAgent;
                    e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accessToken;
                };

                _context = context;
            }

            public ClientContext Context
            {
                get { return _context; }
            }

            #region IDisposable Members

            /// <summary>
            /// Disposes the wrapped ClientContext; the per-thread subclass overrides this to do
            /// nothing.
            /// </summary>
            public virtual void Dispose()
            {
                _context.Dispose();
            }

            #endregion
        }

    }
}
