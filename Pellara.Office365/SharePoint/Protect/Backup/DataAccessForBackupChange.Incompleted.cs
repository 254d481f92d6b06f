/*
 * Records a list or a web whose backup is incomplete, inserting the record the first time and
 * updating it after that. List records go to the database context of the list's own web, and web
 * records go to the context of the root site held in _rootSiteId. Each write runs through Execute
 * with the caller's transaction passed on unchanged, null by default. The pooled context is
 * disposed when the using block ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Exchange.Util;
using Microsoft.Online.SharePoint.TenantAdministration;
using SPWeb = Microsoft.SharePoint.Client.Web;
using SPList = Microsoft.SharePoint.Client.List;
using SPField = Microsoft.SharePoint.Client.Field;
using SPFileVersion = Microsoft.SharePoint.Client.FileVersion;
using SPListItemCollection = Microsoft.SharePoint.Client.ListItemCollection;
using SPListItem = Microsoft.SharePoint.Client.ListItem;
using SPSecurableObject = Microsoft.SharePoint.Client.SecurableObject;
using SPUserCollection = Microsoft.SharePoint.Client.UserCollection;
using SPFolderCollection = Microsoft.SharePoint.Client.FolderCollection;
using SPFolder = Microsoft.SharePoint.Client.Folder;
using SPFieldCollection = Microsoft.SharePoint.Client.FieldCollection;
using Attachment = Microsoft.SharePoint.Client.Attachment;
using View = Microsoft.SharePoint.Client.View;
using SPSite = Microsoft.SharePoint.Client.Site;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Db;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    public partial class DataAccessForBackupChange
    {
        internal void UpdateListIncompleted(Guid webId, ArcListIncomplete arcListIncomplete, IDisposalUtil transaction = null)
        {
            // The context is chosen per web, so a list record is stored with that web's other
            // data.
            using (var ctx = SharePointDbContextPool.Instance.GetDbContextForWeb(webId))
            {
                Execute(ctx, (c, t) =>
                {
                    // Chooses insert or update by counting rows with the same ListId in this web
                    // context's ArcListFailed set: zero rows leads to BatchInsert, any other count
                    // to BatchUpdate.
                    var count = c.WebContext.ArcListFailed.Where(m => m.ListId == arcListIncomplete.ListId).Count();
                    if (count == 0)
                    {
                        // The batch helpers take lists, so the single record is wrapped in a
                        // one-element list.
                        TableInformationForSqlite.BatchInsert<ArcListIncomplete>(c.Context.Database, SharePointTableInformation.ArcListIncompleteTableName, SharePointTableInformation.DbName, new List<ArcListIncomplete>(1) { arcListIncomplete }, true);
                    }
                    else
                        TableInformationForSqlite.BatchUpdate<ArcListIncomplete>(c.Context.Database, SharePointTableInformation.ArcListIncompleteTableName, SharePointTableInformation.DbName, new List<ArcListIncomplete>(1) { arcListIncomplete });
                }, transaction);
            }
        }

        internal void UpdateWebIncompleted(ArcWebIncomplete arcWebIncomplete, IDisposalUtil transaction = null)
        {
            // Web records live in the root site's database rather than in a per-web one.
            using (var ctx = SharePointDbContextPool.Instance.GetDbContextForSite(_rootSiteId))
            {
                Execute(ctx, (c, t) =>
                {
                    // Same decision as for lists, keyed on WebId and counted in the site context's
                    // ArcWebFailed set.
                    var count = c.SiteContext.ArcWebFailed.Where(m=>m.WebId == arcWebIncomplete.WebId).Count();
                    if (count == 0)
                    {
                        TableInformationForSqlite.BatchInsert<ArcWebIncomplete>(c.Context.Database, SharePointTableInformation.ArcWebIncompleteTableName, SharePointTableInformation.DbName, new List<ArcWebIncomplete>(1) { arcWebIncomplete }, true);
                    }
                    else
                        TableInformationForSqlite.BatchUpdate<ArcWebIncomplete>(c.Context.Database, SharePointTableInformation.ArcWebIncompleteTableName, SharePointTableInformation.DbName, new List<ArcWebIncomplete>(1) { arcWebIncomplete });
                }, transaction);
            }
        }
    }
}
