/*
 * Runs an incremental SharePoint backup on top of the full backup workflow, swapping in
 * incremental web, list and item services and pruning the database before the tree is walked. Once
 * the selection tree is built, it primes IncrementCache and compares the selected webs and lists
 * against the stored ones. It reports plan additions and removals to the cache, then deletes
 * stored webs, lists and items that left the plan or appear as deletions in the change records.
 * During the walk, the overrides ask IncrementCache whether to skip unchanged or deleted webs and
 * lists, and set the shared OldListInDb before each list. After the walk, the change tokens
 * collected in the cache are written back to the database.
 */
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Service;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Util.Tree;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Protect
{
    /// <summary>
    /// Incremental variant of the full backup workflow: it keeps the base traversal and overrides
    /// the hooks that decide what to skip and what to purge from the database first.
    /// </summary>
    public class IncrementBackup : FullBackupWorkFlow
    {
        #region Property
        /// <summary>
        /// One data-access instance serves every incremental read and deletion in this workflow.
        /// </summary>
        DataAccessForIncrement DbAccessForIncrement = new DataAccessForIncrement();
        #endregion

        public IncrementBackup(string userName, string password, string rootFolder) : base(userName, password, rootFolder)
        {

        }
        /// <summary>
        /// The base services are replaced so per-web, per-list and per-item handling consults
        /// IncrementCache; the item service also needs RootFolder.
        /// </summary>
        protected override void InitService(UriEx site)
        {
            ArcWebService = new ArcWebServiceForIncrement(site);
            ArcListService = new ArcListServiceForIncrement(site);
            ArcListItemService = new ArcListItemServiceForIncrement(site, RootFolder);
        }
        /// <summary>
        /// Runs once the selection tree exists, because both cache initialization and the plan
        /// comparison read SharePointTreeWithSelect; all deletions here happen before any web is
        /// backed up.
        /// </summary>
        protected override void AfterCreateTree(UriEx site)
        {
            base.AfterCreateTree(site);
            // The cache must be initialized before IsWebNeedDeal and IsListNeedDeal are queried
            // below.
            BeforeDoBackup(site);

            var webs = DbAccessForIncrement.QueryAllWebs();
            // Stored webs are indexed by URL for the plan comparison and by Id for matching
            // deleted-web change records.
            Dictionary<UriEx, ArcWeb> oldWebDic = CollectionUtil.Dic_ConvertToDictionary(
                webs, w => new UriEx(w.Url));
            var oldWebIdDic = CollectionUtil.Dic_ConvertToDictionary(webs, w => w.Id);
            var lists = DbAccessForIncrement.QueryAllLists();
            Dictionary<Guid, ArcList> oldListDic = CollectionUtil.Dic_ConvertToDictionary(
               lists, l => l.Id);
            // Lookup sets of stored web URLs and stored list Ids, used to classify what the tree
            // holds now.
            var oldWebHashs = CollectionUtil.Hash_ConvertToHash(webs, m => new UriEx(m.Url));
            var oldListHashs = CollectionUtil.Hash_ConvertToHash(lists, m => m.Id);

            // querty current web and list from tree
            var webHashesInTree = new HashSet<UriEx>();
            var webDicForTree = new Dictionary<UriEx, IArcWeb>();
            var listDic2WebInTree = new Dictionary<Guid, IArcWeb>();

            // Depth-first walk that collects every web in the selection tree by URL and every list
            // with its parent web; Dictionary.Add throws if the same URL or list Id occurs twice.
            SharePointTreeWithSelect.DFS((node, level) =>
            {
                if (node.Data.ClientObject is IArcWeb)
                {
                    webHashesInTree.Add(((IArcWeb)node.Data.ClientObject).Url);
                    webDicForTree.Add(((IArcWeb)node.Data.ClientObject).Url,(IArcWeb)node.Data.ClientObject);
                }
                else if (node.Data.ClientObject is IArcList)
                {
                    // The parent node is expected to hold a web; if it holds anything else, the as
                    // cast stores null for this list.
                    var parentWeb = node.ParentNode.Data.ClientObject as IArcWeb;
                    listDic2WebInTree.Add(((IArcList)node.Data.ClientObject).Id, parentWeb);
                }
            });

            var webHashAddedInPlan = new HashSet<UriEx>();
            var webHashChanged = new HashSet<UriEx>();
            var webHashDeleted = new HashSet<UriEx>();
            // A tree web already stored under its URL counts as changed; a new URL still counts as
            // changed when the cache says it needs handling, and otherwise counts as added to the
            // plan.
            foreach (var webHash in webHashesInTree)
            {
                var web = webDicForTree[webHash];
                if (oldWebHashs.Contains(webHash))
                {
                    webHashChanged.Add(webHash);
                    continue;
                }

                ChangeReason incompletedResult;
                if (IncrementCache.Instance.IsWebNeedDeal(web.Id, web.Url, false, out incompletedResult))
                {
                    webHashChanged.Add(webHash);
                }
                else
                {
                    webHashAddedInPlan.Add(webHash);
                }
            }
            // A stored web whose URL was not matched counts as removed from the plan. Example: the
            // database holds A and B and the tree holds A and C; A is changed, C is added or
            // changed, and B is deleted.
            foreach (var webHash in oldWebHashs)
            {
                if (webHashAddedInPlan.Contains(webHash) || webHashChanged.Contains(webHash)) continue;
                webHashDeleted.Add(webHash);
            }
            // Tells the cache which webs entered or left the plan.
            IncrementCache.Instance.SetWebPlanChanged(webHashAddedInPlan, webHashDeleted);

            var listGuidsAddedInPlan = new HashSet<Guid>();
            var listGuidsChanged = new HashSet<Guid>();
            var listGuidsDeleted = new HashSet<Guid>();
            // Same classification for lists, keyed by list Id instead of URL.
            foreach (var kv in listDic2WebInTree)
            {
                if (oldListHashs.Contains(kv.Key))
                {
                    listGuidsChanged.Add(kv.Key);
                    continue;
                }

                ChangeReason incompletedResult;
                if (IncrementCache.Instance.IsListNeedDeal(kv.Key, false, out incompletedResult))
                {
                    listGuidsChanged.Add(kv.Key);
                }
                else
                {
                    listGuidsAddedInPlan.Add(kv.Key);
                }
            }
            // Stored lists whose Id was not met in the selection tree count as removed from the
            // plan.
            foreach (var listGuid in oldListHashs)
            {
                if (listGuidsAddedInPlan.Contains(listGuid) || listGuidsChanged.Contains(listGuid)) continue;
                listGuidsDeleted.Add(listGuid);
            }
            IncrementCache.Instance.SetListPlanChanged(listGuidsAddedInPlan, listGuidsDeleted);

            // Deletions taken from the change records; they are applied after the plan-based
            // deletions below.
            var webGuidsDeleted = WebChanges.Instance.GetDeletedItems();
            var listGuidsDeletedFromChange = ListChanges.Instance.GetDeletedItems();
            var listItemDeletedFromChange = ItemChanges.Instance.GetDeletedItems();

            // delete by guids Hash
            // delete web
            if (webHashDeleted.Count > 0)
            {
                LogFactory.LogInstance.WriteInfo("Start delete webs for plan changed.", "Total count [{0}]", webHashDeleted.Count);
                // Each URL here was taken from the stored webs, so it is looked up in the same URL
                // index.
                foreach (var webHash in webHashDeleted)
                {
                    var webInDb = oldWebDic[webHash];
                    DeleteWeb(oldWebDic[webHash]);
                }
            }

            // delete web
            if (webGuidsDeleted.Count() > 0)
            {
                // A deleted-web change is applied only when its Id is stored and that web was not
                // already deleted by URL above; otherwise it is logged and skipped.
                foreach (var guidInRecord in webGuidsDeleted)
                {
                    ArcWeb webInDb;
                    // deleted before when compare hash
                    if (oldWebIdDic.TryGetValue(guidInRecord, out webInDb) && !webHashDeleted.Contains(webInDb.Url))
                    {
                        DeleteWeb(webInDb);
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteInfo("[Inc][Change][Skip] delete web for changed.", "[{0}]", guidInRecord);
                    }
                }
            }

            // delete list
            if (listGuidsDeleted.Count > 0)
            {
                LogFactory.LogInstance.WriteInfo("Start delete lists for plan changed.", "Total count [{0}]", listGuidsDeleted.Count);
                // Each Id here came from the stored lists, so it is looked up in the same Id
                // index.
                foreach (var guid in listGuidsDeleted)
                {
                    var listInDb = oldListDic[guid];
                    DeleteList(listInDb);
                }
            }
            // delete list
            if (listGuidsDeletedFromChange.Count() > 0)
            {
                // Mirrors the web case: the list is deleted only when it is stored and was not
                // already removed by the plan comparison.
                foreach (var guidInRecord in listGuidsDeletedFromChange)
                {
                    ArcList listInDb;
                    // deleted before when compare hash
                    if (!(!listGuidsDeleted.Contains(guidInRecord) && oldListDic.TryGetValue(guidInRecord, out listInDb)))
                    {
                        LogFactory.LogInstance.WriteInfo("[Inc][Change][Skip] delete list for changed.", "[{0}]", guidInRecord);
                        continue;
                    }

                    DeleteList(listInDb);
                }
            }

            // delete item from change
            if (listItemDeletedFromChange.Count > 0)
            {
                // Each entry pairs a list Id with its deleted-item changes; lists already deleted
                // by the plan or not stored are skipped.
                foreach (var itemKv in listItemDeletedFromChange)
                {
                    ArcList listInDb;
                    // deleted before when compare hash
                    if (listGuidsDeleted.Contains(itemKv.Key) || !oldListDic.TryGetValue(itemKv.Key, out listInDb)) continue;
                    // All stored items of the list are loaded once and indexed by Id and by parent
                    // folder Id, so folder descendants resolve without further queries.
                    var dbItems = DbAccessForIncrement.QueryListItems(listInDb.Id);
                    var dbItems_dicItemId = CollectionUtil.Dic_ConvertToDictionary(dbItems, m => m.Id);
                    var folderId2Childs = new Dictionary<int, List<ArcListItem>>();
                    foreach (var item in dbItems)
                    {
                        var folderId = item.FolderPId;
                        List<ArcListItem> childs;
                        if (!folderId2Childs.TryGetValue(folderId, out childs))
                        {
                            childs = new List<ArcListItem>();
                            folderId2Childs.Add(folderId, childs);
                        }
                        childs.Add(item);
                    }
                    // A set, so an item reached both directly and as a child of a deleted folder
                    // is deleted only once.
                    var deleteIds = new HashSet<int>();
                    foreach (var change in itemKv.Value)
                    {
                        // For a deleted folder every stored descendant is added; for a file or an
                        // Id not stored, GetSubListItems returns nothing and only the change's key
                        // is added.
                        var changeItem = change.Value.Change as ChangeItem;
                        var subItems = GetSubListItems(changeItem.ItemId, dbItems_dicItemId, folderId2Childs);
                        // add self
                        if (!deleteIds.Contains(change.Key)) deleteIds.Add(change.Key);
                        // add child if has
                        foreach (var subItem in subItems) if (!deleteIds.Contains(subItem.Id)) deleteIds.Add(subItem.Id);
                    }
                    foreach (var itemIdToDelete in deleteIds)
                    {
                        DeleteItem(listInDb, itemIdToDelete);
                    }
                }
            }
        }

        /// <summary>
        /// Collects all stored descendants of a folder item: its direct children (items whose
        /// FolderPId equals the folder's Id), then each child's own descendants. Example: folder 5
        /// holds 7 and 8 and folder 7 holds 9; the result is 7, 8, 9. An unknown Id, a non-folder
        /// item or a folder without children yields an empty list. Recursion depth equals the
        /// folder nesting depth.
        /// </summary>
        private List<ArcListItem> GetSubListItems(
            int itemId, Dictionary<int, ArcListItem> listItemId2ListItems,
            Dictionary<int, List<ArcListItem>> folderId2Childs)
        {
            ArcListItem item;
            var result = new List<ArcListItem>();
            if (listItemId2ListItems.TryGetValue(itemId, out item))
            {
                if (item.FileSystemObjectType == (int)FileSystemObjectType.Folder)
                {
                    List<ArcListItem> childs;
                    if (folderId2Childs.TryGetValue(itemId, out childs))
                    {
                        result.AddRange(childs);
                        foreach (var child in childs)
                        {
                            result.AddRange(GetSubListItems(child.Id, listItemId2ListItems, folderId2Childs));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Fills IncrementCache from the site and the selection tree; every cache query in this
        /// class relies on this having run.
        /// </summary>
        protected void BeforeDoBackup(UriEx site)
        {
            LogFactory.LogInstance.WriteInfo("Getting incompleted information and changes start.");
            IncrementCache.Instance.Init(site, SharePointTreeWithSelect);
            IncrementCache.Instance.InitByTree(SharePointTreeWithSelect);
            LogFactory.LogInstance.WriteInfo("Getting incompleted information and changes end.");
        }

        /// <summary>
        /// The base writes the backup results first; then the change tokens gathered by
        /// IncrementCache are stored on the webs.
        /// </summary>
        protected override void UpdateDB()
        {
            base.UpdateDB();
            // update sitechangetoken
            DbAccessForIncrement.UpdateWebsChangeToken(IncrementCache.Instance.SiteToChangeToken);
        }

        /// <summary>
        /// delete complete info in arc_web table
        /// </summary>
        /// <param name="webInDb"></param>
        private void DeleteWeb(ArcWeb webInDb)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("[Inc][delete] web [{0}][{1}][{2}] deleted", webInDb.Url, webInDb.Title, webInDb.Id));
            try
            {
                // Removes the web's incomplete records by URL, its lists' incomplete records by
                // web Id, and its metadata by PID, in that order; any exception reaches the
                // caller.
                DbAccessForIncrement.DeleteWebIncomplete(webInDb.Url);
                DbAccessForIncrement.DeleteListOfWebIncomplete(webInDb.Id, true);
                DbAccessForIncrement.DeleteWebMetaData(webInDb.PID, true);
            }
            catch (Exception e)
            {
                throw;
            }
        }

        #region override FullBackupWorkFlow

        /// <summary>
        /// A site is skipped only when it is already stored and the cache marks its Id for
        /// deletion; a site with no stored record is always processed.
        /// </summary>
        protected override bool DoBackupForEachSiteBefore(UriEx site, bool isRootSite, IArcWeb parentWeb, SelectType selectType = SelectType.None)
        {
            // get db web 
            var dbWeb = DbAccessForIncrement.QueryWeb(site);
            // exist in db and deleted or failed in last backup, delete it
            if (dbWeb != null)
            {
                if (IncrementCache.Instance.IsWebNeedDeleted(dbWeb.Id))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The item service is reset and the shared OldListInDb values are set before the skip
        /// checks, so they describe the current list even when it is skipped. A list is enumerated
        /// only when it is not deleted and the cache reports a change or failure for it.
        /// </summary>
        protected override bool BeforeEnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            //ArcListItemService_Init
            ((ArcListItemServiceForIncrement)ArcListItemService).Init();

            //ArcService_Init
            var dbList = DbAccessForIncrement.QueryList(list.Id);
            // OldListInDb is set through the type names, so it is state shared by all instances
            // and is overwritten for every list.
            ArcListServiceForIncrement.OldListInDb = dbList;
            ArcListItemServiceForIncrement.OldListInDb = dbList;

            if (IncrementCache.Instance.IsListDeleted(list.Id))
            {
                return false;
            }
            if (!IncrementCache.Instance.IsListHasAnyChangedOrFailed(list.Id, web.Id, web.Url, true))
            {
                LogFactory.LogInstance.WriteInfo(string.Format("List [{0}][{1}] in web [{2}] no changes and incompleted.", list.Title, list.Id, web.Url));
                return false;
            }

            return true;
        }
        /// <summary>
        /// Init runs again after the base handling so item-service state from this list does not
        /// carry into the next one.
        /// </summary>
        protected override void AfterEnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            base.AfterEnumList(web, parentWebSelectType, list);
            //ArcListItemService_Done
            ((ArcListItemServiceForIncrement)ArcListItemService).Init();
        }

        /// <summary>
        /// delete list metadata and incomplete info
        /// </summary>
        /// <param name="listInDb"></param>
        private void DeleteList(ArcList listInDb)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("[Inc][delete] list [{0}][{1}] deleted", listInDb.Title, listInDb.Id));
            try
            {
                // not include list item
                if (listInDb != null)
                {
                    //delete list metadata and incompleted
                    DbAccessForIncrement.DeleteListMetaData(listInDb.Id, listInDb.PID, true);
                    DbAccessForIncrement.DeleteListIncomplete(listInDb.Id, true);
                }
            }
            catch (Exception e)
            {
                throw;
            }
        }
        /// <summary>
        /// delete item from item guids
        /// </summary>
        private void DeleteItem(ArcList listInDb, int itemId)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("[Inc][delete] item [{0}] of list [{1}][{2}] deleted", itemId, listInDb.Title, listInDb.Id));
            try
            {
                // Deletes the stored item by list Id, list PID and item Id, then its incomplete
                // record for the same list and item.
                DbAccessForIncrement.DeleteListItem(listInDb.Id, listInDb.PID, itemId);
                DbAccessForIncrement.DeleteListItemInCompleted(listInDb.Id, itemId);
            }
            catch (Exception e)
            {
                throw;
            }
        }
        #endregion
    }

    /// <summary>
    /// Incremental web service: only webs that IncrementCache flags are backed up again, and stored
    /// rows are relinked by PID.
    /// </summary>
    class ArcWebServiceForIncrement : DefaultArcWebServiceForBackup
    {
        DataAccessForIncrement DbAccess = new DataAccessForIncrement();
        DataConvertToDb _dataConvertToDb = new DataConvertToDb();

        public ArcWebServiceForIncrement(UriEx rootUrl) : base(rootUrl) { }

        /// <summary>
        /// Copies the stored PID onto the web, then, when the cache flags the web, clears stale
        /// records, lets the base service back it up and relinks the result; unflagged webs are
        /// only logged.
        /// </summary>
        public override void DoForWeb(IArcWeb web, bool isRootWeb, SelectType selectType)
        {
            // found pid in db
            var webInDb = DbAccess.QueryWeb(web.Id);
            if (webInDb != null) web.PID = webInDb.PID;

            ChangeReason Reason;
            if (IncrementCache.Instance.IsWebNeedDeal(web.Id, web.Url, true, out Reason))
            {

                LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Backup] web [{0}][{1}][{2}] need backup, start, reason:[{3}]", web.Title, web.Url, web.Id, Reason));
                try
                {
                    // For a stored web, incomplete records go when the reason carries the
                    // Incompleted flag and metadata goes unless the reason is an add. PID is then
                    // reset to 0 before the base backup runs.
                    if (webInDb != null)
                    {
                        // incompleted: 1.if url change? 2.if create failed? -> delete
                        if (ChangeReasonUtil.IsFlag(Reason, ChangeReason.Incompleted))
                        {
                            DbAccess.DeleteWebIncomplete(web.Url);
                        }
                        // delete meta data
                        if (!ChangeReasonUtil.IsAdd(Reason)) DbAccess.DeleteWebMetaData(webInDb.PID, false);
                        // not set pid, insert into db ,update pid
                        web.PID = 0;
                    }

                    // do backup for web
                    base.DoForWeb(web, isRootWeb, selectType);

                    // update db
                    if (webInDb != null)
                    {
                        // After the base backup, a stored web whose reason is not an add is linked
                        // under its previous PID through UpdateWebChild, and the web takes the PID
                        // of the returned record.
                        if (!ChangeReasonUtil.IsAdd(Reason))
                        {
                            var addedWeb = DbAccess.UpdateWebChild(web, webInDb.PID);
                            // if add new parent , set parent guid
                            web.PID = addedWeb.PID;
                            LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Update] web [{0}][{1}][{2}] change Pid from [{3}] to [{4}].", web.Title, web.Url, web.Id, webInDb.PID, addedWeb.PID));
                        }
                    }
                    LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Backup] web [{0}][{1}][{2}] need backup, end", web.Title, web.Url, web.Id));
                }
                catch (Exception e)
                {
                    throw;
                }
            }
            else
            {
                LogFactory.LogInstance.WriteDebug(string.Format("[Inc][Skip] web [{0}][{1}][{2}] skip, no changes.", web.Title, web.Url, web.Id));
            }
        }
    }
}
