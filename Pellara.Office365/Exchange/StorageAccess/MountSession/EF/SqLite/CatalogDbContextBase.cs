using System.Data.Entity;
using System.Data.SQLite;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data;
using SQLite.CodeFirst;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.EF.SqLite
{
    /// <summary>
    /// The catalog file of one mailbox (&lt;mailbox id&gt;.sqlite): its folders and items. A new file gets its tables
    /// when the context is first used.
    /// </summary>
    public class CatalogDbContextBase : DbContext
    {
        public CatalogDbContextBase(string dbFile)
            : base(new SQLiteConnection { ConnectionString = GetConnectStr(dbFile) }, true)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            Database.SetInitializer(new SqliteCreateDatabaseIfNotExists<CatalogDbContextBase>(modelBuilder));
        }

        public DbSet<FolderSyncModel> Folders { get; set; }

        public DbSet<ItemSyncModel> Items { get; set; }

        internal static string GetConnectStr(string dbFile)
        {
            return new SQLiteConnectionStringBuilder { DataSource = dbFile, ForeignKeys = true }.ToString();
        }
    }

    /// <summary>The public catalog file of a session (CatalogEx.sqlite): its mailboxes and the next UniqueIds.</summary>
    public class PublicCatalogDbContext : DbContext
    {
        public PublicCatalogDbContext(string dbFile)
            : base(new SQLiteConnection { ConnectionString = CatalogDbContextBase.GetConnectStr(dbFile) }, true)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            Database.SetInitializer(new SqliteCreateDatabaseIfNotExists<PublicCatalogDbContext>(modelBuilder));
        }

        public DbSet<MailboxSyncModel> Mailboxes { get; set; }

        public DbSet<IncrementPidModel> IncrementPids { get; set; }
    }
}
