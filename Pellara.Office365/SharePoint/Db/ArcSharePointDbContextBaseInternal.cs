/*
 * Base EF context over one SQLite file per site, web or list. The file path is built from the
 * folder, the id, the kind and the static RootSiteId. The connection is created here and handed to
 * DbContext as owned, so disposing the context closes it.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.Util;
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using Pellara.Office365.Log;
using SQLite.CodeFirst;
using System.ComponentModel.DataAnnotations;
using System.Data.SQLite;
using Pellara.Office365.Exchange.Util;

namespace Pellara.Office365.SharePoint.Db
{
    public class ArcSharePointDbContextBaseInternal: DbContext
    {
        public static readonly string ListDbPrefix = "List_";

        public static readonly string WebDbPrefix = "Web_";
        public static readonly string SiteDbPrefix = "Site_";

        public readonly Guid ListOrWebId;

        /// <summary>
        /// Process-wide. Once set, it changes the file names of every web and list context created
        /// afterwards, so it must hold the same value whenever a given database is reopened.
        /// </summary>
        public static Guid RootSiteId;

        public static Guid RootWebId;

        protected ArcSharePointDbContextBaseInternal(string dbFolder, Guid webOrListId, bool isWeb, bool isRootSite=false)
            :base(
                  new SQLiteConnection(){ConnectionString = GetConnectStr(dbFolder, webOrListId, isWeb, isRootSite)},
                  true)
        {
            ListOrWebId = webOrListId;
        }

        private void WriteLog(string message)
        {
        }

        public static string GetConnectStr(string dbFolder, Guid webOrListId, bool isWeb, bool isRootSite = false)
        {
            var fileName = GetDbFileName(dbFolder, webOrListId, isWeb, isRootSite);

            // ForeignKeys turns on SQLite foreign-key enforcement for the connection; BinaryGUID
            // false stores Guid columns as text.
            return new SQLiteConnectionStringBuilder()
            {
                DataSource = fileName,
                ForeignKeys= true,
                BinaryGUID = false,
            }.ToString();
        }

        public static string GetDbFileName(string dbFolder, Guid dbId, bool isWeb, bool isRootSite = false)
        {
            var fileName = string.Empty;
            var path = "";

            // Takes this branch when RootSiteId differs from Guid.Empty. With RootSiteId R, web id
            // W maps to Web_W_R_Catalog.sqlite; in the other branch it maps to
            // Web_W_Catalog.sqlite. Site files are named Site_{id}_Catalog.sqlite in both
            // branches.
            if (RootSiteId.ToString().Contains(Guid.Empty.ToString()) == false)
            {
                if (isRootSite)
                {
                    fileName = $"{SiteDbPrefix}{dbId}_{"Catalog.sqlite"}";
                }
                else if (isWeb)
                {
                    fileName = $"{WebDbPrefix}{dbId}_{RootSiteId}_{"Catalog.sqlite"}";
                }
                else
                {
                    fileName = $"{ListDbPrefix}{dbId}_{RootSiteId}_{"Catalog.sqlite"}";
                }

                path = IOEx.PathCombine(dbFolder, fileName);
            }
            else
            {
                if (isRootSite)
                {
                    fileName = $"{SiteDbPrefix}{dbId}_{"Catalog.sqlite"}";
                }
                else if (isWeb)
                {
                    fileName = $"{WebDbPrefix}{dbId}_{"Catalog.sqlite"}";
                }
                else
                {
                    fileName = $"{ListDbPrefix}{dbId}_{"Catalog.sqlite"}";
                }

                path = IOEx.PathCombine(dbFolder, fileName);
            }

            return path;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(true);
        }
    }
}
