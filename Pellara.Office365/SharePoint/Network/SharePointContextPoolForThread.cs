/*
 * Keeps one SharePoint context per thread and site URL, so repeated queries on the same thread
 * reuse a context instead of building one per call. A single process-wide instance is created by
 * NewSharePointPool and returned by GetInstance. Its GetSharePointContext override looks up or
 * creates the context in a static dictionary keyed first by managed thread ID, then by site URL.
 * Contexts handed out have a Dispose that does nothing, so the base class's using blocks leave
 * them open. Only ReleaseThreadInstance closes them, and it handles just the calling thread's
 * entries.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Manager;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.Util;
using System;
using System.Collections.Generic;
using System.Threading;


namespace Pellara.Office365.SharePoint.Network
{
    public class SharePointContextPoolForThread : SharePointContextPool, IDisposable
    {
        /// <summary>
        /// This class's own lock, separate from the base class's private one; it guards instance
        /// creation and every read or write of the per-thread dictionary.
        /// </summary>
        static object _instanceLock = new object();
        /// <summary>
        /// Key made from the creating thread's ID and a URL as "{threadId}_{url}". Equality and
        /// hashing use only that string, so two keys built on the same thread for the same URL are
        /// equal.
        /// </summary>
        class ThreadUriExForKey
        {
            public ThreadUriExForKey(UriEx url)
            {
                ThreadId = Thread.CurrentThread.ManagedThreadId;
                Url = url;
                Key = GetKey();
            }

            private string GetKey()
            {
                return string.Format("{0}_{1}", ThreadId, Url);
            }
            public UriEx Url
            {
                get;
                private set;
            }
            public int ThreadId
            {
                get;
                private set;
            }
            public String Key
            {
                get;
                private set;
            }
            public override bool Equals(object obj)
            {
                if (obj is ThreadUriExForKey)
                {
                    return this.Key == ((ThreadUriExForKey)(obj)).Key;
                }
                return false;
            }
            
            public override int GetHashCode()
            {
                return Key.GetHashCode();
            }
            public override string ToString()
            {
                return Key;
            }
        }
        /// <summary>
        /// Its Dispose does nothing, so the context survives the using blocks in the base query
        /// methods; Release is what actually closes it.
        /// </summary>
        class SharePointContextForThread : SharePointContext
        {
            public SharePointContextForThread(string userName, string password, UriEx webFullUrl)
                : base(userName, password, webFullUrl)
            {
            }

            public SharePointContextForThread(string userName, UriEx webFullUrl, string clientid, string tenantid, string certificatepath, string certificatepassword) : base(userName, webFullUrl,clientid, tenantid, certificatepath, certificatepassword)
            {
            }

            public override void Dispose()
            {

            }
            public void Release()
            {
                base.Context.Dispose();
            }
        }
        /// <summary>
        /// The outer key is ManagedThreadId and the inner key is the site URL. The registered
        /// dispose action only sets the field to null and does not release the contexts.
        /// </summary>
        private static Dictionary<int, Dictionary<UriEx, ISharePointContext>> _urlToPoolInstance;

        private static Dictionary<int, Dictionary<UriEx, ISharePointContext>> UrlToPool
        {
            get
            {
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
                            _urlToPoolInstance = new Dictionary<int, Dictionary<UriEx, ISharePointContext>>();
                        }
                    }
                }
                return _urlToPoolInstance;
            }
        }

        private static SharePointContextPoolForThread _instance;

        /// <summary>
        /// RootUrl is string.Empty for this pool. The password constructor leaves Authtype null, so
        /// its contexts always use credentials.
        /// </summary>
        public SharePointContextPoolForThread(string userName, string password) : base(string.Empty, userName, password) { }
        public SharePointContextPoolForThread(string userName, string clientid, string tenantid, string certificatepath, string certificatepassword, string authtype) : base(string.Empty, userName, clientid, tenantid, certificatepath, certificatepassword, authtype) { }
        public static SharePointContextPoolForThread GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Disposes and removes only the calling thread's contexts; other threads' entries stay
        /// until those threads call this. The cast holds because GetSharePointContext is the only
        /// code here that adds entries, and it always stores SharePointContextForThread.
        /// </summary>
        public void ReleaseThreadInstance()
        {
            lock (_instanceLock)
            {
                Dictionary<UriEx, ISharePointContext> dicList;
                if (UrlToPool.TryGetValue(Thread.CurrentThread.ManagedThreadId, out dicList))
                {
                    foreach (var context in dicList.Values)
                    {
                        ((SharePointContextForThread)context).Release();
                    }
                    UrlToPool.Remove(Thread.CurrentThread.ManagedThreadId);
                }
            }
        }

        /// <summary>
        /// Creates the shared instance only once; later calls, even with different credentials, are
        /// ignored until the reset action registered here sets _instance back to null. The instance
        /// is registered with DisposeManager so its Dispose, and through it ReleaseThreadInstance,
        /// can be called from outside.
        /// </summary>
        public static void NewSharePointPool(string userName, string password)
        {
            if (_instance == null)
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new SharePointContextPoolForThread(userName, password);
                        DisposeManager.RegisterInstance(_instance);
                        InitDisposeStaticObject.RegisterDisposeObjectAction(() =>
                            {
                                _instance = null;
                            });
                    }
                }
            }
        }
        /// <summary>
        /// Certificate variant with the same create-once rule; authtype must be "ClientCertificate"
        /// for the certificate fields to be used.
        /// </summary>
        public static void NewSharePointPool(string userName, string clientid, string tenantid, string certificatepath, string certificatepassword, string authtype)
        {
            if (_instance == null)
            {
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        _instance = new SharePointContextPoolForThread(userName, clientid, tenantid, certificatepath, certificatepassword, authtype);
                        DisposeManager.RegisterInstance(_instance);
                        InitDisposeStaticObject.RegisterDisposeObjectAction(() =>
                        {
                            _instance = null;
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Returns the cached context for this thread and siteUrl, creating and storing one on
        /// first use, so no two threads share a ClientContext. Building a certificate context
        /// fetches a token while _instanceLock is held.
        /// </summary>
        protected override ISharePointContext GetSharePointContext(UriEx siteUrl)
        {
            lock (_instanceLock)
            {
                Dictionary<UriEx, ISharePointContext> dicList;
                if (!UrlToPool.TryGetValue(Thread.CurrentThread.ManagedThreadId, out dicList))
                {
                    dicList = new Dictionary<UriEx, ISharePointContext>();
                    UrlToPool.Add(Thread.CurrentThread.ManagedThreadId, dicList);
                }

                ISharePointContext context;

                if (!dicList.TryGetValue(siteUrl, out context))
                {
                    if (this.Authtype == "ClientCertificate")
                        context = new SharePointContextForThread(this.UserName,  siteUrl, this.Clientid, this.Tenantid, this.Certificatepath, this.Certificatepassword);
                    else
                        context = new SharePointContextForThread(this.UserName, this.Password, siteUrl);
                    dicList.Add(siteUrl, context);
                }
                return context;
            }
        }

        /// <summary>
        /// Releases only the contexts of the thread that calls Dispose.
        /// </summary>
        public void Dispose()
        {
            ReleaseThreadInstance();
        }
    }
}
