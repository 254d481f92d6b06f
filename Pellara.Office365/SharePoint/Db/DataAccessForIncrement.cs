/*
 * Maintains the local SQLite archive of a SharePoint site for incremental runs: it reads stored
 * webs, lists, items, files and change tokens, deletes them in cascades, and rewrites the PID
 * foreign keys when a web or list has been stored again under a new PID. Data lives in three kinds
 * of pooled context: a site-level one holding webs and failed webs, a web-level one holding lists
 * and per-web metadata, and one context per list holding items, item data, attachments, files and
 * versions. No state is kept in fields; every method opens its own context and transaction
 * wrapper, sets IsSuccess once its work has run, and lets the using blocks dispose both. Deletion
 * flows from DeleteWebMetaData into sub-webs and lists, then into DeleteListMetaData and
 * DeleteListItems.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.Util;
using System.Data.SQLite;
using System.Data.Entity;

namespace Pellara.Office365.SharePoint.Db
{
    /// <summary>
    /// Stateless data-access helper, so one instance or many behave alike; each call picks the
    /// store it needs from SharePointDbContextPool.Instance rather than holding a connection.
    /// </summary>
    public class DataAccessForIncrement
    {
        /// <summary>
        /// Removes a web's own row and every metadata table keyed by its PID, each step in its own
        /// context and transaction, so a failure midway leaves the earlier steps done and the later
        /// ones skipped. With isDeleteChildren true it then walks down into sub-webs and lists;
        /// false keeps children, for example when only the web's own metadata is refreshed.
        /// </summary>
        public void DeleteWebMetaData(long webPID ,bool isDeleteChildren = true)
        {
            // Removing the web row first does not hide its children: DeleteWebSubWebs and
            // DeleteWebLists find them by ParentWebPId, not by joining on this row.
            DeleteWebSelf(webPID); // delete web only
            DeleteWebContentType(webPID);
            DeleteWebFields(webPID);
            DeleteWebAvailableContentType(webPID);
            DeleteWebAvailableField(webPID);
            DeleteWebFolders(webPID);
            DeleteWebUsers(webPID);
            DeleteWebGroups(webPID);
            DeleteWebChangeToken(webPID);
            DeleteWebRoleDefinition(webPID);
            DeleteWebRoleAssignment(webPID);
            // Children are handled last; sub-webs recurse through DeleteWebMetaData with
            // isDeleteChildren true, so a whole subtree of webs and their lists goes.
            if (isDeleteChildren)
            {
                DeleteWebSubWebs(webPID);
                DeleteWebLists(webPID);
                
            }

        }

        /// <summary>
        /// Queues removal of the web-level available-field rows whose WebPId matches; the same
        /// shape is repeated by the other DeleteWeb* helpers, each against one table.
        /// </summary>
        private void DeleteWebAvailableField(long webPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        // The Where is passed to RemoveRange as a query, so the matching rows are
                        // loaded and marked for removal on this context; an empty match removes
                        // nothing and is not an error.
                        dbContext.WebContext.ArcWebAvailableFields.RemoveRange(dbContext.WebContext.ArcWebAvailableFields.Where(m => m.WebPId == webPID));
                        // Reached only when RemoveRange returned; an exception skips this line and
                        // is rethrown unchanged by the catch.
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Returns every list row in the web-level store; the list is materialized with ToList so
        /// it stays usable after the context is disposed.
        /// </summary>
        public IEnumerable<ArcList> QueryAllLists()
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    tran.IsSuccess = true;
                    // ToList runs the query before the using blocks end; returning the bare query
                    // would leave the caller enumerating against a disposed context.
                    return dbContext.WebContext.ArcLists.Select(m => m).ToList<ArcList>();
                }
            }
        }

        /// <summary>
        /// Returns every web row from the site-level store, read through the context for the root
        /// site id.
        /// </summary>
        public IEnumerable<ArcWeb> QueryAllWebs()
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForSite(SharePointDbContextPool.Instance.RootSiteId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    tran.IsSuccess = true;
                    return dbContext.SiteContext.ArcWebs.Select(m => m).ToList<ArcWeb>();
                }
            }
        }
        /// <summary>
        /// Finds the direct children of a web by ParentWebPId and deletes each one with its own
        /// children, giving a depth-first cascade.
        /// </summary>
        private void DeleteWebSubWebs(long webPID)
        {
            IEnumerable<ArcWeb> ret = null;
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForSite(SharePointDbContextPool.Instance.RootSiteId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        // The children are copied into a list while the site context is open, so
                        // the context is closed before recursion opens fresh ones for each child.
                        ret = dbContext.SiteContext.ArcWebs.Where(m => m.ParentWebPId == webPID).ToList<ArcWeb>();
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
            // ret is null only if the query threw, and that case has already rethrown, so in
            // practice the loop runs over a possibly empty list.
            if (ret != null)
            {
                foreach (ArcWeb subWeb in ret)
                {
                    // Recursion ends at webs with no rows pointing to them through ParentWebPId.
                    DeleteWebMetaData(subWeb.PID,true);
                }
            }
           
        }

        /// <summary>
        /// Lists are found in the web-level store by ParentWebPId, then each is removed with all
        /// its metadata and items.
        /// </summary>
        private void DeleteWebLists(long webPID)
        {
            IEnumerable<ArcList> ret = null;
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        // Materialized before the context is disposed, since DeleteListMetaData
                        // opens its own web and list contexts per list.
                        ret = dbContext.WebContext.ArcLists.Where(m => m.ParentWebPId == webPID).ToList<ArcList>();
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
            if (ret != null)
            {
                foreach (ArcList subList in ret)
                {
                    // Passes both the list Guid, which selects the per-list store, and the PID,
                    // which the row filters in that store use.
                    DeleteListMetaData(subList.Id,subList.PID,true);
                }
            }
        }

       

        /// <summary>
        /// Removes one item's data rows, attachments and files from the list's store, in three
        /// separate contexts and transactions; if a later step throws, the earlier removals are not
        /// undone by this method.
        /// </summary>
        public void DeleteListItem(Guid listId,long listPID,int listItemId)
        {
            DeleteListItemData(listId,listPID,listItemId);
            DeleteListItemAttachment(listId,listPID,listItemId);
            DeleteListItemFiles(listId, listPID, listItemId);
        }
        /// <summary>
        /// Filters on ListPId plus ListItemId, so an item id that appears under a different list
        /// PID in the same store is left alone.
        /// </summary>
        private void DeleteListItemFiles(Guid listId, long listPID,int listItemId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        // File rows and their version rows are queued together on one context, so
                        // both sit under the same transaction wrapper.
                        dbContext.ListContext.ArcFiles.RemoveRange(dbContext.ListContext.ArcFiles.Where(m => m.ListPId == listPID &&m.ListItemId == listItemId));
                        dbContext.ListContext.ArcFileVersions.RemoveRange(dbContext.ListContext.ArcFileVersions.Where(m => m.ListPId == listPID&&m.ListItemId == listItemId));
                        tran.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Queues removal of every attachment row of the item, matched by list PID and item id;
        /// zero matches is a no-op.
        /// </summary>
        private void DeleteListItemAttachment(Guid listId,long listPID,int listItemId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.ListContext.ArcAttachments.RemoveRange(dbContext.ListContext.ArcAttachments.Where(m => m.ListPId == listPID &&m.ListItemId == listItemId));
                        tran.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// ArcListItems is keyed by ParentListPId and Id while ArcListItemDatas uses ListPId and
        /// ListItemId; both filters point at the same item.
        /// </summary>
        private void DeleteListItemData(Guid listId, long listPID, int listItemId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        // Item rows and the separate field-value rows are removed together so no
                        // data row is left without its item.
                        dbContext.ListContext.ArcListItems.RemoveRange(dbContext.ListContext.ArcListItems.Where(i => i.ParentListPId == listPID && i.Id == listItemId));
                        dbContext.ListContext.ArcListItemDatas.RemoveRange(dbContext.ListContext.ArcListItemDatas.Where(i => i.ListPId == listPID&&i.ListItemId == listItemId));
                        tran.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Clears every item of a list: data, attachments and files, each table filtered by list
        /// PID only, again one context per step.
        /// </summary>
        public void DeleteListItems(Guid listId, long listPID)
        {
            DeleteListItemsDatas(listId, listPID);
            DeleteListItemsAttachments(listId, listPID);
            DeleteListItemsFiles(listId, listPID);
        }
        /// <summary>
        /// Unlike DeleteListItemFiles there is no item filter, so every file and file version of
        /// the list PID is queued for removal.
        /// </summary>
        private void DeleteListItemsFiles(Guid listId, long listPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        // Files and versions share ListPId as the only key here; with a PID that
                        // matches no rows both calls remove nothing.
                        dbContext.ListContext.ArcFiles.RemoveRange(dbContext.ListContext.ArcFiles.Where(m => m.ListPId == listPID));
                        dbContext.ListContext.ArcFileVersions.RemoveRange(dbContext.ListContext.ArcFileVersions.Where(m => m.ListPId == listPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Queues removal of all attachment rows carrying this list PID, whatever item they belong
        /// to.
        /// </summary>
        private void DeleteListItemsAttachments(Guid listId, long listPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.ListContext.ArcAttachments.RemoveRange(dbContext.ListContext.ArcAttachments.Where(m => m.ListPId == listPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Removes all item rows and item field-data rows of the list PID from the list store in
        /// one transaction.
        /// </summary>
        private void DeleteListItemsDatas(Guid listId, long listPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        // ArcListItems uses ParentListPId while ArcListItemDatas uses ListPId; the
                        // two column names must be kept apart when editing these filters.
                        dbContext.ListContext.ArcListItems.RemoveRange(dbContext.ListContext.ArcListItems.Where(i => i.ParentListPId == listPID));
                        dbContext.ListContext.ArcListItemDatas.RemoveRange(dbContext.ListContext.ArcListItemDatas.Where(i => i.ListPId == listPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Deletes a list's own row from the web-level store, then its fields, content types and
        /// views from the list store, and, when isDeleteChildren is true, every item with its data,
        /// attachments and files.
        /// </summary>
        public void DeleteListMetaData(Guid listId,long listPID,bool isDeleteChildren =true)
        {
            // The list row itself is looked up by its Guid, the other steps by PID, so the caller
            // must pass the matching pair.
            DeleteListSelf(listId, listPID);
            DeleteListChange(listId, listPID);
            DeleteListFields(listId, listPID);
            DeleteListContentTypes(listId, listPID);
            DeleteListView(listId, listPID);
            DeleteListRoleAssignment(listId, listPID);
            // Items are deleted last and only on request, which lets a caller drop the list's
            // metadata while keeping its items.
            if (isDeleteChildren)
                DeleteListItems(listId, listPID);
        }
       

        private void DeleteListRoleAssignment(Guid listId, long listPID)
        {
        }

        /// <summary>
        /// Queues removal of all view rows whose ListPId matches; the next two helpers repeat this
        /// for content types and fields.
        /// </summary>
        private void DeleteListView(Guid listId, long listPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.ListContext.ArcListViews.RemoveRange(dbContext.ListContext.ArcListViews.Where(v => v.ListPId == listPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Removes the list's content-type rows by ListPId in the list store.
        /// </summary>
        private void DeleteListContentTypes(Guid listId, long listPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.ListContext.ArcListContentTypes.RemoveRange(dbContext.ListContext.ArcListContentTypes.Where(v => v.ListPId == listPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Removes the list's field definitions by ListPId in the list store.
        /// </summary>
        private void DeleteListFields(Guid listId, long listPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.ListContext.ArcListFields.RemoveRange(dbContext.ListContext.ArcListFields.Where(v => v.ListPId == listPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }

                }
            }
        }

        private void DeleteListChange(Guid listId, long listPID)
        {
        }

        /// <summary>
        /// Removes the list row from the web-level store, matched by Guid rather than PID, and
        /// saves straight away.
        /// </summary>
        private void DeleteListSelf(Guid listId, long listPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    // FirstOrDefault takes only the first row with this Guid; if several rows
                    // share the id, the others stay.
                    ArcList ret = dbContext.WebContext.ArcLists.Where(m => m.Id == listId).FirstOrDefault();
                    if (ret != null)
                    {
                        dbContext.WebContext.ArcLists.Remove(ret);
                        // SaveChanges runs only when a row was found; a missing list still reaches
                        // IsSuccess, so deleting an absent list is a quiet no-op.
                        dbContext.SaveChanges(true);
                    }
                     
                    tran.IsSuccess = true;

                }
            }
        }

        /// <summary>
        /// Public so a caller can drop just the web row; it matches by PID in the site-level store,
        /// where PID is the stored key and not the SharePoint Guid.
        /// </summary>
        public void DeleteWebSelf(long webPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForSite(SharePointDbContextPool.Instance.RootSiteId))
            {
                using(var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        // RemoveRange over a filter means every row carrying this PID is queued,
                        // not only the first.
                        dbContext.SiteContext.ArcWebs.RemoveRange(dbContext.SiteContext.ArcWebs.Where(m => m.PID == webPID));
                       tran.IsSuccess = true;
                    }
                    catch(Exception)
                    {
                        throw;
                    }
                    
                }
            }
        }

        /// <summary>
        /// Returns the version rows for one item, filtered by item id, list Guid and list PID;
        /// unlike the other queries it opens no transaction wrapper.
        /// </summary>
        public IEnumerable<ArcFileVersion> QueryFileVersions(Guid listId,long listPId,int listItemId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                // All three keys must match, so passing a stale list PID returns an empty list
                // instead of versions stored under a newer PID.
                return dbContext.ListContext.ArcFileVersions.Where(m => m.ListItemId == listItemId && m.ListId == listId&&m.ListPId == listPId).ToList<ArcFileVersion>();
            }
        }

        private void DeleteWebRoleAssignment(long pID)
        {
            
        }

        /// <summary>
        /// Queues removal of the web's role definitions, matched by WebPId, in the web-level store.
        /// </summary>
        private void DeleteWebRoleDefinition(long webPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.WebContext.ArcWebRoleDefinitions.RemoveRange(dbContext.WebContext.ArcWebRoleDefinitions.Where(m => m.WebPId == webPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Removes the stored change-token rows of the web; after this, UpdateWebChangeToken has no
        /// row to update for that web PID.
        /// </summary>
        private void DeleteWebChangeToken(long webPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.WebContext.ArcWebChanges.RemoveRange(dbContext.WebContext.ArcWebChanges.Where(m => m.WebPId == webPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Queues removal of the web's group rows by WebPId in the web-level store.
        /// </summary>
        private void DeleteWebGroups(long webPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.WebContext.ArcWebGroups.RemoveRange(dbContext.WebContext.ArcWebGroups.Where(m => m.WebPId == webPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Queues removal of the web's user rows by WebPId in the web-level store.
        /// </summary>
        private void DeleteWebUsers(long webPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.WebContext.ArcWebUsers.RemoveRange(dbContext.WebContext.ArcWebUsers.Where(m => m.WebPId == webPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Queues removal of the web's folder rows by WebPId in the web-level store.
        /// </summary>
        private void DeleteWebFolders(long webPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.WebContext.ArcWebFolders.RemoveRange(dbContext.WebContext.ArcWebFolders.Where(m => m.WebPId == webPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Queues removal of the web's available content types by WebPId.
        /// </summary>
        private void DeleteWebAvailableContentType(long webPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.WebContext.ArcWebAvailableContentTypes.RemoveRange(dbContext.WebContext.ArcWebAvailableContentTypes.Where(m => m.WebPId == webPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Queues removal of the web's own field definitions by WebPId.
        /// </summary>
        private void DeleteWebFields(long webPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.WebContext.ArcWebFields.RemoveRange(dbContext.WebContext.ArcWebFields.Where(m => m.WebPId == webPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Queues removal of the web's content-type rows by WebPId; this is the first table touched
        /// by DeleteWebMetaData after the web row.
        /// </summary>
        private void DeleteWebContentType(long webPID)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        dbContext.WebContext.ArcWebContentTypes.RemoveRange(dbContext.WebContext.ArcWebContentTypes.Where(m => m.WebPId == webPID));
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Returns every incomplete-file record from the web-level store, materialized before the
        /// context closes.
        /// </summary>
        public IEnumerable<ArcFileIncomplete> QueryFileInCompleted()
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    tran.IsSuccess = true;
                    return dbContext.WebContext.ArcFileIncomplete.Select(m => m).ToList<ArcFileIncomplete>();
                }
            }
        }

        /// <summary>
        /// Returns every incomplete-list record; the DbSet is named ArcListFailed but holds
        /// ArcListIncomplete rows.
        /// </summary>
        public IEnumerable<ArcListIncomplete> QueryListIncompleted()
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    tran.IsSuccess = true;
                    return dbContext.WebContext.ArcListFailed.Select(m => m).ToList<ArcListIncomplete>();
                }
            }
        }

        /// <summary>
        /// Collects failed-item records across all lists, since each list keeps them in its own
        /// store; with no lists the result is an empty list.
        /// </summary>
        public IEnumerable<ArcListItemIncomplete> QueryListItemIncompleted()
        {
            var ret = new List<ArcListItemIncomplete>();
            // The foreach body is the using block itself: one list context is opened, read and
            // disposed per list before the next one.
            foreach (var list in QueryAllLists())
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(list.Id))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    tran.IsSuccess = true;
                    // Each list's rows are materialized and appended, so the returned list keeps
                    // the order of QueryAllLists, then store order within a list.
                    ret.AddRange(dbContext.ListContext.ArcListItemFailed.Select(m => m).ToList<ArcListItemIncomplete>());
                }
            }
            // A concrete List is returned, so the caller can enumerate it after every context is
            // gone.
            return ret;
        }

        /// <summary>
        /// Finds a web by its URL text in the site-level store; returns null when no row's Url
        /// equals the string exactly.
        /// </summary>
        public ArcWeb QueryWeb(UriEx rootSite)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForSite(SharePointDbContextPool.Instance.RootSiteId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    tran.IsSuccess = true;
                    // The URL is turned into a plain string before the query, so the LINQ filter
                    // compares Url with a captured string value rather than calling into UriEx.
                    string site = rootSite.ToString();
                    return dbContext.SiteContext.ArcWebs.Where(m => m.Url == site).FirstOrDefault<ArcWeb>();
                }
            }
        }

        /// <summary>
        /// Finds a web by SharePoint Guid in the site-level store, or null if none; UpdateWebChild
        /// uses this to learn the web's current PID.
        /// </summary>
        public ArcWeb QueryWeb(Guid webId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForSite(SharePointDbContextPool.Instance.RootSiteId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    tran.IsSuccess = true;
                    return dbContext.SiteContext.ArcWebs.Where(m => m.Id == webId).FirstOrDefault<ArcWeb>();
                }
            }
        }

        /// <summary>
        /// Returns every stored web change token from the web-level store.
        /// </summary>
        public IEnumerable<ArcWebChangeToken> QueryWebChangeTokens()
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    tran.IsSuccess = true;
                    return dbContext.WebContext.ArcWebChanges.Select(m => m).ToList<ArcWebChangeToken>();
                }
            }
        }

        /// <summary>
        /// Returns every failed-web record from the site-level store, where ArcWebFailed lives, not
        /// the web-level store.
        /// </summary>
        public IEnumerable<ArcWebIncomplete> QueryWebIncompleted()
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForSite(SharePointDbContextPool.Instance.RootSiteId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    tran.IsSuccess = true;
                    return dbContext.SiteContext.ArcWebFailed.Select(m => m).ToList<ArcWebIncomplete>();
                }
            }
        }

        /// <summary>
        /// Returns the first list row with the given Guid from the web-level store, or null when
        /// there is none.
        /// </summary>
        public ArcList QueryList(Guid id)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    tran.IsSuccess = true;
                    return dbContext.WebContext.ArcLists.Where(m => m.Id == id).FirstOrDefault();
                }
            }
        }
       

        /// <summary>
        /// Stores one list item as two rows in the list's store: an ArcListItemData row holding the
        /// field values and the ArcListItem row passed in, both saved by a single SaveChanges.
        /// </summary>
        public void SaveListItemData(IArcList parentList,IArcListItem listItem, ArcListItem listItemForDb)
        {
            ArcListItemData dataItem;
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(parentList.Id))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        // listItem must also implement IArcListItemEx; otherwise the cast throws
                        // InvalidCastException and nothing is added.
                        IArcListItemEx listItemEx = (IArcListItemEx)listItem;
                        dataItem = new ArcListItemData
                            {
                                ListPId = parentList.PID,
                                ListId = parentList.Id,
                                ListItemId = listItem.Id,
                                FieldValues = listItemEx.FieldValues
                            };
                        // Only queued here; the insert happens at the SaveChanges below together
                        // with the item row.
                        dbContext.ListContext.ArcListItemDatas.Add(dataItem);

                        // After the data row has taken the values, the caller's item has its
                        // FieldValues cleared, so callers must not expect them to survive this
                        // call.
                        listItemEx.FieldValues = null; 
                        // The database item carries the file and folder paths copied from the
                        // source item's relative URLs.
                        listItemForDb.FileUrl = listItemEx.RelativeUrl;
                        listItemForDb.FileDirUrl = listItemEx.RelativeDirUrl;
                        dbContext.ListContext.ArcListItems.Add(listItemForDb);

                        // One save for both rows; if it throws, the exception propagates and
                        // IsSuccess stays unset.
                        dbContext.SaveChanges(true);
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }
        /// <summary>
        /// Returns the list's items whose FileSystemObjectType equals the given number, for example
        /// only items of one type such as folders or files, as the caller defines them.
        /// </summary>
        public IEnumerable<ArcListItem> QueryListItemByType(Guid parentListId, int fileSystemType)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(parentListId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        var ret = dbContext.ListContext.ArcListItems.Where(m => m.ParentListId == parentListId && m.FileSystemObjectType == fileSystemType).ToList();
                        tran.IsSuccess = true;
                        return ret;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Returns every item row whose ParentListId is the given Guid from that list's store.
        /// </summary>
        public IEnumerable<ArcListItem> QueryListItems(Guid listId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        var ret = dbContext.ListContext.ArcListItems.Where(m => m.ParentListId == listId).ToList();
                        tran.IsSuccess = true;
                        return ret;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Returns the single item with this id in the list, or null; matched by list Guid rather
        /// than PID.
        /// </summary>
        public ArcListItem QueryListItem(Guid listId,int listItemId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        var ret = dbContext.ListContext.ArcListItems.Where(m => m.ParentListId == listId &&m.Id == listItemId).FirstOrDefault();
                        tran.IsSuccess = true;
                        return ret;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Returns the attachment rows of one item, matched by list PID and item id in the list's
        /// store.
        /// </summary>
        public IEnumerable<ArcAttachment> QueryAttachments(Guid listId, long listPId, int id)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        var ret = dbContext.ListContext.ArcAttachments.Where(m => m.ListPId == listPId &&m.ListItemId==id).ToList<ArcAttachment>();
                        tran.IsSuccess = true;
                        return ret;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Returns the file rows of one item, matched by list PID and item id; versions are read
        /// separately through QueryFileVersions.
        /// </summary>
        public IEnumerable<ArcFile> QueryFiles(Guid listId, long listPId, int id)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        var ret = dbContext.ListContext.ArcFiles.Where(m => m.ListPId == listPId &&m.ListItemId==id).ToList<ArcFile>();
                        tran.IsSuccess = true;
                        return ret;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// When a web has been stored again under a new PID, moves every child row that still
        /// points at the old PID onto the new one and returns the current web row. Returns null
        /// when the web Guid is not stored.
        /// </summary>
        public ArcWeb UpdateWebChild(IArcWeb web, long webOldPId)
        {
            ArcWeb webInDb = QueryWeb(web.Id);
            if (webInDb != null)
            {
                // Nothing to move when the PID did not change, for example old 7 and stored 7.
                if (webInDb.PID == webOldPId)
                {
                    return webInDb;
                }
                // Each table is updated in its own transaction; with old PID 5 and stored PID 12,
                // every row with WebPId 5 in these tables and ParentWebPId 5 in ArcList becomes
                // 12. A failure midway leaves the earlier tables already moved.
                UpdateArcWebAvailableContentType(webInDb.PID, webOldPId);
                UpdateArcWebAvailableField(webInDb.PID, webOldPId);
                UpdateArcWebContentTypeCollection(webInDb.PID, webOldPId);
                UpdateArcWebFields(webInDb.PID, webOldPId);
                UpdateArcWebFolder(webInDb.PID, webOldPId);
                UpdateArcWebGroup(webInDb.PID, webOldPId);
                UpdateArcWebRoleDefinition(webInDb.PID, webOldPId);
                UpdateArcWebUserCollection(webInDb.PID, webOldPId);
                UpdateArcLists(webInDb.PID, webOldPId);
                UpdateArcChangeToken(webInDb.PID, webOldPId);
                UpdateArcWebIncomplete(webInDb.PID, webOldPId);
            }
    
            // Returns the row read before the updates; the updates only touched child tables, so
            // its PID is still current.
            return webInDb;
        }
        // update web pid for common retlation
        private int UpdateWebPid(string tableName, string columnName, long newPId, long oldPId)
        {
            int ret = 0;
            // ArcWebIncomplete lives in the site-level store and every other table here in the
            // web-level store, so the table name picks the context; the cast gives both branches
            // of the conditional one common type.
            using (var dbContext = tableName == "ArcWebIncomplete" ? (ArcSharePointDbContextBase)SharePointDbContextPool.Instance.GetDbContextForSite(SharePointDbContextPool.Instance.RootSiteId) : SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        // Table and column names are written into the SQL text because parameters
                        // can only carry values; the old and new PIDs go in as parameters.
                        string updateSql = string.Format("update {0} set {1} = @newWebPId where {1}=@oldWebPId", tableName, columnName);
                        // The command runs on the connection behind the EF context, bypassing
                        // change tracking, so tracked entities of that context are not refreshed
                        // by it.
                        using (SQLiteCommand cmd = new SQLiteCommand(dbContext.Context.Database.Connection as SQLiteConnection))
                        {
                            cmd.CommandText = updateSql;
                            var param = new SQLiteParameter("newWebPId", System.Data.DbType.Int32) { Value = newPId };
                            cmd.Parameters.Add(param);
                            param = new SQLiteParameter("oldWebPId", System.Data.DbType.Int32) { Value = oldPId };
                            cmd.Parameters.Add(param);
                            ret = cmd.ExecuteNonQuery();
                        }
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        // IsSuccess is cleared explicitly before rethrowing; the exception still
                        // reaches the caller.
                        tran.IsSuccess = false;
                        throw;
                    }
                       
                }
            }
            // Number of rows the UPDATE changed, 0 when none held the old PID; the Update*
            // wrappers below ignore it.
            return ret;
        }
        /// <summary>
        /// Each wrapper below names one table for UpdateWebPid; only ArcWebIncomplete is routed to
        /// the site-level store.
        /// </summary>
        private void UpdateArcWebIncomplete(long pID, long webOldPId)
        {
            UpdateWebPid("ArcWebIncomplete", "WebPId", pID, webOldPId);
        }

        private void UpdateArcChangeToken(long pID, long webOldPId)
        {
            UpdateWebPid("ArcWebChangeToken", "WebPId", pID, webOldPId);
        }

        /// <summary>
        /// ArcList refers to its web through ParentWebPId rather than WebPId, so the column name
        /// differs from the other tables.
        /// </summary>
        private void UpdateArcLists(long pID, long webOldPId)
        {
            UpdateWebPid("ArcList", "ParentWebPId", pID, webOldPId);
        }

        private void UpdateArcWebUserCollection(long pID, long webOldPId)
        {
            UpdateWebPid("ArcWebUserCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebRoleDefinition(long pID, long webOldPId)
        {
            UpdateWebPid("ArcWebRoleDefinitionCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebGroup(long pID, long webOldPId)
        {
            UpdateWebPid("ArcWebGroupCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebFolder(long pID, long webOldPId)
        {
            UpdateWebPid("ArcWebFolderCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebFields(long pID, long webOldPId)
        {
            UpdateWebPid("ArcWebFieldsCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebContentTypeCollection(long pID, long webOldPId)
        {
            UpdateWebPid("ArcWebContentTypeCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebAvailableField(long pID, long webOldPId)
        {
            UpdateWebPid("ArcWebAvailableFieldCollection", "WebPId", pID, webOldPId);
        }

        private void UpdateArcWebAvailableContentType(long pID, long webOldPId)
        {
            UpdateWebPid("ArcWebAvailableContentTypeCollection", "WebPId", pID, webOldPId);
        }

        /// <summary>
        /// Moves a list's child rows from an old list PID to the PID now stored for the list's Guid
        /// and returns the stored list row. Precondition: the list must already be present in the
        /// web-level store.
        /// </summary>
        public ArcList UpdateListChildrenPid(Guid listId, long listOldPId)
        {
            ArcList listInDb = QueryList(listId);
            // Same PID means the rows already point at the right list, so nothing is rewritten.
            if (listInDb.PID == listOldPId)
                return listInDb;
            // Example: list re-stored with PID 40 while its items still carry 33; every step below
            // rewrites 33 to 40 in one table.
            long newPId = listInDb.PID;
            UpdateListPIdForListItem(listId, newPId, listOldPId);
            UpdateListPIdForListItemData(listId, newPId, listOldPId);
            UpdateListPIdForAttachment(listId, newPId, listOldPId);
            UpdateListPIdForFile(listId, newPId, listOldPId);
            UpdateListPIdForFileVersion(listId, newPId, listOldPId);
            // The incomplete-list record sits in the web-level store, so this step uses a
            // different context from the list-store updates before it.
            UpdateListPIdForListIncomplete(listId, newPId, listOldPId);
            return listInDb;
        }

        /// <summary>
        /// Rewrites ListPId in ArcListIncomplete from old to new; listId is not used in the SQL, so
        /// every row with the old PID is changed.
        /// </summary>
        private void UpdateListPIdForListIncomplete(Guid listId, long newListPId, long listOldPId)
        {
            using (var dbContext =  SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        string updateSql = "update ArcListIncomplete set ListPId = @newListPid where ListPId=@oldListPid";
                        ExcuteWithCommand(dbContext.WebContext.Database, updateSql, newListPId, listOldPId);
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Rewrites ListPId for file versions in the list's own store, chosen by the list Guid.
        /// </summary>
        private void UpdateListPIdForFileVersion(Guid listId, long newListPId, long listOldPId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        string updateSql = "update ArcFileVersion set ListPId = @newListPid where ListPId=@oldListPid";
                        ExcuteWithCommand(dbContext.ListContext.Database, updateSql, newListPId, listOldPId);
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        private int ExcuteWithCommand(System.Data.Entity.Database database, string sql, long newListPId, long listOldPId)
        {
            using (System.Data.SQLite.SQLiteCommand cmd = new SQLiteCommand(database.Connection as SQLiteConnection))
            {
                cmd.CommandText = sql;
                // Parameter names are given without the at sign and must match the placeholder
                // names in the SQL text for the values to bind.
                var param = new SQLiteParameter("newListPid", System.Data.DbType.Int32){Value = newListPId };
                cmd.Parameters.Add(param);
                param = new SQLiteParameter("oldListPid", System.Data.DbType.Int32){ Value = listOldPId };
                cmd.Parameters.Add(param);

                // ExecuteNonQuery reports rows changed; 0 means no row held the old PID.
                var res= cmd.ExecuteNonQuery();
                return res;
            }
        }
        /// <summary>
        /// Rewrites ListPId for file rows in the list store.
        /// </summary>
        private void UpdateListPIdForFile(Guid listId, long newListPId, long listOldPId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        string updateSql = "update ArcFile set ListPId = @newListPid where ListPId=@oldListPid";
                        ExcuteWithCommand(dbContext.ListContext.Database, updateSql, newListPId, listOldPId);
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Rewrites ListPId for attachment rows in the list store.
        /// </summary>
        private void UpdateListPIdForAttachment(Guid listId, long newListPId, long listOldPId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        string updateSql = "update ArcAttachment set ListPId = @newListPid where ListPId=@oldListPid";
                        ExcuteWithCommand(dbContext.ListContext.Database, updateSql, newListPId, listOldPId);
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Rewrites ListPId for item field-data rows in the list store.
        /// </summary>
        private void UpdateListPIdForListItemData(Guid listId, long newListPId, long listOldPId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        string updateSql = "update ArcListItemData set ListPId = @newListPid where ListPId=@oldListPid";
                        ExcuteWithCommand(dbContext.ListContext.Database, updateSql, newListPId, listOldPId);
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Item rows use ParentListPId for the list reference, so this SQL names that column
        /// instead of ListPId.
        /// </summary>
        private void UpdateListPIdForListItem(Guid listId, long newListPId, long listOldPId)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    try
                    {
                        string updateSql = "update ArcListItem set ParentListPId = @newListPid where ParentListPId=@oldListPid";
                        ExcuteWithCommand(dbContext.ListContext.Database, updateSql, newListPId, listOldPId);
                        tran.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
        }

        /// <summary>
        /// Removes the first failed-web record whose SiteUrl equals webUrl from the site-level
        /// store; other records with the same URL stay.
        /// </summary>
        public void DeleteWebIncomplete(string webUrl)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForSite(SharePointDbContextPool.Instance.RootSiteId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    ArcWebIncomplete webInDb = dbContext.SiteContext.ArcWebFailed.Where(m => m.SiteUrl == webUrl).FirstOrDefault();
                    if (webInDb !=null)
                        dbContext.SiteContext.ArcWebFailed.Remove(webInDb);
                    // Saved even when nothing was found, which is then a no-op.
                    dbContext.SaveChanges(true);
                    tran.IsSuccess = true;
                   
                }
            }
        }

        /// <summary>
        /// Removes the failed-list record for a list Guid from the web-level store and, when
        /// requested, every failed-item record of that list from its own store.
        /// </summary>
        public void DeleteListIncomplete(Guid id, bool isDeleteListItemIncomplete = false)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    ArcListIncomplete listInDb = dbContext.WebContext.ArcListFailed.Where(m => m.ListId == id).FirstOrDefault();
                    if (listInDb !=null)
                         dbContext.WebContext.ArcListFailed.Remove(listInDb); 
                    // The list store is opened inside the web-store transaction but saved on its
                    // own context, so its removals are independent of the outer save.
                    if (isDeleteListItemIncomplete)
                    {
                        using (var listDbContext = SharePointDbContextPool.Instance.GetDbContextForList(id))
                        {
                            var listItemsInDb = listDbContext.ListContext.ArcListItemFailed.Where(m => m.ListId == id);
                            listDbContext.ListContext.ArcListItemFailed.RemoveRange(listItemsInDb);
                            // Failed-item rows are saved before the failed-list row; if the later
                            // save throws, the item records are already gone.
                            listDbContext.SaveChanges(true);
                        }
                    }
                    // Persists the removal of the failed-list row, or nothing when none matched.
                    dbContext.SaveChanges(true);
                    tran.IsSuccess = true;
                }
            }
        }
        /// <summary>
        /// Clears failed-list records for every list whose ParentWebId is the web Guid, optionally
        /// with their failed-item records.
        /// </summary>
        public void DeleteListOfWebIncomplete(Guid webId,bool isDeleteItems)
        {
            IEnumerable<ArcList> lists;
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    // This query is deferred; it is run by the foreach below while this web
                    // context is still open.
                    lists = dbContext.WebContext.ArcLists.Where(m => m.ParentWebId == webId);
                    
                    foreach(ArcList list in lists)
                    {
                        // Each call opens its own web context and transaction, separate from the
                        // one held here.
                        DeleteListIncomplete(list.Id, isDeleteItems);
                    }
                    tran.IsSuccess = true;
                }
            }
        }

        /// <summary>
        /// Removes the first failed-item record for the given list and item from the list's store.
        /// </summary>
        public void DeleteListItemInCompleted(Guid listId,int listItemId)
        {
            using (var dbContext=SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    // FirstOrDefault removes at most one record per call even if duplicates exist.
                    var itemInDb = dbContext.ListContext.ArcListItemFailed.Where(m => m.ListId == listId &&m.ListItemId == listItemId).FirstOrDefault();
                    if (itemInDb !=null)
                        dbContext.ListContext.ArcListItemFailed.Remove(itemInDb);
                    dbContext.SaveChanges(true);
                    tran.IsSuccess = true;
                }
            }
        }

        /// <summary>
        /// Removes all incomplete-file records of one item from the web-level store, unlike the
        /// item variant above which removes only the first.
        /// </summary>
        public void DeleteFileInComplete(Guid listId, int listItemId)
        {
            using(var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran=dbContext.UsingTransaction())
                {
                    // Both list Guid and item id must match; RemoveRange takes every matching row.
                    var fileInDb = dbContext.WebContext.ArcFileIncomplete.Where(m => m.ListId == listId &&m.ListItemId == listItemId);
                    dbContext.WebContext.ArcFileIncomplete.RemoveRange(fileInDb);
                    dbContext.SaveChanges(true);
                    tran.IsSuccess = true;
                }
            }
        }

        /// <summary>
        /// Sets the stored change token of the web found by root URL; if the web or its token row
        /// is missing nothing is written, and no new token row is created.
        /// </summary>
        public void UpdateWebChangeToken(UriEx rootSiteUrl, string webChangeToken)
        {
             using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    string siteUrl = rootSiteUrl.ToString();
                    // QueryWeb opens its own site-level context to find the web's PID, since webs
                    // are not held in this web-level store.
                    ArcWeb webInDb = QueryWeb(rootSiteUrl);
                    if (webInDb != null)
                    {
                        // The token row is linked by the web's PID, so tokens moved by
                        // UpdateWebChild are found here after a PID change.
                        ArcWebChangeToken changeTInDb = dbContext.WebContext.ArcWebChanges.Where(m => m.WebPId == webInDb.PID).FirstOrDefault();
                        if (changeTInDb != null)
                        {
                            // Only the first token row for the PID is updated.
                            changeTInDb.StringValue = webChangeToken;
                            dbContext.SaveChanges(true);
                        }
                    }
                    tran.IsSuccess = true;
                }
            }

        }

        /// <summary>
        /// Overwrites stored change tokens in bulk from a map of web Guid to token text, all saved
        /// in one SaveChanges.
        /// </summary>
        public void UpdateWebsChangeToken(Dictionary<Guid, string> websChangeToken)
        {
            using (var dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tran = dbContext.UsingTransaction())
                {
                    // Every token row is loaded and tracked; rows are matched to the map by WebId,
                    // the Guid, not by PID.
                    var changeTokenInDb = dbContext.WebContext.ArcWebChanges.Select(m => m);
                    foreach(ArcWebChangeToken changeTInDb in changeTokenInDb)
                    {
                        string token;
                        // Rows whose web is not in the map keep their old token, and map entries
                        // with no row are ignored.
                        if (websChangeToken.TryGetValue(changeTInDb.WebId, out token))
                        {
                            changeTInDb.StringValue = token;
                        }
                    }
                    // A single save covers all changed rows; with an empty map it saves nothing.
                    dbContext.SaveChanges(true);
                    tran.IsSuccess = true;
                }
            }
        }
       
    }
}
