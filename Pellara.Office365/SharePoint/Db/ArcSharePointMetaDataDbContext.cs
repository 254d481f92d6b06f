/*
 * Tables shared by the web and list contexts: content types, fields, users, groups and their link
 * rows. The site context derives from the base directly, so MetaDataContext on a site wrapper
 * returns null.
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
    public class ArcSharePointMetaDataDbContext: ArcSharePointDbContextBaseInternal
    {
        /// <summary>
        /// isWeb picks the Web_ or List_ file-name prefix; isRootSite stays false on this path.
        /// </summary>
        internal ArcSharePointMetaDataDbContext(string folderName, Guid listOrWebId, bool isWeb)
            : base(folderName, listOrWebId, isWeb)
        {
        }

        public DbSet<ArcContentType> ArcContentTypes { get; set; }
        public DbSet<ArcContentTypeFieldLinkCollection> ArcContentTypeFieldLinks { get; set; }
        public DbSet<ArcField> ArcFields { get; set; }
        public DbSet<ArcUser> ArcUsers { get; set; }
        public DbSet<ArcGroup> ArcGroups { get; set; }
        public DbSet<ArcUserGroupCollection> ArcUserGroups { get; set; }
        public DbSet<ArcUserAlertCollection> ArcUserAlerts { get; set; }
        public DbSet<ArcUserUserIdInfo> ArcUserUserIdInfos { get; set; }
    }
}
