/*
 * Web-level EF context stored in the Web_ SQLite file. It adds lists, folders, change tokens, role
 * definitions, and the web's field, content-type, user and group link tables to the shared
 * metadata tables.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.Util;
using System;
using System.Data.Common;
using System.Data.Entity;
using Pellara.Office365.Log;
using SQLite.CodeFirst;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.SQLite;

namespace Pellara.Office365.SharePoint.Db
{
    public class ArcSharePointWebDbContextInternal: ArcSharePointMetaDataDbContext
    {
        /// <summary>
        /// isWeb true gives the Web_ prefix; RootSiteId is appended to the name when it is not
        /// Guid.Empty.
        /// </summary>
        internal ArcSharePointWebDbContextInternal(string folderName, Guid webId)
            : base(folderName, webId, true)
        {
        }

        /// <summary>
        /// Create-if-missing initializer: tables are built from this model only when the file does
        /// not yet exist, so an existing file keeps the schema it was created with.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            Database.SetInitializer(new ArcSharePointWebDbInitialize(modelBuilder));
        }

        public DbSet<ArcList> ArcLists { get; set; }
        public DbSet<ArcFolder> ArcFolders { get; set; }
        public DbSet<ArcListIncomplete> ArcListFailed { get; set; }
        public DbSet<ArcListDisk> ArcListDisks { get; set; }
        public DbSet<ArcWebChangeToken> ArcWebChanges { get; set; }
        public DbSet<ArcWebFieldsCollection> ArcWebFields { get; set; }
        public DbSet<ArcWebAvailableContentTypeCollection> ArcWebAvailableContentTypes { get; set; }
        public DbSet<ArcWebContentTypeCollection> ArcWebContentTypes { get; set; }
        public DbSet<ArcWebAvailableFieldCollection> ArcWebAvailableFields { get; set; }
        public DbSet<ArcWebRoleDefinition> ArcWebRoleDefinitions { get; set; }
        public DbSet<ArcWebFolderCollection> ArcWebFolders { get; set; }
        public DbSet<ArcWebGroupCollection> ArcWebGroups { get; set; }
        public DbSet<ArcWebUserCollection> ArcWebUsers { get; set; }
        public DbSet<ArcFileIncomplete> ArcFileIncomplete { get; set; }
        /// <summary>
        /// Also declared on the list context; rows here live in the web file, separate from the
        /// list file's table.
        /// </summary>
        public DbSet<ArcListChangeToken> ArcListChanges { get; set; }
    }

    /// <summary>
    /// Typed initializer for this context; both constructors only forward to SQLite.CodeFirst.
    /// </summary>
    internal class ArcSharePointWebDbInitialize : SqliteCreateDatabaseIfNotExists<ArcSharePointWebDbContextInternal>
    {
        public ArcSharePointWebDbInitialize(DbModelBuilder modelBuilder)
            : base(modelBuilder)
        {
        }

        public ArcSharePointWebDbInitialize(DbModelBuilder modelBuilder, bool nullByteFileMeansNotExisting)
            : base(modelBuilder, nullByteFileMeansNotExisting)
        {
        }
    }
}
