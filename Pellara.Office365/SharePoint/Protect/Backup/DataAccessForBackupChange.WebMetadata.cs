/*
 * Brings one SharePoint web's metadata tables (content type field links, available content types,
 * content types, folders, users, groups and role definitions) in line with newly captured rows,
 * and reads lists, list items, change tokens and failed entries back out. Each method takes a
 * database context from SharePointDbContextPool, keyed by a web id or a list id, and the using
 * block disposes it when the method returns. All work runs through Execute or Query, and the
 * optional transaction is passed along to them. The Ddl methods load the stored rows and hand
 * them, with the incoming rows, the table name, the database name and the model type, to
 * UpdateAddDelete.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    public partial class DataAccessForBackupChange
    {
        /// <summary>
        /// Stores the field links for a web after dropping duplicates, because the incoming list
        /// can hold the same link more than once.
        /// </summary>
        internal void DdlWebContentTypeFieldLink(ArcWeb clientObject, List<ArcContentTypeFieldLinkCollection> contentTypeFieldLink, IDisposalUtil transaction = null)
        {
            // The context is chosen by the web's Id, so every table touched here belongs to that
            // web's database.
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(clientObject.Id))
            {
                Execute(db, (c, t) =>
                {
                    // The stored rows are read through the inner Query with the same context and
                    // transaction, and ToList loads them fully before UpdateAddDelete compares
                    // them.
                    var originals = Query(c, (cc, tt) =>
                    {
                        return (from m in cc.WebContext.ArcContentTypeFieldLinks
                                select m).ToList();
                    }, t);

                    // Keyed on content type parent id plus link id, so one entry is kept per link
                    // within a content type.
                    var set = new Dictionary<string, ArcContentTypeFieldLinkCollection>();
                    foreach (var m in contentTypeFieldLink)
                    {
                        // For example, entries with ContentTypePId P and Id X both produce the key
                        // "P_X"; only the first of them reaches the dictionary.
                        var key = String.Format("{0}_{1}", m.ContentTypePId, m.Id);
                        // A key that is already present means a later duplicate, which is skipped
                        // so that the earlier entry is kept.
                        if (set.TryGetValue(key, out _))
                        {
                            continue;
                        }
                        set.Add(key, m);
                    }

                    // Only the deduplicated entries are passed on, so each stored link is matched
                    // against at most one incoming entry.
                    UpdateAddDelete(c, originals, set.Values.ToList(), SharePointTableInformation.ArcContentTypeFieldLinkCollectionTableName,
                        SharePointTableInformation.DbName, typeof(ArcContentTypeFieldLinkCollection), t);
                }, transaction);
            }
        }

        /// <summary>
        /// Unlike the other Ddl methods, this one does not deduplicate or materialize anything; the
        /// incoming sequence goes straight to UpdateAddDelete.
        /// </summary>
        internal void DdlWebAvailableContentTypes(ArcWeb clientObject, IEnumerable<ArcWebAvailableContentTypeCollection> avaliableContentTypes,
            IDisposalUtil transaction = null)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(clientObject.Id))
            {
                Execute(dbContext, (c, t) =>
                {
                    // This is a deferred query built on dbContext rather than on the callback's
                    // context c. It is enumerated only when UpdateAddDelete reads it, and that
                    // happens before the using block disposes the context.
                    var originals = from m in dbContext.WebContext.ArcWebAvailableContentTypes
                                     select m;
                    UpdateAddDelete(c, originals, avaliableContentTypes, SharePointTableInformation.ArcWebAvailableContentTypeCollectionTableName,
                        SharePointTableInformation.DbName, typeof(ArcWebAvailableContentTypeCollection), t);
                }, transaction);
            }
        }

        /// <summary>
        /// Follows the same pattern as the available content types, but for the web's own content
        /// type table.
        /// </summary>
        internal void DdlWebContentTypesCollection(ArcWeb clientObject, IEnumerable<ArcWebContentTypeCollection> webContentTypes,
            IDisposalUtil transaction = null)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(clientObject.Id))
            {
                Execute(dbContext, (c, t) =>
                {
                    // This deferred query also runs against dbContext when UpdateAddDelete
                    // enumerates it.
                    var originals = from m in dbContext.WebContext.ArcWebContentTypes
                                    select m;
                    UpdateAddDelete(c, originals, webContentTypes, SharePointTableInformation.ArcWebContentTypeCollectionTableName,
                        SharePointTableInformation.DbName, typeof(ArcWebContentTypeCollection), t);
                }, transaction);
            }
        }

        /// <summary>
        /// Loads the stored folders into a list first, then passes them to UpdateAddDelete with the
        /// incoming folders.
        /// </summary>
        internal void DdlWebFolders(ArcWeb clientObject, IEnumerable<ArcFolder> webFolders, IDisposalUtil transaction = null)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(clientObject.Id))
            {
                Execute(db, (c, t) =>
                {
                    var originals = Query(c, (cc, tt) =>
                    {
                        return (from m in cc.WebContext.ArcFolders
                                select m).ToList();
                    }, t);

                    UpdateAddDelete(c, originals, webFolders, SharePointTableInformation.ArcFolderTableName,
                       SharePointTableInformation.DbName, typeof(ArcFolder), t);
                }, transaction);
            }
        }

        /// <summary>
        /// Same load-then-reconcile pattern for the web's user table.
        /// </summary>
        internal void DdlWebUsers(ArcWeb clientObject, IEnumerable<ArcUser> webUsers, IDisposalUtil transaction = null)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(clientObject.Id))
            {
                Execute(db, (c, t) =>
                {
                    var originals = Query(c, (cc, tt) =>
                    {
                        return (from m in cc.WebContext.ArcUsers
                                select m).ToList();
                    }, t);

                    UpdateAddDelete(c, originals, webUsers, SharePointTableInformation.ArcUserTableName,
                       SharePointTableInformation.DbName, typeof(ArcUser), t);
                }, transaction);
            }
        }

        /// <summary>
        /// Same load-then-reconcile pattern for the web's group table.
        /// </summary>
        internal void DdlWebGroups(ArcWeb clientObject, IEnumerable<ArcGroup> webGroups, IDisposalUtil transaction = null)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(clientObject.Id))
            {
                Execute(db, (c, t) =>
                {
                    var originals = Query(c, (cc, tt) =>
                    {
                        return (from m in cc.WebContext.ArcGroups
                                select m).ToList();
                    }, t);

                    UpdateAddDelete(c, originals, webGroups, SharePointTableInformation.ArcGroupTableName,
                       SharePointTableInformation.DbName, typeof(ArcGroup), t);
                }, transaction);
            }
        }

        /// <summary>
        /// The model type is written fully qualified as DbModel.ArcWebRoleDefinition both in the
        /// parameter type and in the typeof argument passed to UpdateAddDelete.
        /// </summary>
        internal void DdlWebRoleDefinitions(ArcWeb clientObject,
            IEnumerable<DbModel.ArcWebRoleDefinition> webRoleDefinitions, IDisposalUtil transaction = null)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(clientObject.Id))
            {
                Execute(db, (c, t) =>
                {
                    var originals = Query(c, (cc, tt) =>
                    {
                        return (from m in cc.WebContext.ArcWebRoleDefinitions
                                select m).ToList();
                    }, t);

                    UpdateAddDelete(c, originals, webRoleDefinitions,
                        SharePointTableInformation.ArcWebRoleDefinitionCollectionTableName, SharePointTableInformation.DbName,
                        typeof(DbModel.ArcWebRoleDefinition), t);
                }, transaction);
            }
        }

        /// <summary>
        /// Returns the web's lists, leaving out any list whose PID appears in the list disk table
        /// with IsDeleted = 1.
        /// </summary>
        internal IEnumerable<ArcList> QueryAllListsWithPrimaryFields(Guid webId, IDisposalUtil transaction = null)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(webId))
            {
                return Query(db, (context, t) =>
                {
                    // The SQL condition built below is " PID not in (select PID from <list disk
                    // table> where IsDeleted = 1 )".
                    return TableInformationForSqlite.Query<ArcList>(context.Context.Database,
                       SharePointTableInformation.ArcListTableName,
                       SharePointTableInformation.DbName, null, null,
                       null, String.Format(" {0} not in (select {1} from {2} where {3} )", "PID",
                       "PID",
                       SharePointTableInformation.ArcListDiskTableName, "IsDeleted = 1"));
                }, transaction);
            }
        }

        /// <summary>
        /// Returns the first row of the web's change table, or the type's default when the table
        /// has no rows. The pID argument plays no part in the query.
        /// </summary>
        internal ArcWebChangeToken QueryWebChangeToken(Guid webId, long pID, IDisposalUtil transaction = null)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(webId))
            {
                return Query(db, (context, t) =>
                {
                    // No ordering is applied, so the row returned is whichever one the provider
                    // yields first.
                    return (from m in context.WebContext.ArcWebChanges
                            select m).FirstOrDefault();
                }, transaction);
            }
        }

        /// <summary>
        /// Returns every row of the web's failed-list table; ToList loads them before the context
        /// is disposed.
        /// </summary>
        internal IEnumerable<ArcListIncomplete> QueryListIncompleteds(Guid webId, long pID, IDisposalUtil transaction = null)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(webId))
            {
                return Query(db, (context, t) =>
                {
                    return (from m in context.WebContext.ArcListFailed
                            select m).ToList();
                }, transaction);
            }
        }

        /// <summary>
        /// Opens the list's own database by list id and returns its items, except those whose Id
        /// appears as ListItemId in the item disk table with IsDeleted = 1.
        /// </summary>
        internal IEnumerable<ArcListItem> QueryListItemsWithPK(Guid listId, long pID, IDisposalUtil transaction = null)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                return Query<IEnumerable<ArcListItem>>(db, (context, t) =>
                {
                    // The primary key of ArcListItem is passed to the query helper. The SQL filter
                    // compares the item table's Id with the disk table's ListItemId column.
                    return TableInformationForSqlite.Query<ArcListItem>(context.Context.Database,
                       SharePointTableInformation.ArcListItemTableName,
                       SharePointTableInformation.DbName, null, null,
                       Pellara.Office365.SharePoint.DbModel.ArcListItem.GetPrimaryKey(), 
                       String.Format(" {0} not in (select {1} from {2} where {3} )",
                       "Id",
                       "ListItemId",
                       SharePointTableInformation.ArcListItemDiskTableName, 
                       "IsDeleted = 1"));
                }, transaction);
            }
        }

        /// <summary>
        /// Returns the first change row from the list's database, or the default when there is
        /// none; pID does not affect the query.
        /// </summary>
        internal ArcListChangeToken QueryListChangeToken(Guid listId, long pID, IDisposalUtil transaction = null)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                return Query(db, (context, t) =>
                {
                    return (from m in context.ListContext.ArcListChanges
                            select m).FirstOrDefault();
                }, transaction);
            }
        }

        /// <summary>
        /// Returns every failed-item row for the list, loaded with ToList while the context is
        /// still open.
        /// </summary>
        internal IEnumerable<ArcListItemIncomplete> QueryListItemIncompleteds(Guid listId, long pID, IDisposalUtil transaction = null)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                return Query(db, (context, t) =>
                {
                    return (from m in context.ListContext.ArcListItemFailed
                            select m).ToList();
                }, transaction);
            }
        }
    }
}
