/*
 * Site-level EF context for site info, site properties, group info, webs, and the webs' failure
 * and disk records. It is stored in the Site_ SQLite file and created on first use.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.Util;
using Pellara.Office365.SharePoint.Db.DbModel.Site;
using SQLite.CodeFirst;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SQLite;

namespace Pellara.Office365.SharePoint.Db
{
    public class ArcSharePointSiteDbContextInternal: ArcSharePointDbContextBaseInternal
    {
        /// <summary>
        /// isWeb false and isRootSite true; the root-site flag selects the Site_ name before isWeb
        /// is looked at.
        /// </summary>
        internal ArcSharePointSiteDbContextInternal(string folderName, Guid siteId)
            : base(folderName, siteId, false, true)
        {
        }

        /// <summary>
        /// Hands the model builder to a create-if-missing initializer, so a new file gets these
        /// tables on first access.
        /// </summary>
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            Database.SetInitializer(new ArcSharePointSiteDbInitialize(modelBuilder));
        }

        public DbSet<ArcSiteInfo> ArcSites { get; set; }
        public DbSet<ArcSiteProperties> ArcSiteProps { get; set; }
        public DbSet<ArcO365GroupInfo> ArcO365Group { get; set; }
        public DbSet<ArcWeb> ArcWebs { get; set; }
        public DbSet<ArcWebIncomplete> ArcWebFailed { get; set; }
        public DbSet<ArcIncrementPid> ArcIncrementPid { get; set; }
        public DbSet<ArcWebDisk> ArcWebDisks { get; set; }
    }

    /// <summary>
    /// Same initializer pattern as the web and list contexts, typed to this context.
    /// </summary>
    internal class ArcSharePointSiteDbInitialize : SqliteCreateDatabaseIfNotExists<ArcSharePointSiteDbContextInternal>
    {
        public ArcSharePointSiteDbInitialize(DbModelBuilder modelBuilder)
            : base(modelBuilder)
        {
        }

        public ArcSharePointSiteDbInitialize(DbModelBuilder modelBuilder, bool nullByteFileMeansNotExisting)
            : base(modelBuilder, nullByteFileMeansNotExisting)
        {
        }
    }
}
