/*
 * Public entry point for the site database. It passes isList false and isRootSite true, so the
 * base opens a Site_ file whose name never includes RootSiteId.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.Util;
using System;
using System.Data.Common;
using System.Data.Entity;
using Pellara.Office365.Log;
using SQLite.CodeFirst;
using System.ComponentModel.DataAnnotations;
using System.Data.SQLite;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.SharePoint.Db.DbModel.Site;

namespace Pellara.Office365.SharePoint.Db
{
    public class ArcSharePointSiteDbContext: ArcSharePointDbContextBase
    {
        public ArcSharePointSiteDbContext(string dbFolder, Guid siteId)
            : base(dbFolder, siteId, false, true)
        {
        }
    }
}
