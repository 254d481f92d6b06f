/*
 * Browses a SharePoint backup catalog for restore and runs full or incremental SharePoint backups.
 * BrowseChildrenForRestore reads the parent's TypeAndPID to choose a catalog query, and
 * BuildBrowseItem turns the archived webs, lists or items it gets back into SharePointObject
 * entries. Each entry records its own TypeAndPID plus a parent chain, so later calls can walk back
 * to the owning web or list. RunBackup runs a full backup as repeated batches, carrying unfinished
 * webs and list positions from one BackupForChange instance into the next. An incremental backup
 * runs once against a copy of the last catalog. Both paths finish by copying the temp catalog to
 * the destination and writing its version file.
 */
namespace SharePointCom
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Collections;
    using System.IO;
    using System.Threading;
    using System.Runtime.InteropServices;
    using System.Management;
    using System.Management.Automation;
    using Microsoft.SharePoint.Client;
    using Microsoft.Online.SharePoint.TenantAdministration;
    using SPListItemFileSystemObjectType = Microsoft.SharePoint.Client.FileSystemObjectType;

    using Pellara.Office365.SharePoint;
    using Pellara.Office365.SharePoint.Model;
    using Pellara.Office365.SharePoint.Network;
    using Pellara.Office365.SharePoint.Util;
    using Pellara.Office365.SharePoint.Protect.Backup;
    using Pellara.Office365.SharePoint.Protect.Restore;
    using Pellara.Office365.SharePoint.DbModel;

    using Pellara.Office365.Exchange.Ex;
    using Pellara.Office365.Log;
    using Pellara.Office365.Exchange.Util.Setting;
    using Pellara.Office365.Exchange.Util;
    using Pellara.Office365.Exchange.Data;
    using Pellara.Office365.SharePoint.Db;
    using Pellara.Office365.Exchange.Progress;
    using Pellara.Office365.SharePoint.Protect.Upgrade;

    partial class PellaraSharePointNew : IPellaraSharePointBase, ISharePoint, ISPEventSink
    {
        /// <summary>
        /// Picks a branch from the runtime type of arcObjs and appends browse entries to resault. A
        /// single ArcWeb becomes a root-site entry with an empty parent chain. Collections of webs,
        /// lists or list items become children of parentObject, and any other type adds nothing. A
        /// child's chain is the parent's chain followed by the parent's own TypeAndPID. For
        /// example, a list under root R gets [R], and an item in that list gets [R, list].
        /// listBaseTemplate is only read for list items.
        /// </summary>
        void BuildBrowseItem<T>(T arcObjs, SharePointObject parentObject, ISharePointObjectCollection resault, Guid rootSiteId, int listBaseTemplate = 0)
        {
            if (arcObjs is ArcWeb)
            {
                ArcWeb web = (arcObjs as ArcWeb);
                SharePointObject obj = new SharePointObject();
                obj.Title = web.Title;
                obj.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.RootSite);
                // The root entry keeps the web Url and an empty list id; subsite entries below are
                // stored with an empty Url.
                TypeAndPID typePID = new TypeAndPID(SPItemType.SITE_COLLECTION, Guid.Empty, web.PID, rootSiteId, web.Url);
                obj.SetUrl_RB(typePID);
                obj.SetParentSiteUrl_RB(new List<TypeAndPID>());
                resault.AddItem(obj);
            }
            if (arcObjs is IEnumerable<ArcWeb>)
            {
                IEnumerable<ArcWeb> webs = (arcObjs as IEnumerable<ArcWeb>);
                foreach (var web in webs)
                {
                    SharePointObject obj = new SharePointObject();
                    obj.Title = web.Title;
                    // Subsites use the same SITE_COLLECTION type as the root, so
                    // BrowseChildrenForRestore expands them the same way, by subwebs and then
                    // lists of that PID.
                    obj.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.SubSite);
                    TypeAndPID typePID = new TypeAndPID(SPItemType.SITE_COLLECTION, Guid.Empty, web.PID, rootSiteId, string.Empty);
                    obj.SetUrl_RB(typePID);
                    List<TypeAndPID> parentSite = new List<TypeAndPID>();
                    parentSite.AddRange(parentObject.GetParentSiteUrl_RB());
                    parentSite.Add(parentObject.GetUrl_RB());
                    obj.SetParentSiteUrl_RB(parentSite);
                    resault.AddItem(obj);
                }
            }
            else if (arcObjs is IEnumerable<ArcList>)
            {
                IEnumerable<ArcList> lists = (arcObjs as IEnumerable<ArcList>);
                foreach (var list in lists)
                {
                    SharePointObject obj = new SharePointObject();
                    obj.Title = list.Title;

                    // Document libraries, identified by base template, are shown as DocLib and
                    // every other list is shown as Folder, yet both are stored as SPItemType.LIST.
                    if (ListExtension.IsDocument(list.BaseTemplate))
                        obj.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.DocLib);
                    else
                        obj.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Folder);

                    TypeAndPID typePID = null;
                    // The list's own Id is kept next to its archive PID; the PID is what the item
                    // queries later use as the list key.
                    typePID = new TypeAndPID(SPItemType.LIST, list.Id, list.PID, rootSiteId, string.Empty);


                    obj.SetUrl_RB(typePID);
                    List<TypeAndPID> parentSite = new List<TypeAndPID>();
                    parentSite.AddRange(parentObject.GetParentSiteUrl_RB());
                    parentSite.Add(parentObject.GetUrl_RB());
                    obj.SetParentSiteUrl_RB(parentSite);
                    resault.AddItem(obj);
                }
            }
            else if (arcObjs is IEnumerable<ArcListItem>)
            {
                IEnumerable<ArcListItem> lists = (arcObjs as IEnumerable<ArcListItem>);
                foreach (var list in lists)
                {
                    SharePointObject obj = new SharePointObject();
                    SPItemType type = SPItemType.LIST_ITEM;

                    // DisplayName is the default title; in a document library the file name
                    // replaces it. The choice follows the list's base template passed in, not any
                    // property of the item.
                    obj.Title = list.DisplayName;
                    if (ListExtension.IsDocument(listBaseTemplate))
                    {
                        obj.Title = list.FileName;
                    }

                    // FileSystemObjectType is compared as an int. Folder maps to LIST_FOLDER,
                    // which can be expanded further, and File maps to LIST_FILE. Anything else
                    // stays LIST_ITEM with the Other display type.
                    if (list.FileSystemObjectType == (int)SPListItemFileSystemObjectType.Folder)
                    {
                        obj.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Folder);
                        type = SPItemType.LIST_FOLDER;
                    }
                    else if (list.FileSystemObjectType == (int)SPListItemFileSystemObjectType.File)
                    {
                        obj.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Other);
                        type = SPItemType.LIST_FILE;
                    }
                    else
                    {
                        obj.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Other);
                    }

                    List<TypeAndPID> currentParentSite = parentObject.GetParentSiteUrl_RB();
                    // The list id comes from the nearest list in the parent chain. Items nested
                    // inside folders therefore still record the owning list's ListId, while their
                    // own PID is the item Id.
                    TypeAndPID listPid = GetListPID_RB(parentObject);
                    TypeAndPID typePID = new TypeAndPID(type, listPid.ListId, list.Id, rootSiteId, string.Empty);
                    obj.SetUrl_RB(typePID);
                    List<TypeAndPID> parentSite = new List<TypeAndPID>();
                    parentSite.AddRange(parentObject.GetParentSiteUrl_RB());
                    parentSite.Add(parentObject.GetUrl_RB());
                    obj.SetParentSiteUrl_RB(parentSite);
                    resault.AddItem(obj);
                }
            }
        }

        /// <summary>
        /// Returns the children of parentObject from the backup catalog in localSession. A parent
        /// whose Url is null means the top level: one root-site entry for each root site id in the
        /// catalog. Otherwise the parent's type chooses the query. A site collection yields its
        /// subwebs followed by its lists, a list yields its direct items, and a folder yields its
        /// items. Other types such as LIST_FILE or LIST_ITEM return an empty collection. The result
        /// is 0 on success, or the code from AnalysisException on failure.
        /// </summary>
        public int BrowseChildrenForRestore(string localSession, SharePointObject parentObject, out ISharePointObjectCollection resault)
        {
            int retValue = 0;

            // The log suffix is set first so everything this browse logs lands in the
            // restore-browser log file.
            Pellara.Office365.Exchange.Progress.ThreadData.LogFileNameSuffix = "SP365_RestoreBrowser";
            InitContext();

            LoadQueryExpression.InitProperties();

            // Created before the try so the out parameter is assigned even when an exception is
            // turned into a return code.
            resault = new SharePointObjectCollection();

            ISharePointDbAccessForRestore conn;
            try
            {
                // The catalog is upgraded before it is read. A failure here is logged as a warning
                // and rethrown to the caller, not converted into a return code.
                ContextForUpgrade.Upgrade(localSession, true);
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteException(LogLevel.Warn, e.Message, e, true);
                throw;
            }
            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForRestore begin, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", parentObject.ParentSiteUrl, parentObject.Url, parentObject.Title, parentObject.Type));
                if (parentObject.Url == null)
                {
                    // At the top level the connection is opened without a root site id because it
                    // must list all root sites; the else branch binds conn to the parent's
                    // RootSiteId.
                    conn = new ISharePointDbAccessForRestore(localSession);
                    List<string> listRootSiteIds = conn.GetRootSiteIds();
                    foreach (string str in listRootSiteIds)
                    {
                        // Root site ids are stored as strings. new Guid throws on a malformed one,
                        // and that exception is mapped by AnalysisException below.
                        Guid guid = new Guid(str);
                        ArcWeb webroot = conn.GetRootWebForBrowser(guid);
                        BuildBrowseItem<ArcWeb>(webroot, parentObject, resault, guid);
                    }
                }
                else
                {
                    TypeAndPID currSiteTypePID = parentObject.GetUrl_RB();
                    conn = new ISharePointDbAccessForRestore(localSession, currSiteTypePID.RootSiteId);

                    if (currSiteTypePID.Type == SPItemType.SITE_COLLECTION)
                    {
                        IEnumerable<ArcWeb> webs = conn.GetWebs(currSiteTypePID.Pid);
                        BuildBrowseItem<IEnumerable<ArcWeb>>(webs, parentObject, resault, currSiteTypePID.RootSiteId);

                        IEnumerable<ArcList> lists = conn.GetLists(currSiteTypePID.Pid);
                        BuildBrowseItem<IEnumerable<ArcList>>(lists, parentObject, resault, currSiteTypePID.RootSiteId);
                    }
                    else if (currSiteTypePID.Type == SPItemType.LIST)
                    {
                        int baseTemplate = 0;
                        List<TypeAndPID> currentParentSite = parentObject.GetParentSiteUrl_RB();
                        // For a list, the web PID is found through the parent chain. The
                        // baseTemplate output goes on to BuildBrowseItem, so document library
                        // items are titled by file name.
                        TypeAndPID webPID = GetWebPId_RB(parentObject);
                        IEnumerable<ArcListItem> items = conn.GetDirectChildItemsForList(webPID.Pid, currSiteTypePID.Pid, out baseTemplate);
                        BuildBrowseItem<IEnumerable<ArcListItem>>(items, parentObject, resault, currSiteTypePID.RootSiteId, baseTemplate);
                    }
                    else if (currSiteTypePID.Type == SPItemType.LIST_FOLDER)
                    {
                        int baseTemplate = 0;
                        TypeAndPID webPID = GetWebPId_RB(parentObject);
                        // A folder query needs three keys: the web PID, the owning list's PID and
                        // the folder's own PID.
                        TypeAndPID listPID = GetListPID_RB(parentObject);
                        IEnumerable<ArcListItem> items = conn.GetItemsForFolder(webPID.Pid, listPID.Pid, currSiteTypePID.Pid, out baseTemplate);
                        BuildBrowseItem<IEnumerable<ArcListItem>>(items, parentObject, resault, currSiteTypePID.RootSiteId, baseTemplate);
                    }
                }

                LogISharePointObjectCollection(resault);
                LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForRestore end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", parentObject.ParentSiteUrl, parentObject.Url, parentObject.Title, parentObject.Type));

                return retValue;
            }
            catch (Exception ex)
            {
                return AnalysisException(ex, "", "");
            }
            finally
            {
                // Runs after both a normal and an error return; _context is disposed and cleared
                // so the next call to InitContext starts fresh.
                _context.Dispose();
                _context = null;
            }
        }

        /// <summary>
        /// Registered with ProgressManager by RunBackup; forwards each progress topic, key and
        /// value to the event sink's observers.
        /// </summary>
        public void ProgressAction(ProgressParam param)
        {
            EventSink.notifyObserver(param.m_topic, param.m_key, param.m_value);
        }

        /// <summary>
        /// Logs elapsed time, transferred bytes and the transfer rate. For example, 209715200 bytes
        /// over 2 minutes is 200 MB / 2 = 100.00 MB/Min. Any exception while logging is swallowed,
        /// so the summary cannot change the job result.
        /// </summary>
        private void BackupSummary(TimeSpan timeSpan, double dataSizeInBytes)
        {
            //Log time summary
            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format("End Backup, take time: Hours:{0},Minutes:{1},Seconds:{2} ", timeSpan.TotalHours.ToString("f2"), timeSpan.TotalMinutes.ToString("f2"), timeSpan.TotalSeconds.ToString("f2")));

                //Log file size summary
                LogFactory.LogInstance.WriteInfo(string.Format("Total transfer file data size: {0} Bytes", dataSizeInBytes.ToString()));

                //Log rate summary
                double rateMbytesPerMinute = (dataSizeInBytes / 1024 / 1024) / timeSpan.TotalMinutes;

                LogFactory.LogInstance.WriteInfo(string.Format("Backup Rate: {0}MB/Min", rateMbytesPerMinute.ToString("f2")));
            }
            catch (Exception)
            {
                //ignore summary log exception
            }
        }

        /// <summary>
        /// Returns 0 on success or cancellation and -1 on failure. A full backup runs in batches
        /// until no list is left unfinished; an incremental backup runs one pass seeded with the
        /// last catalog. In both cases the finally block copies the temp catalog into
        /// localDestFolder and writes Version.log. A failure there sets -1 even if the backup
        /// itself succeeded.
        /// </summary>
        public int RunBackup(string rootSiteUrl, string userName, string password, bool isFull, string localDestFolder, ISharePointObjectCollection backupItems)
        {
            int retValue = 0;
            // The log file name includes the job id, so each backup job writes its own log.
            Pellara.Office365.Exchange.Progress.ThreadData.LogFileNameSuffix = string.Format("SP365_Backup_{0}", ThreadData.JobId);


            // The whole run, including the final catalog copy, takes place inside the disposable
            // scope returned by ContextProtectUtil.Protect().
            using (ContextProtectUtil.Protect())
            {
                try
                {
                    ContextForUpgrade.Upgrade(localDestFolder, true);
                }
                catch (Exception e)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.Warn, e.Message, e, true);
                    throw;
                }

                TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                // The temp folder object owns the working catalog; its current catalog folder is
                // where the database pool is opened.
                TempFolderObj.TempFolderForBackupObj tempFolder = TempFolderObj.NewBackupTempFolderObj();

                try
                {
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();

                    LoadQueryExpression.InitProperties();
                    CloudConfig.LogConfigToLogFile(Pellara.Office365.Exchange.Progress.JobType.JobBackup);

                    if (isFull)
                    {
                        // A full backup turns SharePointMultiThread off in the shared config
                        // instance before any batch starts.
                        CloudConfig.Instance.SharePointMultiThread = false;
                        LogFactory.LogInstance.WriteInfo("Start Full Backup");
                        int need2Continue = 0;
                        List<ArcWebWithChange> backupArcWebsHaveNotCompleted = null;
                        BackupResult backupResult = BackupResult.Success;
                        Dictionary<Guid, ListItemCollectionPosition> uncompleteList_GUIDofLastPos = null;
                        Dictionary<Guid, int> uncompleteList_IDofLastPos = null;

                        // Each iteration is one batch with a fresh progress manager, database
                        // pool, SharePoint context pool and backup instance. Only the unfinished
                        // webs and list positions copied out at the end of the previous batch
                        // carry over.
                        do
                        { 
                            ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);

                            LogFactory.LogInstance.WriteInfo(string.Format(" need2Continue : {0} ", need2Continue.ToString()));
                            string subTemp = tempFolder.GetCurrentCatalogTempFolder();
                            SharePointDbContextPool.InitPool(subTemp);
                            SharePointContextPool.NewSharePointPool(
                            (Pellara.Office365.Util.UriEx)rootSiteUrl,
                            userName, password);

                            BackupForChange backup = BackupFactory.GetInstance(localDestFolder, userName, password, rootSiteUrl, true, subTemp);

                            // On a continuation batch, the carried webs, per-list last positions
                            // and collection positions are handed to the new backup, and
                            // need2ContinueInBatch is set to the previous flag value.
                            if (need2Continue > 0)
                            {
                                backup.need2ContinueInBatch = need2Continue ;
                                backup.g_allArcWebs = new List<ArcWebWithChange>(backupArcWebsHaveNotCompleted.Count());
                                backup.g_allArcWebs = backupArcWebsHaveNotCompleted;
                                backup.g_listID_Lastpos = new Dictionary<Guid, int>(uncompleteList_IDofLastPos.Count);
                                backup.g_listID_Lastpos = uncompleteList_IDofLastPos;
                                backup.g_list_GUID = uncompleteList_GUIDofLastPos;
                            }
                            backup.SelectedItems = Convert(backupItems);
                            // need2Continue is reset so that it becomes 1 again only if this batch
                            // leaves some list with a positive last position.
                            need2Continue = 0;

                            backup.Backup();

                            // A cancel flag ends the loop at once and skips GetBackupResult.
                            // backupResult then keeps its initial Success, so the full branch
                            // leaves retValue at 0.
                            if ( ExceptionHandlerFactory.Instance.GetCanceledFlag() )
                            {
                                break;
                            }
                            // without the memory-saving backup (IsUseMemoryFix), no list is left to continue in a next batch
                            backup.g_list_GUID = backup.g_list_GUID ?? new Dictionary<Guid, ListItemCollectionPosition>();
                            backup.g_listID_Lastpos = backup.g_listID_Lastpos ?? new Dictionary<Guid, int>();

                            //back up the data returned by Backup() for creating new one when continue
                            backupArcWebsHaveNotCompleted = new List<ArcWebWithChange>(backup.g_allArcWebs.Count());
                            foreach (ArcWebWithChange arcWeb in backup.g_allArcWebs)
                            {
                                backupArcWebsHaveNotCompleted.Add(arcWeb);
                            }
                            uncompleteList_GUIDofLastPos 
                                = new Dictionary<Guid, ListItemCollectionPosition>(backup.g_list_GUID.Count);

                            foreach (KeyValuePair<Guid, ListItemCollectionPosition> keyValue 
                                in backup.g_list_GUID)
                            {
                                uncompleteList_GUIDofLastPos.Add(keyValue.Key, keyValue.Value);
                            }
     
                            // The dictionary is recreated only when positions were reported. When
                            // the count is 0, the loop below adds nothing and the previous
                            // reference is left as it was.
                            if (backup.g_listID_Lastpos.Count > 0 )
                            {
                                if (uncompleteList_IDofLastPos != null)
                                    uncompleteList_IDofLastPos = null;
                                uncompleteList_IDofLastPos = new Dictionary<Guid, int>(backup.g_listID_Lastpos.Count);
                            }

                            foreach (KeyValuePair<Guid, int> lastPosInfo in backup.g_listID_Lastpos)
                            {
                                LogFactory.LogInstance.WriteInfo(string.Format(" listincomplete.Key :{0}, listincomplete.Value : {1}", lastPosInfo.Key, lastPosInfo.Value));

                                // Only a positive last position marks a list as unfinished. For
                                // example, {A:500, B:0} keeps only A and sets need2Continue to 1,
                                // so another batch runs.
                                if (lastPosInfo.Value > 0)
                                {
                                    need2Continue = 1;
                                    uncompleteList_IDofLastPos.Add(lastPosInfo.Key, lastPosInfo.Value);
                                }
                            }

                            LogFactory.LogInstance.WriteInfo(string.Format(" need2Continue : {0} ", need2Continue.ToString()));
                            // The backup result is taken only from the last batch, the one that
                            // leaves nothing to continue.
                            if (need2Continue == 0)
                                backupResult = backup.GetBackupResult();
                            //for big data, some data GC() can release them self.
                            backup = null;
                            // The backup instance is dropped and a collection is forced between
                            // batches, so memory held for large lists can be freed before the next
                            // batch allocates its own.
                            System.GC.Collect();
                            
                        } while (need2Continue > 0);

                        LogFactory.LogInstance.WriteInfo(string.Format(" Completed Processing the all list and list items " ));
                        // Only Fail maps to -1; any other result leaves retValue at 0.
                        if (backupResult == BackupResult.Fail)
                            retValue = -1;
                    }
                    else
                    {
                        ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);
                        LogFactory.LogInstance.WriteInfo("Start Incremental Backup");
                        string subTemp = tempFolder.GetCurrentCatalogTempFolder();
                        // The last catalog is copied from the destination into the temp folder
                        // first, so the incremental pass builds on it. Here the factory gets
                        // localDestFolder as its last argument, where a full backup passes
                        // subTemp.
                        tempFolder.CopyLastCatalogToTempFolder(localDestFolder);
                        SharePointDbContextPool.InitPool(subTemp);
                        SharePointContextPool.NewSharePointPool(
                        (Pellara.Office365.Util.UriEx)rootSiteUrl,
                        userName, password);

                        BackupForChange backup = BackupFactory.GetInstance(localDestFolder, userName, password, rootSiteUrl, false, localDestFolder);
                        backup.SelectedItems = Convert(backupItems);
                        backup.Backup();
                        if (backup.GetBackupResult() == BackupResult.Fail)
                            retValue = -1;
                    }

                    stopWatch.Stop();
                    // The byte total comes from ProgressManager; the summary is skipped when the
                    // backup throws.
                    BackupSummary(stopWatch.Elapsed, ProgressManager.GetTotalFileTransferDataSize());

                }
                catch (Exception e)
                {
                    // An exit reason recorded by the exception handler is logged as the job
                    // failure reason before cancellation is told apart from other errors.
                    ExistReason _exFlag;
                    if (ExceptionHandlerFactory.Instance.GetExistReason(out _exFlag))
                        ProgressManager.Instance.LogJobFailedWithExistReason(_exFlag);

                    // Cancellation is reported as 0 and any other exception as -1.
                    if (e is OperationCanceledException)
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.Error, "RunBackup job canceled!!!", e, true);
                        retValue = 0;
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.Error, "RunBackup exception and failed", e, true);
                        retValue = -1;
                    }

                }
                finally
                {
                    //ensure the local data could be copied to server
                    try
                    {
                        // Runs after success, failure or cancellation alike, so whatever catalog
                        // was built is still copied to the destination and its size reported.
                        long catalogSize = tempFolder.CopyTempToCurrentCatalog(localDestFolder, true, true);
                        LogFactory.LogInstance.WriteInfo(string.Format("Copy catalog successfully, the size {0}.", catalogSize));
                        ProgressManager.Instance.CatalogCopySuccess(catalogSize);

                        // Version.log is written into the destination only after the catalog copy
                        // has returned.
                        string localDestFolderConfig = IOEx.PathCombine(localDestFolder, "Version.log");
                        DbVersion.WriteNewestDbVersionToFile(localDestFolderConfig);

                    }
                    catch (Office365ExistException ex)
                    {
                        ProgressManager.Instance.LogJobFailedWithExistReason(ex.ExistReason);
                        retValue = -1;
                    }
                    catch (Office365Exception ex)
                    {
                        if (ex.InnerException != null && ex.InnerException is Office365ExistException)
                        {
                            ProgressManager.Instance.LogJobFailedWithExistReason((ex.InnerException as Office365ExistException).ExistReason);
                            retValue = -1;
                        }
                        else
                        {
                            LogFactory.LogInstance.WriteException(LogLevel.Error, "RunBackup exception and failed", ex, true);
                            retValue = -1;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.Error, "RunBackup exception and failed", ex, true);
                        retValue = -1;
                    }
                }
            }

            return retValue;
        }
    }
}
