/*
 * Wraps a SharePoint CSOM ClientContext, authenticated either with a user name and password or
 * with an app-only bearer token from MSAL, and runs its queries with waits and retries. A pool
 * singleton hands each managed thread one wrapper per site URL through
 * SharePointClientThreadManager, which reuses contexts in three steps: the calling thread's own
 * map, then a per-URL stack of parked contexts, then the factory. Threads call
 * ReleaseSharePointClientContextWhenThreadFinished to park their contexts for other threads.
 * ReleaseAllClientContext disposes whatever is not referenced and empties both maps. Tokens are
 * cached in a static dictionary that all wrappers share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Security;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.Context
{
    using Exchange;

    /// <summary>
    /// Each wrapper owns one ClientContext plus a reference count. Dispose only lowers that count,
    /// and the ClientContext itself is released only by CheckAndDisposeObj.
    /// </summary>
    public class SharePointClientContext : IDisposable
    {
        /// <summary>
        /// Becomes null after CheckAndDisposeObj disposes it, so any later Load or ExecuteQuery on
        /// this wrapper throws NullReferenceException.
        /// </summary>
        public ClientContext ClientContext;

        /// <summary>
        /// Holds two entries per client id and URL pair: the token, and its expiry in ticks stored
        /// as a string. The dictionary is created lazily inside GetAccessToken under
        /// _accessTokenLock.
        /// </summary>
        public static Dictionary<string, string> AccessTokenList = null;

        private static readonly object _accessTokenLock = new object();

        public static bool IsEqual(SharePointClientContext scontext, ClientRuntimeContext ccontext)
        {
            return false;
        }

        /// <summary>
        /// Lock object for every read and write of _refCount.
        /// </summary>
        private object _obj = new object();

        private int _refCount = 0;

        /// <summary>
        /// Password-based constructor. A null password throws in the foreach loop before any
        /// credentials are set.
        /// </summary>
        public SharePointClientContext(UriEx webFullUrl, string userName, string password)
        {
            this.ClientContext = new ClientContext(webFullUrl);
            this.ClientContext.Tag = new object();
            var securePassword = new SecureString();
            foreach (char c in password)
            {
                securePassword.AppendChar(c);
            }
            
            // The CloudConfig flag decides between Windows credentials for a local server and
            // SharePoint Online credentials. Both receive the same SecureString.
            if (CloudConfig.Instance.SharePointLocalServer)
                this.ClientContext.Credentials = new NetworkCredential(userName, securePassword);
            else
                this.ClientContext.Credentials = new SharePointOnlineCredentials(userName, securePassword);

            // The handler runs for every request, so the user agent is read from configuration at
            // send time rather than at construction.
            ClientContext.ExecutingWebRequest += (sender, e) =>
            {
                e.WebRequestExecutor.WebRequest.UserAgent = CloudConfig.Instance.Office365Config.EwsSetting.UserAgent;
            };
        }

        public SharePointClientContext(UriEx webFullUrl, string userName, string clientId , string tenantId, string certificatePath , string certificatePassword)
        {
            // The result is discarded. The call fills the cache and makes certificate or tenant
            // errors throw here, in the constructor, instead of on the first query.
            GetAccessToken(certificatePath, certificatePassword, clientId, tenantId, webFullUrl.Url);
            this.ClientContext = new ClientContext(webFullUrl.Url);
            this.ClientContext.Tag = new object();
            ClientContext.ExecutingWebRequest += (sender, e) =>
            {
                e.WebRequestExecutor.WebRequest.UserAgent = CloudConfig.Instance.Office365Config.EwsSetting.UserAgent;
                // Asking for a token on every request gives long-lived contexts a fresh token once
                // the cached one reaches its early expiry. Between refreshes the call is only a
                // dictionary lookup under the lock.
                e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + GetAccessToken(certificatePath, certificatePassword, clientId, tenantId, webFullUrl.Url);
            };
        }

        /// <summary>
        /// The whole method runs under one static lock, and it blocks on the async MSAL call with
        /// .Result. Concurrent callers therefore wait while any token is being acquired, even for a
        /// different client or URL.
        /// </summary>
        public static string GetAccessToken(string certificatePath, string certificatePassword, string clientId, string tenantId, string scopeUrl)
        {
            lock (_accessTokenLock)
            {
            if (AccessTokenList == null)
            {
                AccessTokenList = new Dictionary<string, string>();
            }
            // The original URL is kept for the cache key because scopeUrl is rewritten below.
            // Lookups and stores must use the same key.
            var tokenKeyUrl = scopeUrl;
            var accessToken = AccessTokenList.ContainsKey(clientId + "_" + scopeUrl + "_token") ? AccessTokenList[clientId + "_" + scopeUrl + "_token"] : "";
            var accessExpiry = AccessTokenList.ContainsKey(clientId + "_" + scopeUrl + "_expiry") ? Convert.ToInt64(AccessTokenList[clientId + "_" + scopeUrl + "_expiry"]) : 0;

            // A cached token is reused only if it is non-blank, its expiry is positive and the
            // current UTC ticks are still below that expiry.
            if (!string.IsNullOrWhiteSpace(accessToken) && accessExpiry > 0 && DateTime.UtcNow.Ticks < accessExpiry)
            {
                return accessToken;
            }

            //File path to a .pfx file
            var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificatePath,
            certificatePassword, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);

            //Configure the MSAL client to get tokens
            var confidentialClientApplication = Microsoft.Identity.Client.ConfidentialClientApplicationBuilder
            .Create(clientId)
            .WithCertificate(certificate)
            .WithTenantId(tenantId)            
            .Build();

            var indexOfFirstDot = scopeUrl.IndexOf(".");
            if (indexOfFirstDot != -1)
            {
                scopeUrl = scopeUrl.Substring(0, indexOfFirstDot);
                scopeUrl += ".sharepoint.com";
            }

            // "/.default" asks for the permissions already granted to the app registration, as
            // app-only client-credential flows require.
            var scopes = new string[] { $"{scopeUrl}/.default" };            

            // Make the token request
            var token = confidentialClientApplication.AcquireTokenForClient(scopes).ExecuteAsync().Result;
            accessToken = token.AccessToken;
            // The stored expiry is five minutes earlier than the real one, so a token is replaced
            // before it can lapse during a request.
            accessExpiry = token.ExpiresOn.AddMinutes(-5).Ticks;
            AccessTokenList[clientId + "_" + tokenKeyUrl + "_token"] = accessToken;
            AccessTokenList[clientId + "_" + tokenKeyUrl + "_expiry"] = accessExpiry.ToString();
            // This is the only log call in the file that checks for a null logger first.
            if (LogFactory.LogInstance != null) LogFactory.LogInstance.WriteInfo($"New access token created at {DateTime.Now}");
            return accessToken;
            }
        }

        /// <summary>
        /// Reflects only the most recent ExecuteQuery call on this wrapper.
        /// </summary>
        public bool IsSuccess { get; private set; }

        /// <summary>
        /// Set by the thread manager to the owning thread's id, and reset to NoThreadId (0) when
        /// the context is parked.
        /// </summary>
        public int CurrentThreadId { get; set; }

        /// <summary>
        /// The work runs inside the delegate passed to LockWhile, so the using block has an empty
        /// body. The same pattern is used in the methods below.
        /// </summary>
        internal void AddRef()
        {
            using (_obj.LockWhile(() =>
            {
                this._refCount++;
            }))
            {
            }
        }

        /// <summary>
        /// The delegate writes the answer into a captured local, which is returned after the lock
        /// is released.
        /// </summary>
        internal bool IsInUse()
        {
            bool result = false;
            using (_obj.LockWhile(() =>
            {
                result = this._refCount > 0;
            }))
            {
            }
            return result;
        }

        internal void RemoveRef()
        {
            using (_obj.LockWhile(() =>
            {
                this._refCount--;
            }))
            {
            }
        }

        /// <summary>
        /// Only decrements the reference count. The ClientContext stays alive for reuse by the
        /// pool.
        /// </summary>
        public void Dispose()
        {
            this.RemoveRef();
        }

        /// <summary>
        /// Disposes the ClientContext only when the reference count is not positive, otherwise it
        /// logs the count. Setting the field to null makes a second call do nothing.
        /// </summary>
        internal void CheckAndDisposeObj()
        {
            using (_obj.LockWhile(() =>
                {
                    if (this.IsInUse())
                    {
                        // log this
                        LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("The context is being used. {0}.", _refCount));
                    }
                    else
                    {
                        if (this.ClientContext != null)
                        {
                            this.ClientContext.Dispose();
                            this.ClientContext = null;
                        }
                    }
                }))
            {
            }
        }

        /// <summary>
        /// Three outcomes are possible. A normal success returns, a throttled request (429 or 503)
        /// waits and is re-sent with RetryQuery, and any other failure either returns or, if
        /// needRetry is set, waits two seconds and tries again. Both retry paths share one
        /// retryCount.
        /// </summary>
        public virtual void ExecuteQuery(bool needRetry = false)
        {
            int retryCount = 0;
            int retryAfterInterval = 2;
            int waitTimeForRetry = 0;
            bool isThrottled = false;

            int maxRetries = 5;

            // Holds the request captured from the throttling exception, so the same request can be
            // re-sent instead of rebuilding the query.
            ClientRequestWrapper retryQueryWrapper = null;

            // Keep trying this query until it succeeds or times out
            while (true)
            {
                try
                {
                    // Not yet in the error state.
                    if (!isThrottled)
                    {
                        ClientContext.ExecuteQuery();
                        this.IsSuccess = true;
                        if (retryCount != 0) LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format("Query successfull after retry {0}.", retryCount));
                        return;
                    }

                    // previous query encountered an error
                    if (retryQueryWrapper != null && retryQueryWrapper.Value != null)
                    {
                        LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format("RetryQuery, retryCount:{0}.", retryCount));
                        ClientContext.RetryQuery(retryQueryWrapper.Value);
                        this.IsSuccess = true;
                        if (retryCount != 0) LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format("Query successfull after retry {0}.", retryCount));
                        return;
                    }

                    // Throttled, but no request was captured. After this warning control leaves
                    // the try block and returns at the bottom of the loop, with no further
                    // attempt.
                    LogFactory.LogInstance.WriteWarning(
                        string.Format("Can't retry [{0}]th, because retry execute query wrapper is null.", retryCount));
                    IsSuccess = false;
                }
                catch (System.Net.WebException wex)
                {
                    // Failures without an HTTP response, such as timeouts, give null here and take
                    // the non-throttled path.
                    var response = wex.Response as HttpWebResponse;

                    // The request to the server is being throttled.
                    if (response != null && (response.StatusCode == (HttpStatusCode)429 || response.StatusCode == HttpStatusCode.ServiceUnavailable))
                    {
                        // Keep a reference to the client request object so that we can retry it.
                        retryQueryWrapper = (ClientRequestWrapper)wex.Data["ClientRequest"];
                        // From now on, every loop pass uses the RetryQuery branch, including
                        // passes after later non-throttling errors.
                        isThrottled = true;

                        // Read the retry-after header to see how long to wait before the next retry
                        var retryAfter = response.GetResponseHeader(@"Retry-After");
                        // Only an integer number of seconds is accepted. A date-form Retry-After
                        // value fails TryParse and falls back to the current backoff interval.
                        if (!string.IsNullOrEmpty(retryAfter))
                        {
                            // If we get a value from the server, use it
                            if (!Int32.TryParse(retryAfter, out waitTimeForRetry))
                            {
                                waitTimeForRetry = retryAfterInterval;
                            }
                        }
                        else
                        {
                            // Other wise, we'll use an exponential backoff algorithm
                            waitTimeForRetry = retryAfterInterval;
                        }

                        LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format("RetryAfterInterval:{0}.", waitTimeForRetry));

                        // Wait for a while before retrying
                        var start = System.Environment.TickCount;
                        // Tick counts are in milliseconds. For a 2-second wait, expectedEnd is
                        // start plus 2000.
                        var expectedEnd = start + waitTimeForRetry * 1000;
                        // Tracing a 2-second wait: the loop sleeps 2 s, reads a time about 2 s
                        // later that is still at or below expectedEnd, then sleeps again. The
                        // total pause is therefore about twice the wait.
                        while (start <= expectedEnd)
                        {
                            start = System.Environment.TickCount;
                            System.Threading.Thread.Sleep(waitTimeForRetry * 1000);
                        }

                        // Doubles on every throttled pass (2, 4, 8 seconds), but it is used only
                        // when the server gives no usable Retry-After value.
                        retryAfterInterval = retryAfterInterval * 2;
                        // The comparison uses the value before the increment. Passes with
                        // retryCount 0 through 5 retry, and the seventh throttled response, at
                        // retryCount 6, gives up.
                        if (retryCount++ > maxRetries)
                        {
                            // Records throttling once in the shared configuration list. The check
                            // prevents duplicate entries.
                            if (!CloudConfig.Instance.ExceptionsList.Contains("429")) CloudConfig.Instance.ExceptionsList.Add("429");
                            this.IsSuccess = false;
                            return;
                        }
                        continue;
                    }

                    // Non-throttling HTTP error. Without needRetry the method returns here and
                    // leaves IsSuccess false.
                    this.IsSuccess = false;
                    if (!needRetry)
                    {
                        return;
                    }

                    LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format("Query failed, retryCount:{0}.", retryCount));
                    LogFactory.LogInstance.WriteLog(LogLevel.Error, wex.Message + wex.StackTrace);

                    // Same limit as for throttling, and the counter carries over from earlier
                    // throttled passes.
                    if (retryCount++ > maxRetries)
                    {
                        return;
                    }
                    System.Threading.Thread.Sleep(2000);
                    continue;
                }
                catch (Exception e)
                {
                    // Any other exception follows the same rules as a non-throttling WebException:
                    // it is logged, then the method either returns or waits two seconds and
                    // retries.
                    LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format("Query failed, retryCount:{0}.", retryCount));
                    LogFactory.LogInstance.WriteLog(LogLevel.Error, e.Message + e.StackTrace);

                    this.IsSuccess = false;
                    if (!needRetry) return; 

                    if (retryCount++ > maxRetries)
                    {
                        return;
                    }
                    System.Threading.Thread.Sleep(2000);
                    continue;
                }
                // Reached only from the throttled branch that had no captured request.
                return;
            }
        }       

        /// <summary>
        /// Only queues the load. The data arrives when ExecuteQuery runs.
        /// </summary>
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            ClientContext.Load(clientObject, retrievals);
        }

        /// <summary>
        /// The returned sequence is filled only after ExecuteQuery runs.
        /// </summary>
        public IEnumerable<T> LoadQuery<T>(IQueryable<T> clientObjects) where T : ClientObject
        {
            return ClientContext.LoadQuery(clientObjects);
        }

        public IEnumerable<T> LoadQuery<T>(ClientObjectCollection<T> clientObjects) where T : ClientObject
        {
            return ClientContext.LoadQuery(clientObjects);
        }
    }

    /// <summary>
    /// Process-wide pool, reached through Instance once one of the NewSharePointClientContextPool
    /// overloads has run.
    /// </summary>
    public class SharePointClientContextPool
    {
        protected SharePointClientContextPool(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        protected SharePointClientContextPool(string userName, string password, string clientid , string tenantid, string certificatepath , string certificatepassword, string authtype)
        {
            UserName = userName;
            Password = password;
            Clientid = clientid;
            Tenantid = tenantid;
            Certificatepath = certificatepath;
            Certificatepassword = certificatepassword;
            Authtype = authtype;

        }

        /// <summary>
        /// Does nothing if a pool already exists. Creating a pool also registers a dispose action
        /// that sets Instance back to null.
        /// </summary>
        public static void NewSharePointClientContextPool(string userName, string password)
        {
            if (Instance == null)
            {
                using (_lockObj.LockWhile(() =>
                    {
                        Instance = new SharePointClientContextPool(userName, password);
                        InitDisposeStaticObject.RegisterDisposeObjectAction(() =>
                        {
                            Instance = null;
                        });
                    }))
                {
                }
            }
        }

        public static void NewSharePointClientContextPool(string userName, string password, string clientid , string tenantid, string certificatepath , string certificatepassword, string authtype)
        {
            if (Instance == null)
            {
                using (_lockObj.LockWhile(() =>
                {
                    Instance = new SharePointClientContextPool(userName, password, clientid , tenantid , certificatepath , certificatepassword, authtype);
                    InitDisposeStaticObject.RegisterDisposeObjectAction(() =>
                    {
                        Instance = null;
                    });
                }))
                {
                }
            }
        }

        public static SharePointClientContextPool Instance { get; private set; }


        /// <summary>
        /// Static lock guarding creation of the singleton.
        /// </summary>
        private static object _lockObj = new object();

        /// <summary>
        /// Serialises calls into manager, whose dictionaries have no locking of their own.
        /// </summary>
        private object _ContextLock = new object();

        private string UserName;

        private string Password;

        private string Clientid;

        private string Tenantid;

        private string Certificatepath;

        private string Certificatepassword;

        /// <summary>
        /// Only the exact value "ClientCertificate" selects the certificate constructor. Any other
        /// value, including null, uses the password.
        /// </summary>
        private string Authtype;

        private SharePointClientThreadManager manager = new SharePointClientThreadManager();

        /// <summary>
        /// The context is fetched once, before the helper runs, so every invocation of the delegate
        /// receives the same wrapper. The action is expected to call that wrapper's ExecuteQuery
        /// itself.
        /// </summary>
        public void ExecuteQuery(UriEx siteUrl, Action<SharePointClientContext> action)
        {
            var context = this.GetSharePointClientContext(siteUrl);

            using (Pellara.Office365.SharePoint.Util.RetryTimeOutHelper.DoAction((isRetry, lastRetryEx) =>
            {
                action.Invoke(context);
            }, "", null))
            {
            }
        }

        private SharePointClientContext GetSharePointClientContext(UriEx siteUrl)
        {
            SharePointClientContext context = null;
            using (_ContextLock.LockWhile(() =>
            {
                // The key is the calling thread's managed id. The factory runs only when neither
                // that thread's map nor the parked stack for the URL has a context.
                context = manager.GetSharePointClientContext(System.Threading.Thread.CurrentThread.ManagedThreadId, siteUrl, () => {
                    if (Authtype == "ClientCertificate")
                        return new SharePointClientContext(siteUrl, this.UserName, Clientid, Tenantid, Certificatepath, Certificatepassword);
                    else
                        return new SharePointClientContext(siteUrl, this.UserName, this.Password);
                });
            }))
            {
            }
            return context;
        }

        /// <summary>
        /// Must be called on the worker thread itself, because the release uses the current
        /// thread's id.
        /// </summary>
        public void ReleaseSharePointClientContextWhenThreadFinished()
        {
            using (_ContextLock.LockWhile(() =>
            {
                manager.ReleaseSharePointClientContext(System.Threading.Thread.CurrentThread.ManagedThreadId);
            }))
            {
            }
        }

        public void ReleaseAllClientContext()
        {
            this.manager.ReleaseAllClientContext();
        }
    }

    /// <summary>
    /// Tracks which thread owns which context for each site URL. It keeps no locks of its own, so
    /// callers such as the pool must serialise access.
    /// </summary>
    public class SharePointClientThreadManager
    {
        /// <summary>
        /// Marks a context as parked and not owned by any thread.
        /// </summary>
        private const int NoThreadId = 0;

        // a dictionary, used to record the sharepoint context which not in using(threadId is 0)

        // list may require dispose
        private Dictionary<string, Stack<SharePointClientContext>> noThreadIdSiteUrl2Context = new Dictionary<string, Stack<SharePointClientContext>>();

        #region Private methods
        /// <summary>
        /// Maps thread id to site URL to context, so each thread holds at most one context per URL.
        /// </summary>
        private Dictionary<int, Dictionary<string, SharePointClientContext>> _threadId2SiteContext = new Dictionary<int, Dictionary<string, SharePointClientContext>>();

        #endregion

        #region Thread Context Operations
        private SharePointClientContext GetSharePointClientContext(int threadId, string siteUrl)
        {
            Dictionary<string, SharePointClientContext> siteInfo;
            if (!this._threadId2SiteContext.TryGetValue(threadId, out siteInfo))
            {
                return null;
            }
            SharePointClientContext result = null;
            if (siteInfo.TryGetValue(siteUrl, out result))
                return result;
            return null;
        }

        private void AddSharePointClientContext(int threadId, string siteUrl, SharePointClientContext context)
        {
            Dictionary<string, SharePointClientContext> siteInfo;
            if (!this._threadId2SiteContext.TryGetValue(threadId, out siteInfo))
            {
                siteInfo = new Dictionary<string, SharePointClientContext>();
                this._threadId2SiteContext.Add(threadId, siteInfo);
            }

            // Dictionary.Add throws on a duplicate URL for the same thread. Callers add only after
            // a lookup for that thread and URL has failed.
            siteInfo.Add(siteUrl, context);

            LogFactory.LogInstance.WriteLog(LogLevel.Raw, string.Format("add {0} {1} success.", threadId, siteUrl));
        }
        #endregion

        #region No Thread Operation
        /// <summary>
        /// Pops the most recently parked context (last in, first out) and records it as owned by
        /// the requesting thread.
        /// </summary>
        private SharePointClientContext GetNoThreadSharePointClientContext(int threadId, string siteUrl)
        {
            string sendKey = siteUrl;

            Stack<SharePointClientContext> sitesInfoStack;
            if (!this.noThreadIdSiteUrl2Context.TryGetValue(sendKey, out sitesInfoStack))
            {
                return null;
            }

            if (sitesInfoStack.Count <= 0) return null;
            var context = sitesInfoStack.Pop();
            this.AddSharePointClientContext(threadId, siteUrl, context);
            return context;
        }

        private void AddToNoThreadContext(string siteUrl, SharePointClientContext sharepointClientContext)
        {
            string sendKey = siteUrl;

            Stack<SharePointClientContext> sitesInfo;
            if (!this.noThreadIdSiteUrl2Context.TryGetValue(sendKey, out sitesInfo))
            {
                sitesInfo = new Stack<SharePointClientContext>();
                this.noThreadIdSiteUrl2Context.Add(sendKey, sitesInfo);
            }

            sitesInfo.Push(sharepointClientContext);
            // Logs before the reset, so the message shows the thread that last owned the context.
            LogFactory.LogInstance.WriteLog(LogLevel.Raw, string.Format("add {0} from {2} {1} success.", NoThreadId, siteUrl, sharepointClientContext.CurrentThreadId));
            sharepointClientContext.CurrentThreadId = NoThreadId;

        }
        #endregion

        #region public methods
        /// <summary>
        /// Stamps the owning thread id on every returned context, whichever of the three sources
        /// supplied it.
        /// </summary>
        public SharePointClientContext GetSharePointClientContext(int threadId, string siteUrl, Func<SharePointClientContext> newSharePointContextAction)
        {
            var result = this.GetSharePointClientContextEx(threadId, siteUrl, newSharePointContextAction);
            result.CurrentThreadId = threadId;
            LogFactory.LogInstance.WriteLog(LogLevel.Raw, string.Format("Get {0} {1} success.", threadId, siteUrl));
            return result;
        }

        /// <summary>
        /// Lookup order: the thread's own context, then a parked one for the URL, then a new one
        /// from the factory, which is stored for this thread.
        /// </summary>
        private SharePointClientContext GetSharePointClientContextEx(int threadId, string siteUrl, Func<SharePointClientContext> newSharePointContextAction)
        {
            var sp = this.GetSharePointClientContext(threadId, siteUrl);
            if (sp != null)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Raw, string.Format("Get From {0} {1} success.", threadId, siteUrl));
                return sp;
            }

            sp = this.GetNoThreadSharePointClientContext(threadId, siteUrl);
            if (sp != null)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Raw, string.Format("Get No Thread {0} {1} success.", threadId, siteUrl));
                return sp;
            }

            sp = newSharePointContextAction();

            LogFactory.LogInstance.WriteLog(LogLevel.Raw, string.Format("New {0} {1} success.", threadId, siteUrl));
            this.AddSharePointClientContext(threadId, siteUrl, sp);

            return sp;
        }

        /// <summary>
        /// Parks every context the thread holds, then empties its map. The empty map stays in
        /// _threadId2SiteContext, ready for the thread's next request.
        /// </summary>
        public void ReleaseSharePointClientContext(int threadId)
        {
            Dictionary<string, SharePointClientContext> siteInfo;
            if (!this._threadId2SiteContext.TryGetValue(threadId, out siteInfo))
            {
                return;
            }
            foreach (var sites in siteInfo)
            {
                this.AddToNoThreadContext(sites.Key, sites.Value);
                sites.Value.CurrentThreadId = NoThreadId;
            }
            // Cleared after the loop, because changing a Dictionary during a foreach over it
            // throws.
            siteInfo.Clear();

            return;
        }

        /// <summary>
        /// Calls CheckAndDisposeObj on every parked and owned context, then clears both maps.
        /// Contexts skipped because their reference count was positive are dropped from tracking
        /// all the same.
        /// </summary>
        internal void ReleaseAllClientContext()
        {
            CollectionUtil.Enum_ForEach(noThreadIdSiteUrl2Context, keyvalue =>
            {
                CollectionUtil.Enum_ForEach(keyvalue.Value, context =>
                {
                    context.CheckAndDisposeObj();
                });
            });

            CollectionUtil.Enum_ForEach(_threadId2SiteContext, KeyValuePair =>
            {
                CollectionUtil.Enum_ForEach(KeyValuePair.Value, dicKeyValue =>
                {
                    dicKeyValue.Value.CheckAndDisposeObj();                    
                });
            });
            noThreadIdSiteUrl2Context.Clear();
            _threadId2SiteContext.Clear();
        }
        #endregion
    }
}
