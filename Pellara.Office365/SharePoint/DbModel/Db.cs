/*
 * Defines a SQLite-backed Entity Framework code-first model: a table of incomplete file records
 * keyed by list and list item, a public context opened for a folder and list, and an internal
 * context exposing the tracked sets. When the internal context builds its model, it registers an
 * initializer that creates the SQLite database from that model if none exists yet.
 */
using Pellara.Office365.SharePoint.DbModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System;
using SQLite.CodeFirst;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// Rows map to the ArcFileIncomplete table whatever the class is later renamed to.
    /// </summary>
    [Table("ArcFileIncomplete")]
	public class ArcFileIncomplete
    {
        /// <summary>
        /// A non-unique index, so many rows may share a ListPId while lookups on it stay indexed.
        /// </summary>
        [Index]
        public long ListPId { get; set; }

        /// <summary>
        /// ListId and ListItemId form a composite primary key, ordered ListId then ListItemId, so a
        /// list holds at most one row per item and a second insert for the same pair fails.
        /// </summary>
        [Key]
        [Column(Order = 0)]
        public Guid ListId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int ListItemId { get; set; }

        public long FilePId { get; set; }

        public Guid FileId { get; set; }

        public int VersionId { get; set; }

        public Guid WebId { get; set; }

        public string FileUrl { get; set; }
    }

}

namespace Pellara.Office365.SharePoint.Db
{
    public class ArcSharePointDbContext : ArcSharePointDbContextBase
    {
        /// <summary>
        /// Passes false as the third base argument, whereas the internal context passes true.
        /// </summary>
        public ArcSharePointDbContext(string dbFolder, Guid listId)
            :base(dbFolder, listId, false)
        {
            
        }

        public override void Dispose()
        {
            base.Dispose();
            
        }
    }

    public class ArcSharePointDbContextInternal : ArcSharePointDbContextBaseInternal
    {
        /// <summary>
        /// Internal, so only code in this assembly can open this context.
        /// </summary>
        internal ArcSharePointDbContextInternal(string folderName, Guid listId): base(folderName, listId, true)
        {

        }


        /// <summary>
        /// Called at db context creating
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // The initializer receives this model builder so SQLite.CodeFirst can generate tables
            // from the model being built now.
            var dbInit = new ArcSharePointDbInitialize(modelBuilder);
            Database.SetInitializer(dbInit);
        }


        public DbSet<ArcList> ArcLists { get; set; }

        public DbSet<ArcWeb> ArcWebs { get; set; }

        public DbSet<ArcWebFieldsCollection> ArcWebFields { get; set; }
        public DbSet<ArcWebFolderCollection> ArcWebFolders { get; set; }
        public DbSet<ArcWebAvailableContentTypeCollection> ArcWebAvailableContentTypes { get; set; }
        public DbSet<ArcWebAvailableFieldCollection> ArcWebAvailableFields { get; set; }
        public DbSet<ArcWebContentTypeCollection> ArcWebContentTypes { get; set; }
        public DbSet<ArcWebGroupCollection> ArcWebGroups { get; set; }
        public DbSet<ArcWebUserCollection> ArcWebUsers { get; set; }
        public DbSet<ArcWebRoleDefinition> ArcWebRoleDefinitions { get; set; }
        public DbSet<ArcSiteChange> ArcSiteChanges { get; set; }
        public DbSet<ArcWebChangeToken> ArcWebChanges { get; set; }
        public DbSet<ArcWebIncomplete> ArcWebIncomplete { get; set; }

        public DbSet<ArcListChangeToken> ArcListChanges { get; set; }

        public DbSet<ArcListIncomplete> ArcListIncomplete { get; set; }

        public DbSet<ArcListItemIncomplete> ArcListItemIncomplete { get; set; }

        public DbSet<ArcFileIncomplete> ArcFileIncomplete { get; set; }
    }

    /// <summary>
    /// Creates the database only when it is absent; an existing file is opened as it is, without
    /// schema changes.
    /// </summary>
    internal class ArcSharePointDbInitialize : SqliteCreateDatabaseIfNotExists<ArcSharePointDbContextInternal>
    {
        public ArcSharePointDbInitialize(DbModelBuilder modelBuilder) : base(modelBuilder)
        {

        }

        /// <summary>
        /// Only the one-argument constructor is used here, so the flag keeps its base default.
        /// </summary>
        public ArcSharePointDbInitialize(DbModelBuilder modelBuilder, bool nullByteFileMeansNotExisting) : base(modelBuilder, nullByteFileMeansNotExisting)
        {

        }
    }
}
