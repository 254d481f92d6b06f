using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Exchange.Manager;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.EF.SqLite
{
    /// <summary>
    /// The Exchange catalog of the session a backup writes: one file per mailbox (&lt;mailbox id&gt;.sqlite) and the public
    /// file CatalogEx.sqlite, in one folder. InitPool opens it for the job and loads the session's next UniqueIds (the
    /// IncrementPid row that TableInformationForSqlite hands out); Dispose, at the end of the job, writes them back.
    /// </summary>
    public class CatalogContextPool : IDisposable
    {
        public const string MailboxIdForDbPublic = "CatalogEx";
        public const string DbSuffix = ".sqlite";

        private static readonly object _lock = new object();

        public static CatalogContextPool Instance;

        public readonly string DbFolder;
        private readonly bool _isFullBackup;

        private CatalogContextPool(string dbFolder, bool isFullBackup)
        {
            DbFolder = dbFolder;
            _isFullBackup = isFullBackup;
        }

        /// <param name="dbFolder">the catalog folder of the session.</param>
        /// <param name="isFullBackup">a full backup reads nothing of an earlier catalog.</param>
        public static void InitPool(string dbFolder, bool isFullBackup)
        {
            lock (_lock)
            {
                if (Instance != null)
                {
                    return;
                }
                IOEx.CreateDirectoryIfNotExist(dbFolder);
                var pool = new CatalogContextPool(dbFolder, isFullBackup);
                TableInformationForSqlite.ResetIncrementPID();
                using (var context = pool.GetPublicContext())
                {
                    TableInformationForSqlite.InitIncrementPID(() => context.IncrementPids.AsNoTracking().ToList<IIncrementalPid>());
                }
                Instance = pool;
                DisposeManager.RegisterInstance(pool);
                InitDisposeStaticObject.RegisterDisposeObjectAction(() => Instance = null);
            }
        }

        public bool IsFullBackup()
        {
            return _isFullBackup;
        }

        public string GetCatalogFilePath(string mailboxId)
        {
            return IOEx.PathCombine(DbFolder, mailboxId + DbSuffix);
        }

        /// <param name="mailboxId">the mailbox whose catalog file is opened.</param>
        /// <param name="isReadOnly">whether the caller only reads (both open the file the same way).</param>
        /// <param name="contextName">the caller's name for the log.</param>
        public CatalogContext GetContext(string mailboxId, bool isReadOnly, string contextName = null)
        {
            if (!string.IsNullOrEmpty(contextName))
            {
                LogFactory.LogInstance.WriteLog(LogLevel.DEBUG, string.Format("Open the catalog of mailbox [{0}] for [{1}].", mailboxId, contextName));
            }
            return new CatalogContext(new CatalogDbContextBase(GetCatalogFilePath(mailboxId)));
        }

        public PublicCatalogDbContext GetPublicContext()
        {
            var context = new PublicCatalogDbContext(GetCatalogFilePath(MailboxIdForDbPublic));
            context.Database.Initialize(false);
            return context;
        }

        /// <summary>Closes the pool (once) and writes the session's next UniqueIds to the IncrementPid table of CatalogEx.sqlite.</summary>
        public void Dispose()
        {
            lock (_lock)
            {
                if (Instance != this)
                {
                    return;
                }
                Instance = null;
            }
            using (var context = GetPublicContext())
            {
                TableInformationForSqlite.UpdateIncrementPID(() => context.IncrementPids.AsNoTracking().ToList<IIncrementalPid>(), (insert, update) =>
                {
                    context.Database.BatchInsert(ExchangeTableInformation.IncrementPidTableName, ExchangeTableInformation.DbName,
                        insert.Select(m => new IncrementPidModel { DbName = m.DbName, DbIncrementStringValue = m.DbIncrementStringValue }).ToList(), false);
                    context.Database.BatchUpdate(ExchangeTableInformation.IncrementPidTableName, ExchangeTableInformation.DbName, update.Cast<IncrementPidModel>().ToList());
                });
            }
        }
    }

    /// <summary>One mailbox's catalog opened for a job (CatalogContextPool.GetContext).</summary>
    public class CatalogContext : IDisposable
    {
        internal CatalogContext(CatalogDbContextBase mailboxContext)
        {
            MailboxContext = mailboxContext;
            MailboxContext.Database.Initialize(false);
        }

        public CatalogDbContextBase MailboxContext { get; private set; }

        public CatalogTransaction StartTransaction()
        {
            return new CatalogTransaction(MailboxContext.Database.BeginTransaction());
        }

        /// <summary>The mailbox id of a mailbox catalog file (its name without .sqlite).</summary>
        public static string GetMailboxIdByDbFileName(string dbFileName)
        {
            return Path.GetFileNameWithoutExtension(IOEx.GetFileName(dbFileName));
        }

        public void Dispose()
        {
            MailboxContext.Dispose();
        }
    }

    /// <summary>A transaction on a mailbox catalog: committed when it ends after SetSuccess(true), else rolled back.</summary>
    public class CatalogTransaction : IDisposable
    {
        private readonly DbContextTransaction _transaction;
        private bool _isSuccess;

        internal CatalogTransaction(DbContextTransaction transaction)
        {
            _transaction = transaction;
        }

        public void SetSuccess(bool isSuccess)
        {
            _isSuccess = isSuccess;
        }

        public void Dispose()
        {
            if (_isSuccess)
            {
                _transaction.Commit();
            }
            else
            {
                _transaction.Rollback();
            }
            _transaction.Dispose();
        }
    }
}
