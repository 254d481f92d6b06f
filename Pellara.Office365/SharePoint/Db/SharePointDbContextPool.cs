/*
 * Hands out SharePoint database contexts from one process-wide pool, keyed by database id and
 * calling thread, so each thread reuses its own context for a given site, web or list. InitPool
 * must run first to create the folder and the single Instance. The site, web and list getters then
 * go through GetDbContext, which finds or creates the context, adds a reference and runs
 * InitDatabase. When a context raises DisposedEvent, its entry leaves the pool.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Manager;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.Db.DbModel;
using Pellara.Office365.SharePoint.Db.DbModel.Site;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Exchange.Resource;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Pellara.Office365.SharePoint.Db
{
    public class SharePointDbContextPool : IDisposable
    {
        /// <summary>
        /// Pool key pairing a database id with the thread that built the key; equality and hashing
        /// use the string "listId_threadId", so the same list opened on threads 5 and 7 gives two
        /// keys and two contexts.
        /// </summary>
        private class ContextThreadList
        {
            public readonly int ThreadId;
            public readonly Guid ListId;
            private string _hashCode;

            public ContextThreadList(Guid listId)
            {
                ListId = listId;
                ThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
                _hashCode = string.Format("{0}_{1}", ListId, ThreadId);
            }

            public override int GetHashCode()
            {
                return _hashCode.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                return obj is ContextThreadList && ((ContextThreadList)obj)._hashCode == _hashCode;
            }

            public override string ToString()
            {
                return _hashCode;
            }
        }

        public static readonly Guid SitePublicId = Guid.Empty;
        // the web catalog that holds the web-level data of the whole site (webs, lists, their metadata and failures)
        public static readonly Guid ListIdForWeb = Guid.Empty;
        private static LockObject _lock = new LockObject();

        /// <summary>
        /// Null until InitPool runs; Dispose and the registered dispose action set it back to null.
        /// </summary>
        public static SharePointDbContextPool Instance;
        public readonly string DbFolder;
        private Dictionary<ContextThreadList, ArcSharePointDbContextBase> _contextPool = new Dictionary<ContextThreadList, ArcSharePointDbContextBase>();
        private HashSet<Guid> _initListIds = new HashSet<Guid>();

        public Guid RootSiteId;
        public Guid RootWebId;

        private SharePointDbContextPool(String dbFolder)
        {
            DbFolder = dbFolder;
        }

        public static void InitPool(string dbFileFolder)
        {
            // Double-checked: the outer test skips the lock once the pool exists, and the inner
            // one stops two threads that both saw null from each building a pool.
            if (Instance == null)
            {
                lock (_lock)
                {
                    if (Instance == null)
                    {
                        if (!IOEx.DirectoryExist(dbFileFolder))
                        {
                            IOEx.CreateDirectory(dbFileFolder);
                        }
                        Instance = new SharePointDbContextPool(dbFileFolder);
                        DisposeManager.RegisterInstance(Instance);
                        InitDisposeStaticObject.RegisterDisposeObjectAction(() => Instance = null);
                    }
                }
            }
        }

       
        /// <summary>
        /// Given a database, we should initialize all databases' pid maintain table
        /// </summary>
        /// <param name="listId"></param>
        /// <param name="context"></param>
        private void InitDatabase(Guid listId, ArcSharePointDbContextBase context, bool isRootSite = false)
        {
            // Non-root ids initialise once, but a root-site call always reloads the increment PID
            // rows from the site database's ArcIncrementPid table, even for an id seen before.
            lock (_initListIds)
            {
                if (_initListIds.Contains(listId) && !isRootSite)
                    return;

                if (isRootSite)
                    TableInformationForSqlite.InitIncrementPID(() =>
                        context.SiteContext.ArcIncrementPid.Select(m => m).ToList<IIncrementalPid>());

                if (!_initListIds.Contains(listId))
                    _initListIds.Add(listId);
            }
        }

        public ArcSharePointSiteDbContext GetDbContextForSite(Guid siteId)
        {
            // Set before GetDbContext so this call already copies the new id into
            // ArcSharePointDbContextBaseInternal.RootSiteId.
            RootSiteId = siteId;
            return GetDbContext(siteId, false, true) as ArcSharePointSiteDbContext;
        }

        public ArcSharePointWebDbContext GetDbContextForWeb(Guid webId)
        {
            RootWebId = webId;
            return GetDbContext(webId) as ArcSharePointWebDbContext;
        }

        public ArcSharePointListDbContext GetDbContextForList(Guid listId)
        {
            return GetDbContext(listId, false) as ArcSharePointListDbContext;
        }

        public ISharePointDbAccessForBackup GetDbAccess()
        {
            return new SharePointDbAccessForBackup();
        }

        public ArcSharePointDbContextBase GetDbContext(Guid dbId, bool isWeb = true, bool isRootSite = false)
        {
            var key = new ContextThreadList(dbId);
            // Refreshed on every call, before the lock, with whatever root ids the last site and
            // web requests stored.
            ArcSharePointDbContextBaseInternal.RootSiteId = RootSiteId;
            ArcSharePointDbContextBaseInternal.RootWebId = RootWebId;
            ArcSharePointDbContextBase dbContext;
            lock (_contextPool)
            {
                if (!_contextPool.TryGetValue(key, out dbContext))
                {
                    // isRootSite wins over isWeb; with the defaults (isWeb true, isRootSite false)
                    // a web context is built, and GetDbContextForList passes isWeb false to get a
                    // list context.
                    if (isRootSite)
                        dbContext = new ArcSharePointSiteDbContext(DbFolder, dbId);
                    else if (isWeb)
                        dbContext = new ArcSharePointWebDbContext(DbFolder, dbId);
                    else
                        dbContext = new ArcSharePointListDbContext(DbFolder, dbId);
                    dbContext.DisposedEvent += Context_DisposedEvent;
                    _contextPool.Add(key, dbContext);
                }
                // Runs for reused and new contexts alike, so each request adds one reference.
                dbContext.AddRef();
            }
            InitDatabase(dbId, dbContext, isRootSite);
            return dbContext;
        }

        private void Context_DisposedEvent(object sender, EventArgs e)
        {
            lock (_contextPool)
            {
                // Rebuilds the key from the context's ListOrWebId and the current thread, so it
                // matches an entry created on that same thread; the next GetDbContext there then
                // builds a fresh context.
                var key = new ContextThreadList((sender as ArcSharePointDbContextBase).ListOrWebId);
                if (_contextPool.ContainsKey(key))
                {
                    _contextPool.Remove(key);
                }
            }
        }

        private void WriteDbLogs(string message)
        {

        }

        public void Dispose()
        {
            // Only clears the singleton; the pooled contexts are not touched here.
            Instance = null;
        }
    }
}
