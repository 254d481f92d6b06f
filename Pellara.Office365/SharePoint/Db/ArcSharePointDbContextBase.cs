/*
 * Wraps one of three SQLite-backed EF contexts (site, web or list) in a reference-counted owner
 * that saves and disposes it when the last reference is released. Nested transactions are counted,
 * so only the outermost begin opens a database transaction, and only the call that brings the
 * count back to zero commits or rolls back. A process-wide table of per-id monitors is held for
 * the whole outermost transaction. It serializes transactions from different wrappers on the same
 * list or web id. TransactionUtil ties this to a using block and rolls back unless the caller
 * marks success.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Db.DbModel.Site;
using SQLite.CodeFirst;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Threading;
using Pellara.Office365.Exchange.Util;

namespace Pellara.Office365.SharePoint.Db
{
    public class ArcSharePointDbContextBase: IDisposable
    {
        /// <summary>
        /// Fresh per instance, unlike ListOrWebId, so several wrappers over the same database are
        /// registered with ContextManager separately.
        /// </summary>
        public readonly Guid ContextGuid;
        /// <summary>
        /// Counts AddRef calls against DecRef or Dispose calls. The context is torn down on the
        /// call that brings the count to zero, so every AddRef needs exactly one matching release.
        /// </summary>
        private int _refCounter;
        private DbContextTransaction _transaction;
        private int _transactionRefCount;

        protected ArcSharePointDbContextBase(string dbFolder, Guid id, bool isList, bool isRootSite = false)
        {
            if (isRootSite)
            {
                Context = new ArcSharePointSiteDbContextInternal(dbFolder, id);
            }
            else if (isList)
            {
                Context = new ArcSharePointListDbContextInternal(dbFolder, id);
            }
            else
            {
                Context = new ArcSharePointWebDbContextInternal(dbFolder, id);
            }

            ContextGuid = Guid.NewGuid();
            ContextManager.Instance.NewContext(ContextGuid, this, id);
            LogFactory.LogInstance.WriteProg($"New list db context {id}");
        }

        public Guid ListOrWebId
        {
            get { return Context.ListOrWebId; }
        }

        public ArcSharePointDbContextBaseInternal Context { get; private set; }

        public ArcSharePointSiteDbContextInternal SiteContext
        {
            get { return Context as ArcSharePointSiteDbContextInternal; }
        }

        public ArcSharePointWebDbContextInternal WebContext
        {
            get { return Context as ArcSharePointWebDbContextInternal; }
        }

        public ArcSharePointListDbContextInternal ListContext
        {
            get { return Context as ArcSharePointListDbContextInternal; }
        }

        public ArcSharePointMetaDataDbContext MetaDataContext
        {
            get { return Context as ArcSharePointMetaDataDbContext; }
        }

        public void AddRef()
        {
            Interlocked.Increment(ref _refCounter);
        }

        public void DecRef()
        {
            Interlocked.Decrement(ref _refCounter);
            // Rereads the counter atomically after the decrement; teardown runs only when it reads
            // exactly zero.
            if (Interlocked.CompareExchange(ref _refCounter, 0, 0) == 0)
            {
                // An open transaction still holds the per-id monitor, so the context is not saved
                // and disposed underneath it.
                if (_transaction != null)
                {
                    throw new Exception("Please commit/rollback transaction first.");
                }

                LogFactory.LogInstance.WriteProg($"dispose list db context {ListOrWebId}, and begin save changes");
                // Pending changes are written before Dispose, so releasing the last reference
                // persists them without a separate SaveChanges call.
                Context.SaveChanges();
                LogFactory.LogInstance.WriteProg($"end save changes list db context {ListOrWebId}");
                Context.Dispose();
                ContextManager.Instance.DisposeContext(ContextGuid);
                if (DisposedEvent != null)
                {
                    DisposedEvent(this, null);
                }
            }
        }

        public event EventHandler DisposedEvent;

        private static object _lock = new object();
        private static Dictionary<Guid, LockObject> _listLockObjects = null;

        /// <summary>
        /// Created lazily with double-checked locking. The reset action registered with
        /// InitDisposeStaticObject nulls the table, and the next access builds a new one.
        /// </summary>
        private static Dictionary<Guid, LockObject> ListLockObjects
        {
            get
            {
                if (_listLockObjects == null)
                {
                    lock (_lock)
                    {
                        if (_listLockObjects == null)
                        {
                            InitDisposeStaticObject.RegisterDisposeObjectAction(() =>
                            {
                                _listLockObjects = null;
                            });

                            _listLockObjects = new Dictionary<Guid, LockObject>();
                        }
                    }
                }

                return _listLockObjects;
            }
        }

        /// <summary>
        /// Blocks until the caller holds the monitor for this id. The global _lock guards only the
        /// table lookup and is released before waiting, so callers on other ids are not held up.
        /// </summary>
        public static void EnterListObject(Guid listId)
        {
            LockObject lockObj = null;
            lock (_lock)
            {
                if (ListLockObjects.TryGetValue(listId, out lockObj) == false)
                {
                    lockObj = new LockObject();
                    ListLockObjects.Add(listId, lockObj);
                }
            }

            LogFactory.LogInstance.WriteProg($"Enter Lock [{lockObj.LockNumber}] for list [{listId}]");
            Monitor.Enter(lockObj);
        }

        /// <summary>
        /// Releases the monitor taken by EnterListObject. Monitor.Exit throws
        /// SynchronizationLockException unless the calling thread holds it, so the begin and the
        /// final commit or rollback must run on the same thread.
        /// </summary>
        public static void ExistListObject(Guid listId)
        {
            LockObject lockObj = null;
            lock (_lock)
            {
                if (ListLockObjects.TryGetValue(listId, out lockObj) == false)
                {
                    throw new Exception($"can't find list {listId} lock object.");
                }
            }

            LogFactory.LogInstance.WriteProg($"Exist Lock [{lockObj.LockNumber}] for list [{listId}]");
            Monitor.Exit(lockObj);
        }

        public virtual void Dispose()
        {
            DecRef();
        }

        /// <summary>
        /// Example: Begin, Begin, Commit, Commit takes the monitor and opens the transaction on the
        /// first call. The depth moves 1, 2, 1, 0, and the save and commit happen only on the last
        /// call.
        /// </summary>
        public void BeginTransaction()
        {
            if (_transaction == null)
            {
                LogFactory.LogInstance.WriteProg($"start transaction start list db context {ListOrWebId}");
                EnterListObject(ListOrWebId);
                try
                {
                    _transaction = Context.Database.BeginTransaction();
                }
                catch
                {
                    // If opening the transaction fails, the monitor is released and the depth
                    // stays unchanged, so the caller gets the exception with nothing held.
                    ExistListObject(ListOrWebId);
                    throw;
                }
                LogFactory.LogInstance.WriteProg($"start transaction end list db context {ListOrWebId}");
            }

            _transactionRefCount++;
        }

        public void CommitTransaction()
        {
            if (_transaction == null)
            {
                throw new ArgumentException("Please begin transaction first.");
            }

            // An inner commit only lowers the depth; changes are saved and committed by the
            // outermost one.
            _transactionRefCount--;
            if (_transactionRefCount == 0)
            {
                LogFactory.LogInstance.WriteProg($"commit transaction start list db context {ListOrWebId}");
                try
                {
                    Context.SaveChanges();
                    _transaction.Commit();
                }
                finally
                {
                    // Runs even when SaveChanges or Commit throws, so the monitor is not left held
                    // and a later BeginTransaction can open a new transaction.
                    ExistListObject(ListOrWebId);
                    _transaction.Dispose();
                    _transaction = null;
                }
                LogFactory.LogInstance.WriteProg($"commit transaction end list db context {ListOrWebId}");
            }
        }

        public void RollbackTransaction()
        {
            if (_transaction == null)
            {
                throw new ArgumentException("Please begin transaction first, if you want rollback.");
            }

            // An inner rollback likewise only lowers the depth; whichever call reaches zero
            // decides between commit and rollback.
            _transactionRefCount--;
            if (_transactionRefCount == 0)
            {
                LogFactory.LogInstance.WriteWarning($"rollback transaction start list db context {ListOrWebId}");
                _transaction.Rollback();
                ExistListObject(ListOrWebId);
                _transaction.Dispose();
                _transaction = null;
            }
        }

        /// <summary>
        /// Passing false makes this a no-op.
        /// </summary>
        public void SaveChanges(bool isSave = true)
        {
            if (isSave == true)
            {
                LogFactory.LogInstance.WriteProg($"start list db context {ListOrWebId} save");
                Context.SaveChanges();
                LogFactory.LogInstance.WriteProg($"end list db context {ListOrWebId} save");
            }
        }

        /// <summary>
        /// Begins a transaction on construction and ends it on Dispose. A using block that exits
        /// without IsSuccess set to true, including by an exception, rolls back.
        /// </summary>
        private class TransactionUtil: IDisposalUtil
        {
            private ArcSharePointDbContextBase _context;

            public TransactionUtil(ArcSharePointDbContextBase context)
            {
                IsSuccess = false;
                _context = context;
                context.BeginTransaction();
            }

            public bool IsSuccess { get; set; }

            public void Dispose()
            {
                if (IsSuccess == true)
                {
                    _context.CommitTransaction();
                }
                else
                {
                    _context.RollbackTransaction();
                }
            }
        }

        /// <summary>
        /// Nests like BeginTransaction: each returned object adds one depth level, and its Dispose
        /// removes it.
        /// </summary>
        public IDisposalUtil UsingTransaction()
        {
            return new TransactionUtil(this);
        }
    }
}
