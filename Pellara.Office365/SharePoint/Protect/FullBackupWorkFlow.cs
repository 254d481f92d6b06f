/*
 * Backs up one SharePoint site collection. It first builds a tree of webs and lists and filters it
 * by the user's selection, then walks the selected webs, lists and items through the base
 * traversal, reporting each step to ProgressManager. Lists are queued on a list task manager, and
 * item work queues file downloads on a second task manager; when the list phase signals it is
 * finished, UpdateDB runs and the download phase begins. List and file counters are static, so
 * they are shared across threads and instances, and they are changed through Interlocked on the
 * worker paths. Each instance supports one DoBackup call, because its finally block disposes both
 * task managers and both wait events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Db;
using System.Data.SQLite;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.SharePoint.Util.Tree;
using Pellara.Office365.Util;
using Pellara.Office365.Exchange;
using System.Threading;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.Network.Model;
using Pellara.Office365.SharePoint.Network.Utils;

namespace Pellara.Office365.SharePoint.Protect
{
    using Exception = System.Exception;

    /// <summary>
    /// Overrides the base traversal hooks to add progress reporting and failure recording, and
    /// replaces selection checks with lookups in the filtered tree.
    /// </summary>
    public class FullBackupWorkFlow : BackupWorkFlow
    {
        /// <summary>
        /// Receives batches of lists from ForEachItems; DoBackup later gives it
        /// _listTaskManagerFinishedEvent as its finished handle.
        /// </summary>
        protected ITaskManager _listTaskManager { get; set; }
        /// <summary>
        /// Starts unsignalled; DoBackup hands it to the list task manager and waits on it before
        /// moving to the download phase.
        /// </summary>
        private AutoResetEvent _listTaskManagerFinishedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Passed to ArcListItemService.DoForListItem so each item can queue its file downloads;
        /// its thread count is changed only after the list phase completes.
        /// </summary>
        protected ITaskManager _downloadTaskManager { get; set; }
        private AutoResetEvent _downloadTaskManagerFinishedEvent = new AutoResetEvent(false);

        /// <summary>
        /// Built in CreateBackupTree; the GetXxxSelectType and IsWebInvalid overrides read it, so
        /// they fail if called before the tree exists.
        /// </summary>
        protected SharePointTreeWithSelect SharePointTreeWithSelect { get; set; }

        /// <summary>
        /// Must be set before DoBackup, because CreateBackupTree reads it and, when it is empty,
        /// adds the root web to this same collection.
        /// </summary>
        public SelectedItemCollection SelectedItems { get; set; }

        public ISharePointDbAccessForBackup DbAccess { get; set; }

        public String RootFolder { get; set; }

        /// <summary>
        /// Thread counts for both task managers come from CloudConfig, and both managers get an
        /// empty description string.
        /// </summary>
        public FullBackupWorkFlow( string userName, string password, String rootFolder)
            : base(userName, password)
        {
            RootFolder = rootFolder;
            DbAccess = new SharePointDbAccessForBackup();
            _listTaskManager = TaskManagerFactory.NewBackupSiteTaskManager(CloudConfig.Instance.SharepointListMaxThreadCount, "");
            _downloadTaskManager = TaskManagerFactory.NewDownloadTaskManager(CloudConfig.Instance.SharePointDownloadInitThreadCount, CloudConfig.Instance.SharePointDownloadMaxThreadCount, "");
        }


        /// <summary>
        /// True when every counted list failed or none succeeded. Example: total 5, failed 2,
        /// success 0 gives true; total 0, failed 0 also gives true. The counters are static, so the
        /// result covers every run in the process that shares them.
        /// </summary>
        public virtual bool IsAllListBackupFailed()
        {
            return m_BackupListTotalCount == m_BackupListFailedCount || m_BackupListSuccessCount == 0;
        }

        /// <summary>
        /// Binds the three services to the site; this must happen before traversal, since
        /// DoForListItem calls ArcListItemService directly.
        /// </summary>
        protected virtual void InitService(UriEx site)
        {
            ArcWebService = ServiceFactory.NewArcWebService(site);
            ArcListService = ServiceFactory.NewArcListService(site);
            ArcListItemService = ServiceFactory.NewArcListItemService(site, RootFolder);
        }

        /// <summary>
        /// Hook that runs after the filtered tree and list total exist but before any web is
        /// visited; it does nothing here.
        /// </summary>
        protected virtual void AfterCreateTree(UriEx site)
        {
        }

        /// <summary>
        /// Order matters: services are created, then the tree is built (which sets the list total),
        /// then the base traversal runs, then the method waits for the list phase, then the
        /// download phase, and finally reports the site collection result.
        /// </summary>
        public override void DoBackup(UriEx site)
        {
            ProgressManager.Instance.SiteCollectionStart(site);
            try
            {
                InitService(site);
                
                CreateBackupTree(site);

                // Returns without traversal or SiteCollectionEnd, but the finally block still
                // disposes the managers and events.
                if (m_BackupListTotalCount == 0)
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("!!!No list need to backup, so set backup job as failed!!!"));
                    return;
                }
                AfterCreateTree(site);
                    
                // Lists reach _listTaskManager as batches through the ForEachItems override, so
                // list work may still be running when this returns.
                base.DoBackup(site);

                // The finished handle is attached only after all list batches have been inserted
                // by the traversal.
                _listTaskManager.SetFinishedWaitHandle(_listTaskManagerFinishedEvent);
                // The callback runs UpdateDB before the download manager gets its finished handle
                // and its thread count is changed, so parent PIDs and change tokens are written
                // before the download phase is started.
                ProgressManager.Instance.WaitJobFinished(_downloadTaskManagerFinishedEvent, _listTaskManagerFinishedEvent, () =>
                {
                    UpdateDB();
                    _downloadTaskManager.SetFinishedWaitHandle(_downloadTaskManagerFinishedEvent);
                    ProgressManager.Instance.FileDownloadPhaseStart();
                    _downloadTaskManager.ChangeThreadCount();
                });
      
                ProgressManager.Instance.SiteCollectionEnd(site, m_BackupListTotalCount, m_BackupListSuccessCount, m_BackupListFailedCount);

                Pellara.Office365.SharePoint.Db.ContextManager.Instance.Output();

                // Empties every SQLite connection pool and then forces a collection and finalizer
                // run, so that pooled and unreferenced connections are closed before the method
                // ends.
                SQLiteConnection.ClearAllPools();
                LogFactory.LogInstance.WriteDebug("Start Gc");
                GC.Collect();
                GC.WaitForPendingFinalizers();
                LogFactory.LogInstance.WriteDebug("End Gc");
            }
            catch (Exception ex)
            {
                // Reports the counts reached so far, then rethrows so the caller still sees the
                // failure.
                ProgressManager.Instance.SiteCollectionFailed(site, m_BackupListTotalCount, m_BackupListSuccessCount, m_BackupListFailedCount, ex);
                throw;
            }
            finally
            {
                // Disposal here makes the instance unusable for a second DoBackup call.
                _listTaskManager.Dispose();
                _downloadTaskManager.Dispose();
                _listTaskManagerFinishedEvent.Dispose();
                _downloadTaskManagerFinishedEvent.Dispose();
            }
        }

        /// <summary>
        /// Fills in parent PIDs for stored webs, then records any new incremental-PID values as
        /// list change tokens, using a single pooled context.
        /// </summary>
        protected virtual void UpdateDB()
        {
            try
            {
                // The context is taken from the pool under the web key and returned or disposed
                // when the using block ends.
                using (var dbContext = SharePointDbContextPool.Instance.GetDbContext(SharePointDbContextPool.ListIdForWeb))
                {
                    // Correlated update: a row with parentwebid A takes the pid of the row whose
                    // id is A. Example: if row A has pid 7, its child gets parentwebpid 7. Rows
                    // with no matching parent row get NULL.
                    var sql = "update arcweb set parentwebpid = (select t.pid from arcweb t where arcweb.parentwebid = t.id)";
                    int result = dbContext.WebContext.Database.ExecuteSqlCommand(sql);
                    dbContext.SaveChanges(true);

                    // The first lambda supplies the change tokens already stored; the second
                    // receives new and updated items. Only the new items are written back.
                    TableInformationForSqlite.UpdateIncrementPID(() =>
                    {
                        return dbContext.WebContext.ArcListChanges.Select(m => m).ToList();

                    }, (IEnumerable<Office365.Exchange.DbUtil.IIncrementalPid> newItems, IEnumerable<Office365.Exchange.DbUtil.IIncrementalPid> updatedItems) =>
                     {
                         // Each new item becomes one ArcListChangeToken row carrying its DbName
                         // and increment value; all rows are saved together after the loop.
                         foreach (Office365.Exchange.DbUtil.IIncrementalPid newItem in newItems)
                         {
                             var token = new Pellara.Office365.SharePoint.DbModel.ArcListChangeToken
                             {
                                 DbName = newItem.DbName,
                                 DbIncrementStringValue = newItem.DbIncrementStringValue
                             };
                             dbContext.WebContext.ArcListChanges.Add(token);
                         }
                         dbContext.WebContext.SaveChanges();
                     });
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        /// <summary>
        /// Runs a separate CreateBackupTreeWorkFlow with the same credentials to load the full
        /// tree. It then builds the selection-filtered tree from it and derives the site and list
        /// totals from the filtered tree.
        /// </summary>
        protected void CreateBackupTree(UriEx uri)
        {
            ProgressManager.Instance.SiteCollectionBuildTreeStart(uri);
            var createBackupTreeWorkFlow = new CreateBackupTreeWorkFlow(uri, UserName, Password);
            createBackupTreeWorkFlow.DoBackup(uri);
            SharePointTree sharePointTree = createBackupTreeWorkFlow.SharePointTree;
            ProgressManager.Instance.SiteCollectionBuildTreeEnd(uri, sharePointTree.Count);

            //When select nothing, so backup all tree
            if (SelectedItems.Count() == 0)
            {
                // Adding the root web's Id as the only selection makes the whole site collection
                // the selection.
                SelectedItems.Items.Add(new SelectedItem { Id = createBackupTreeWorkFlow.RootWeb.Id, Title = createBackupTreeWorkFlow.RootWeb.Title });
            }

            ProgressManager.Instance.SiteCollectionFilterTreeStart(uri, SelectedItems.Count());
            // The root gets Selected when the selection contains it, and AllSelected otherwise;
            // this value seeds the root node of the filtered tree.
            SelectType selectType = SelectedItems.IsSelected(createBackupTreeWorkFlow.RootWeb) ? SelectType.Selected : SelectType.AllSelected;
            var sharePointNode = new TreeNode<ClientObjectWithSelect, Guid>
            {
                Data = new ClientObjectWithSelect
                {
                    ClientObject = createBackupTreeWorkFlow.RootWeb,
                    SelectType = selectType
                },
                Key = createBackupTreeWorkFlow.RootWeb.Id
            };
            SharePointTreeWithSelect = new SharePointTreeWithSelect(sharePointNode);
            SharePointTreeWithSelect.BuildTree(sharePointTree, SelectedItems);
            ProgressManager.Instance.SiteCollectionFilterTreeEnd(uri, SharePointTreeWithSelect.Count);
            ProgressManager.Instance.SiteCollectionSetListTotalCount(uri, SharePointTreeWithSelect.ListCount);
            // Assigned rather than added, so the zero check in DoBackup reflects only this site
            // collection's filtered lists.
            m_BackupListTotalCount = SharePointTreeWithSelect.ListCount;
            ProgressManager.Instance.SiteCollectionSetSiteTotalCount(uri, SharePointTreeWithSelect.WebCount);
        }

        /// <summary>
        /// Hook; returning false skips the base per-site work, but DoBackupForEachSiteAfter and
        /// SiteEnd still run.
        /// </summary>
        protected virtual bool DoBackupForEachSiteBefore(UriEx site, bool isRootSite, IArcWeb parentWeb, SelectType selectType = SelectType.NotSelected)
        {
            return true;
        }

        protected virtual void DoBackupForEachSiteAfter(UriEx site, bool isRootSite, IArcWeb parentWeb, IArcWeb currentWeb, SelectType selectType = SelectType.NotSelected)
        {
            
        }

        /// <summary>
        /// Wraps the base per-site work. An exception is recorded in the database and in progress
        /// but is not rethrown, so the caller of this method continues.
        /// </summary>
        protected override void DoBackupForEachSite(UriEx site, bool isRootSite, IArcWeb parentWeb, ref IArcWeb currentWeb, SelectType selectType = SelectType.NotSelected)
        {
            ProgressManager.Instance.SiteStart(site, parentWeb);
            try
            {
                if (DoBackupForEachSiteBefore(site, isRootSite, parentWeb, selectType))
                    base.DoBackupForEachSite(site, isRootSite, parentWeb, ref currentWeb, selectType);
                DoBackupForEachSiteAfter(site, isRootSite, parentWeb, currentWeb, selectType);
                ProgressManager.Instance.SiteEnd(site, parentWeb, currentWeb);
            }
            catch (Exception ex)
            {
                DbAccess.SaveOrUpdateSiteFailed(site, currentWeb);
                ProgressManager.Instance.SiteFailed(site, parentWeb, currentWeb, ex);
            }
        }

        /// <summary>
        /// Static counters shared by every instance and worker thread; the success, failure and
        /// file counts are changed with Interlocked, and the list total is assigned in
        /// CreateBackupTree.
        /// </summary>
        public static int m_fileCount = 0;
        public static int m_BackupListTotalCount = 0;
        public static int m_BackupListSuccessCount = 0;
        public static int m_BackupListFailedCount = 0;

        /// <summary>
        /// Reports start and end of loading a web; on failure it reports without a result and
        /// rethrows so the base traversal sees the error.
        /// </summary>
        protected override IArcWeb LoadWeb(UriEx webUrl, IArcWeb parentWeb, SelectType selectType)
        {
            ProgressManager.Instance.SiteLoadStart(webUrl);
            try
            {
                IArcWeb webResult = base.LoadWeb(webUrl, parentWeb, selectType);
                ProgressManager.Instance.SiteLoadEnd(webUrl, webResult);
                return webResult;
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.SiteLoadFailed(webUrl, null, ex);
                throw;
            }
        }

        /// <summary>
        /// Same start, end and failure reporting around the base handling of a loaded web; errors
        /// are rethrown.
        /// </summary>
        protected override void DoForWebAfterLoad(IArcWeb web, bool isRootWeb, SelectType selectType)
        {
                ProgressManager.Instance.SiteDoStart(web, isRootWeb, selectType);
                try
                {
                    base.DoForWebAfterLoad(web, isRootWeb, selectType);
                    ProgressManager.Instance.SiteDoEnd(web, isRootWeb, selectType);
                }
                catch (Exception ex)
                {
                    ProgressManager.Instance.SiteDoFailed(web, isRootWeb, selectType, ex);
                    throw;
                }
        }

        /// <summary>
        /// Reports sub-web loading around the base call and passes the loaded collection to
        /// progress; errors are rethrown.
        /// </summary>
        protected override IEnumerable<IArcWeb> LoadSubWebs(UriEx url, IArcWeb parentWeb, SelectType selectType)
        {
                ProgressManager.Instance.SiteLoadSubWebsStart(url, parentWeb, selectType);
                try
                {
                    IEnumerable<IArcWeb> subWebResult = base.LoadSubWebs(url, parentWeb, selectType);
                    ProgressManager.Instance.SiteLoadSubWebsEnd(url, parentWeb, selectType, subWebResult);
                    return subWebResult;
                }
                catch (Exception ex)
                {
                    ProgressManager.Instance.SiteLoadSubWebsFailed(url, parentWeb, selectType, null, ex);
                    throw;
                }
        }

        /// <summary>
        /// Reports list loading around the base call in the same way; errors are rethrown.
        /// </summary>
        protected override IEnumerable<IArcList> LoadLists(UriEx url, IArcWeb parentWeb, SelectType selectType)
        {
                ProgressManager.Instance.SiteLoadSubListsStart(url, parentWeb, selectType);
                try
                {
                    IEnumerable<IArcList> subListResult = base.LoadLists(url, parentWeb, selectType);
                    ProgressManager.Instance.SiteLoadSubListsEnd(url, parentWeb, selectType, subListResult);
                    return subListResult;
                }
                catch (Exception ex)
                {
                    ProgressManager.Instance.SiteLoadSubListsFailed(url, parentWeb, selectType, null, ex);
                    throw;
                }
        }
        
        /// <summary>
        /// Hook; returning false skips base.EnumList, so the list changes neither the success nor
        /// the failure counter.
        /// </summary>
        protected virtual bool BeforeEnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            return true;
        }

        /// <summary>
        /// After a list has been enumerated, stored items of that list get their folder ids
        /// updated.
        /// </summary>
        protected override void AfterEnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            DbAccess.UpdateListItemFolderId(list);
        }

        /// <summary>
        /// Runs on list task manager threads; a failure is counted atomically, recorded in the
        /// database and swallowed, so one bad list does not stop the rest of the batch.
        /// </summary>
        protected override void EnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            try
            {
                if (BeforeEnumList(web, parentWebSelectType, list))
                    base.EnumList(web, parentWebSelectType, list);
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.ListEnumFailed(web, list, ex);
                Interlocked.Increment(ref m_BackupListFailedCount);
                DbAccess.SaveOrUpdateListFailed(web, list);
            }
        }

        /// <summary>
        /// Success is counted only after base.EnumListAfterFilter returns; if it throws, the
        /// exception reaches EnumList's catch and is counted as a failure instead.
        /// </summary>
        protected override void EnumListAfterFilter(IArcWeb web, SelectType parentWebSelectType, IArcList list, SelectType listSelectType)
        {
            ProgressManager.Instance.ListEnumStart(web, list);
            base.EnumListAfterFilter(web, parentWebSelectType, list, listSelectType);
            ProgressManager.Instance.ListEnumEnd(web, list);
            Interlocked.Increment(ref m_BackupListSuccessCount);
        }

        /// <summary>
        /// Reports start and end of enumerating a web's lists; errors are reported and rethrown.
        /// </summary>
        protected override void EnumerableWebSubLists(IArcWeb web, SelectType parentWebSelectType)
        {
            ProgressManager.Instance.WebListsStart(web);
            try
            {
                base.EnumerableWebSubLists(web, parentWebSelectType);
                ProgressManager.Instance.WebListsEnd(web);
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.WebListsFailed(web, ex);
                throw;
            }
        }

        /// <summary>
        /// Same reporting pattern for a single list's processing; errors are rethrown.
        /// </summary>
        protected override void DoForList(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            ProgressManager.Instance.ListDoStart(parentWeb, list);
            try
            {
                base.DoForList(parentWeb, webSelectType, list, listSelectType);
                ProgressManager.Instance.ListDoEnd(parentWeb, list);
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.ListDoFailed(parentWeb, list, ex);
                throw;
            }
        }


        /// <summary>
        /// Processes one slice, startIndex plus count, of the items through the base. SetFileCounts
        /// then receives the whole allListItems collection, not only the slice.
        /// </summary>
        protected override IEnumerable<IArcListItem> DoForListItemCollection(IEnumerable<IArcListItem> allListItems, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType, int startIndex, int count)
        {
            ProgressManager.Instance.ListItemCollectionDoStart(allListItems, parentWeb, parentList, parentListSelectType, startIndex, count);
            try
            {
                IEnumerable<IArcListItem> listItems = base.DoForListItemCollection(allListItems, parentWeb, parentList, parentListSelectType, startIndex, count);
                ProgressManager.Instance.ListItemCollectionDoEnd(allListItems, parentWeb, parentList);
                SetFileCounts(parentList, allListItems);
                return listItems;
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.ListItemCollectionDoFailed(allListItems, parentWeb, parentList, ex);
                throw;
            }
        }

        /// <summary>
        /// Counts the files an item set will download. Attachments count one each; a file in a
        /// document library counts its stored versions plus one for the current file. Example: an
        /// item with 2 attachments and a file with 3 versions adds 2 + 4 = 6. Items are assumed to
        /// be ClientObjectBase&lt;ListItem&gt;; any other type makes the as cast yield null.
        /// </summary>
        private void SetFileCounts(IArcList parentList, IEnumerable<IArcListItem> allListItems)
        {
            int fileCount = 0;
            foreach (IArcListItem arcListItem in allListItems)
            {
                if (arcListItem.HasAttachments)
                {
                    var listItemObject = (arcListItem as ClientObjectBase<Microsoft.SharePoint.Client.ListItem>);
                    var listItem = listItemObject.ClientObject;
                    fileCount += listItem.AttachmentFiles.Count;
                }

                if (parentList.IsDocument() && arcListItem.HasFile)
                {
                    var listItemObject = (arcListItem as ClientObjectBase<Microsoft.SharePoint.Client.ListItem>);
                    var listItem = listItemObject.ClientObject;

                    fileCount += listItem.File.Versions.Count + 1;
                }
            }
            // One atomic add per call keeps the shared total consistent across list threads.
            Interlocked.Add(ref m_fileCount, fileCount);
        }

        protected override IEnumerable<IArcListItem> LoadListItems(IArcWeb parentWeb, IArcList parentList, UriEx siteUrl, SelectType parentListSelectType)
        {
            ProgressManager.Instance.ListItemsLoadStart(parentWeb, parentList);
            try
            {
                IEnumerable<IArcListItem> listItems = base.LoadListItems(parentWeb, parentList, siteUrl, parentListSelectType);
                ProgressManager.Instance.ListItemsLoadEnd(parentWeb, parentList, listItems);
                // Publishes the shared running total of files counted so far as the download
                // total.
                ProgressManager.Instance.SetDownloadFileTotalCount(m_fileCount);
                return listItems;
            }
            catch (Exception ex)
            {
                ProgressManager.Instance.ListItemsLoadFailed(parentWeb, parentList, null, ex);
                throw;
            }
        }

        /// <summary>
        /// Calls ArcListItemService directly with the download task manager instead of the base
        /// method. A failed item is recorded and swallowed, so the remaining items in the list
        /// continue.
        /// </summary>
        protected override void DoForListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType)
        {
            ProgressManager.Instance.ListItemDoStart(parentWeb, parentList, listItem, parentListSelectType);
            try
            {
                ArcListItemService.DoForListItem(parentWeb, parentList, listItem, parentListSelectType, _downloadTaskManager);
                ProgressManager.Instance.ListItemDoEnd(parentWeb, parentList, listItem);
            }
            catch (Exception ex)
            {
                DbAccess.SaveOrUpdateListItemFailed(parentWeb, parentList, listItem);
                ProgressManager.Instance.ListItemDoFailed(parentWeb, parentList, listItem, ex);
            }
        }

        #region new add function

        /// <summary>
        /// Looks up the web's select type in the filtered tree built by CreateBackupTree.
        /// </summary>
        protected override SelectType GetWebSelectType(IArcWeb web)
        {
            return SharePointTreeWithSelect.GetSelectType(web);
        }

        /// <summary>
        /// Uses only the list's node in the filtered tree; the parent web's select type passed in
        /// is not consulted.
        /// </summary>
        protected override SelectType GetListSelectType(IArcWeb parentWeb, SelectType parentWebSelectType, IArcList list)
        {
            return SharePointTreeWithSelect.GetSelectType(list);
        }

        /// <summary>
        /// Items inherit their parent list's select type; the item itself is not looked up.
        /// </summary>
        protected override SelectType GetListItemSelectType(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem)
        {
            return SharePointTreeWithSelect.GetSelectType(parentList);
        }

        /// <summary>
        /// A web whose URL does not contain the root site URL is rejected without a progress
        /// report. Skipped or NotSelected webs are reported as unselected and rejected.
        /// </summary>
        protected override bool IsWebInvalidBySelectType(IArcWeb web, SelectType selectType)
        {
            if (web.Url.IndexOf(_rootSiteUrl) < 0) return true;
            if (selectType == SelectType.Skipped || selectType == SelectType.NotSelected)
            {
                ProgressManager.Instance.WebUnSelect(web, selectType);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A list is rejected if either it or its parent web is Skipped or NotSelected. A selected
        /// list with an unsupported template is only logged and rejected, without a ListUnSelect
        /// report.
        /// </summary>
        protected override bool IsListInvalidBySelectType(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            if (listSelectType == SelectType.Skipped || listSelectType == SelectType.NotSelected || webSelectType == SelectType.Skipped || webSelectType == SelectType.NotSelected)
            {
                ProgressManager.Instance.ListUnSelect(parentWeb, webSelectType, list, listSelectType);
                return true;
            }
                

            if (!list.BaseTemplate.IsSupport())
            {
                LogFactory.LogInstance.WriteInfo(string.Format("List [{0}][{1}]'s type [{2}] not support.", list.Title, list.Id, list.BaseTemplate));
                return true;
            }
            return false;
        }

        #endregion

        #region Multi-Thread

        /// <summary>
        /// Lists are queued as one BackupList batch on the list task manager and run there, so this
        /// returns before they finish; DoBackup waits on the finished event for that reason. All
        /// other item types use the base handling.
        /// </summary>
        protected override void ForEachItems<T>(IEnumerable<T> collections, Action<T, int> doForItem, string descriptionFormat, params object[] args)
        {
            if (typeof(IArcList).IsAssignableFrom(typeof(T)))
            {
                _listTaskManager.InsertBatchTask<T>(collections, TaskType.BackupList, doForItem, descriptionFormat, args);
            }
            else
            {
                base.ForEachItems(collections, doForItem, descriptionFormat, args);
            }
        }

        #endregion



        /// <summary>
        /// Unlike IsWebInvalidBySelectType, only Skipped rejects here, so a NotSelected web inside
        /// the root URL still passes.
        /// </summary>
        protected override bool IsWebInvalid(IArcWeb web)
        {
            if (web.Url.IndexOf(_rootSiteUrl) < 0) return true;
            SelectType type = SharePointTreeWithSelect.GetSelectType(web);
            if (type == SelectType.Skipped) return true;
            return false;
        }
    }
}
