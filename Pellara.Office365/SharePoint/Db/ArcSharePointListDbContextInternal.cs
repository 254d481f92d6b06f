/*
 * List-level EF context. It adds list-item, file, attachment, version and view tables to the
 * shared metadata tables and creates the schema in the list's own SQLite file on first use.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.Util;
using SQLite.CodeFirst;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SQLite;

namespace Pellara.Office365.SharePoint.Db
{
    public class ArcSharePointListDbContextInternal : ArcSharePointMetaDataDbContext
    {
        /// <summary>
        /// isWeb false gives the List_ file-name prefix. Being internal, it can be created only by
        /// code in this assembly, such as ArcSharePointDbContextBase.
        /// </summary>
        internal ArcSharePointListDbContextInternal(string dbFolder, Guid listId)
            : base(dbFolder, listId, false)
        {
        }

        /// <summary>
        /// Registers a create-if-missing initializer built from this model builder; the DbSet
        /// properties below make up the tables it creates.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            Database.SetInitializer(new ArcSharePointListDbInitialize(modelBuilder));
        }

        /// <summary>
        /// ArcListChanges is also declared on the web context; each context keeps its own table in
        /// its own file.
        /// </summary>
        public DbSet<ArcListChangeToken> ArcListChanges { get; set; }
        public DbSet<ArcListItemIncomplete> ArcListItemFailed { get; set; }
        public DbSet<ArcListItem> ArcListItems { get; set; }
        public DbSet<ArcListItemDisk> ArcListItemDisks { get; set; }
        public DbSet<ArcAttachment> ArcAttachments { get; set; }
        public DbSet<ArcListItemData> ArcListItemDatas { get; set; }
        public DbSet<ArcListItemFolder> ArcListItemFolders { get; set; }
        public DbSet<ArcFile> ArcFiles { get; set; }
        public DbSet<ArcListItemAttachmentDisk> ArcAttachmentDisks { get; set; }
        public DbSet<ArcListItemFileDisk> ArcFileDisks { get; set; }
        public DbSet<ArcFileVersion> ArcFileVersions { get; set; }
        public DbSet<ArcView> ArcViews { get; set; }
        public DbSet<ArcListViewCollection> ArcListViews { get; set; }
        public DbSet<ArcListContentTypeCollection> ArcListContentTypes { get; set; }
        public DbSet<ArcListFieldCollection> ArcListFields { get; set; }
        public DbSet<ArcFileVersionData> ArcFileVersionDatas { get; set; }
    }

    /// <summary>
    /// SQLite.CodeFirst initializer that creates the tables only when the database file does not
    /// exist. The second constructor forwards the library's flag for treating a zero-byte file as
    /// missing.
    /// </summary>
    internal class ArcSharePointListDbInitialize : SqliteCreateDatabaseIfNotExists<ArcSharePointListDbContextInternal>
    {
        public ArcSharePointListDbInitialize(DbModelBuilder modelBuilder)
            : base(modelBuilder)
        {
        }

        public ArcSharePointListDbInitialize(DbModelBuilder modelBuilder, bool nullByteFileMeansNotExisting)
            : base(modelBuilder, nullByteFileMeansNotExisting)
        {
        }
    }
}
