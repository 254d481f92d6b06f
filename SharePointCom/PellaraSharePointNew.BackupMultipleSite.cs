/*
 * Runs SharePoint backup jobs in two ways: a single root site backed up with client-certificate
 * credentials, and a list of sites backed up one by one with a user name and password. Both paths
 * run inside a ContextProtectUtil scope and upgrade the catalog in localDestFolder first. They
 * build the working catalog in a temporary folder and finally copy that folder back into
 * localDestFolder along with a Version.log file. The certificate path repeats full backups in
 * batches while any list reports an unfinished position, handing per-list state from one backup
 * instance to the next. The multi-site path calls PerformBackup per site, then BackupEnd removes
 * local files of sites that the previous SitesInfo.xml names but that are gone, rewrites
 * SitesInfo.xml and turns collected codes into activity-log messages.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Protect.Backup;
using Pellara.Office365.SharePoint.Protect.Upgrade;
using Pellara.Office365.SharePoint.Util;
using Microsoft.SharePoint.Client;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using File = System.IO.File;

namespace SharePointCom
{
    internal partial class PellaraSharePointNew : IPellaraSharePointBase, ISharePoint, ISPEventSink
    {


        /// <summary>
        /// Backs up one root site with app-only certificate credentials and returns 0 on success or
        /// cancellation, -1 on a failed backup or a caught error. The tenant domain is taken from
        /// the part of userName after the first '@', so userName must contain '@' or indexing the
        /// split result throws. The certificate arrives as base64 text and is written to a .pfx
        /// file because the context pool takes a file path; the catch and finally blocks below each
        /// try to delete that file.
        /// </summary>
        public int RunBackupMFA(string rootSiteUrl, string userName, string clientId, string certificateData, string certificatePassword, bool isFull, string localDestFolder, ISharePointObjectCollection backupItems)
        {
            int result = 0;
            string certificateMethod = "ClientCertificate";
            ThreadData.LogFileNameSuffix = string.Format("SP365_Backup_MFA_{0}", ThreadData.JobId);
            string domainwithtenant = "";
            var dt = userName.Split(new char[] { '@' }, 2);
            domainwithtenant = dt[1].ToString();
            // A GUID file name gives each call its own certificate file in the current directory,
            // so two jobs never write to the same path.
            string pathOfCertificate = Path.Combine(Directory.GetCurrentDirectory(), Guid.NewGuid().ToString() + ".pfx");
            File.WriteAllBytes(pathOfCertificate, System.Convert.FromBase64String(certificateData));
            using (var contextProtect = ContextProtectUtil.Protect())
            {
                try
                {
                    // If the catalog upgrade fails, the certificate file is removed here because
                    // the try/finally that normally deletes it has not been entered yet; the error
                    // is then rethrown to the caller.
                    ContextForUpgrade.Upgrade(localDestFolder, true);
                }
                catch (Exception ex)
                {
                    if (File.Exists(pathOfCertificate))
                        File.Delete(pathOfCertificate);

                    LogFactory.LogInstance.WriteException(LogLevel.Error, ex.Message, ex, true);
                    throw;
                }

                TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                // tempFolderObj holds the working catalog; the finally block copies its contents
                // into localDestFolder whether the backup succeeded, failed or was canceled.
                var tempFolderObj = TempFolderObj.NewBackupTempFolderObj();
                try
                {
                    // The elapsed time and the total transferred size from ProgressManager feed
                    // BackupSummary, which runs only when either backup path finishes without an
                    // exception.
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();
                    LoadQueryExpression.InitProperties();

                    CloudConfig.LogConfigToLogFile(JobType.BackupJob);
                    if (isFull)
                    {
                        // A full backup turns off SharePointMultiThread in the shared config
                        // instance; this method does not restore the setting afterwards.
                        CloudConfig.Instance.SharePointMultiThread = false;
                        LogFactory.LogInstance.WriteInfo("Start Full Backup");
                        // used to indicate should continue to process the remain list items
                        var need2Continue = 0;
                        // These three variables carry state from one batch to the next: the webs
                        // found so far, the paging position per list GUID, and the last processed
                        // position per list ID. They stay null until the first batch ends.
                        List<ArcWebWithChange> oldAllArcWebs = null;
                        BackupResult backupResult = BackupResult.Succeeded;
                        Dictionary<Guid, ListItemCollectionPosition> oldAllListGUID = null;
                        Dictionary<Guid, int> oldAllListID_LastPos = null;
                        // Each pass builds fresh db and SharePoint context pools and a new
                        // BackupForChange instance. The loop repeats only while the pass just
                        // finished left some list with a positive last position.
                        do
                        {
                            // for site backup, when one site backup need continue, progress body will be blocked until the next site backup start
                            // this function must be invoked before invoking other progress function to indicate current thread id
                            ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

                            LogFactory.LogInstance.WriteInfo(string.Format(" need2Continue : {0} ", need2Continue));

                            // used to store catalog
                            string dbPath = tempFolderObj.GetCurrentCatalogTempFolder();
                            SharePointDbContextPool.InitPool(dbPath);

                            // The pool receives the certificate file path and its password, the
                            // "ClientCertificate" method name and the tenant domain parsed from
                            // userName.
                            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, domainwithtenant, pathOfCertificate, certificatePassword, certificateMethod);

                            BackupForChange backup = BackupFactory.GetInstance(localDestFolder, userName, clientId, rootSiteUrl, true, dbPath);

                            // On a continuation batch the new instance is given the previous
                            // batch's webs, list positions and list GUID map, and
                            // need2ContinueInBatch is set to 1.
                            if (need2Continue > 0)
                            {
                                backup.need2ContinueInBatch = need2Continue;
                                backup.g_allArcWebs = new List<ArcWebWithChange>(oldAllArcWebs.Count());
                                backup.g_allArcWebs = oldAllArcWebs;

                                backup.g_listID_Lastpos = new Dictionary<Guid, int>(oldAllListID_LastPos.Count);
                                backup.g_listID_Lastpos = oldAllListID_LastPos;

                                backup.g_list_GUID = oldAllListGUID;
                            }

                            // set backup listitems
                            backup.SelectedItems = Convert(backupItems);

                            // The flag is reset before Backup runs, so it becomes 1 again only if
                            // this batch leaves an unfinished list.
                            need2Continue = 0;
                            backup.Backup();

                            // On cancellation the loop ends before any result is read.
                            // backupResult is still Succeeded here, so result stays 0 unless the
                            // finally block fails.
                            if (ExceptionHandlerFactory.Instance.GetCanceledFlag())
                            {
                                break;
                            }
                            // without the memory-saving backup (IsUseMemoryFix), no list is left to continue in a next batch
                            backup.g_list_GUID = backup.g_list_GUID ?? new Dictionary<Guid, ListItemCollectionPosition>();
                            backup.g_listID_Lastpos = backup.g_listID_Lastpos ?? new Dictionary<Guid, int>();
                            // The webs and list GUID positions are copied into new collections
                            // before the instance is dropped, so the next batch still gets them
                            // after backup is set to null.
                            oldAllArcWebs = new List<ArcWebWithChange>(backup.g_allArcWebs.Count());
                            foreach (ArcWebWithChange item in backup.g_allArcWebs)
                            {
                                oldAllArcWebs.Add(item);
                            }

                            oldAllListGUID = new Dictionary<Guid, ListItemCollectionPosition>(backup.g_list_GUID.Count);
                            foreach (var oldAllListGUID_Item in backup.g_list_GUID)
                            {
                                oldAllListGUID.Add(oldAllListGUID_Item.Key, oldAllListGUID_Item.Value);
                            }

                            // The last-position map is rebuilt only when this batch reported some
                            // lists, and only entries above zero are kept. For example, {A:500,
                            // B:0} keeps A:500 and sets need2Continue to 1, while {A:0} keeps
                            // nothing and ends the loop.
                            if (backup.g_listID_Lastpos.Count > 0)
                            {
                                if (oldAllListID_LastPos != null)
                                    oldAllListID_LastPos = null;

                                oldAllListID_LastPos = new Dictionary<Guid, int>(backup.g_listID_Lastpos.Count);
                            }
                            foreach (KeyValuePair<Guid, int> listincomplete in backup.g_listID_Lastpos)
                            {
                                LogFactory.LogInstance.WriteInfo(string.Format(" listincomplete.Key :{0}, listincomplete.Value : {1}", listincomplete.Key, listincomplete.Value));
                                if (listincomplete.Value > 0)
                                {
                                    need2Continue = 1;
                                    oldAllListID_LastPos.Add(listincomplete.Key, listincomplete.Value);
                                }
                            }
                            LogFactory.LogInstance.WriteInfo(string.Format(" need2Continue : {0} ", need2Continue));
                            // The result is read only from the batch that ends the loop.
                            if (need2Continue == 0)
                                backupResult = backup.GetBackupResult();

                            // Clearing the reference and forcing a collection lets the finished
                            // batch's objects be reclaimed before the next batch allocates its own
                            // pools and instance.
                            backup = null;
                            GC.Collect();
                        }
                        while (need2Continue > 0);
                        LogFactory.LogInstance.WriteInfo(string.Format(" Completed Processing the all list and list items "));
                        // A Failed result from the last batch is the only way the full path
                        // returns -1 without an exception.
                        if (backupResult == BackupResult.Failed)
                        {
                            result = -1;
                        }
                    }
                    else
                    {
                        // for site backup, when one site backup need continue, progress body will be blocked until the next site backup start
                        // this function must be invoked before invoking other progress function to indicate current thread id
                        ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

                        LogFactory.LogInstance.WriteInfo("Start Incremental Backup");
                        // used to store catalog
                        string dbPath = tempFolderObj.GetCurrentCatalogTempFolder();
                        // An incremental backup starts from the previous catalog: it is copied
                        // from localDestFolder into the temp catalog folder before the db pool is
                        // opened on that folder.
                        tempFolderObj.CopyLastCatalogToTempFolder(localDestFolder);

                        SharePointDbContextPool.InitPool(dbPath);
                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, domainwithtenant, pathOfCertificate, certificatePassword, certificateMethod);

                        // false selects the incremental instance, while the full path passes true.
                        BackupForChange backup = BackupFactory.GetInstance(localDestFolder, userName, clientId, rootSiteUrl, false, dbPath);

                        // set backup listitems
                        backup.SelectedItems = Convert(backupItems);

                        backup.Backup();
                        if (backup.GetBackupResult() == BackupResult.Failed)
                        {
                            result = -1;
                        }
                    }
                    stopWatch.Stop();
                    // A thrown exception skips the summary and jumps to the catch block.
                    BackupSummary(stopWatch.Elapsed, ProgressManager.GetTotalFileTransferDataSize());
                }
                catch (Exception ex)
                {
                    if (File.Exists(pathOfCertificate))
                    {
                        File.Delete(pathOfCertificate);
                    }

                    ExistReason existReason;
                    // If the exception handler recorded an exist reason, it is logged as the job's
                    // failure reason before the exception type decides the result.
                    if (ExceptionHandlerFactory.Instance.GetExistReason(out existReason))
                        ProgressManager.Instance.LogJobFailedWithExistReason(existReason);
                    // Cancellation counts as success and returns 0; any other exception returns
                    // -1.
                    if (ex is OperationCanceledException)
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.Info, "RunBackup job canceled!!!", ex, true);
                        result = 0;
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.Info, "RunBackup exception and failed", ex, true);
                        result = -1;
                    }
                }
                finally
                {
                    try
                    {
                        // The catalog copy and the Version.log write run after success, failure
                        // and cancellation alike, so the temp catalog always replaces the one in
                        // localDestFolder.
                        long catalogSize = tempFolderObj.CopyTempToCurrentCatalog(localDestFolder, true, true);
                        LogFactory.LogInstance.WriteInfo(string.Format("Copy catalog successfully, the size {0}.", catalogSize));
                        ProgressManager.Instance.CatalogCopySuccess(catalogSize);

                        string dbVersionFile = IOEx.PathCombine(localDestFolder, "Version.log");
                        DbVersion.WriteNewestDbVersionToFile(dbVersionFile);

                        if (File.Exists(pathOfCertificate))
                            File.Delete(pathOfCertificate);
                    }
                    catch (Office365ExistException ex)
                    {
                        // A failure while saving the catalog overrides any earlier result with -1.
                        // An exist reason, thrown directly or wrapped as the inner exception of an
                        // Office365Exception, is logged as the job failure reason.
                        ProgressManager.Instance.LogJobFailedWithExistReason(ex.ExistReason);
                        result = -1;
                    }
                    catch (Office365Exception ex)
                    {
                        if (ex.InnerException != null && ex.InnerException is Office365ExistException)
                        {
                            ProgressManager.Instance.LogJobFailedWithExistReason(((Office365ExistException)ex.InnerException).ExistReason);
                            result = -1;
                        }
                        else
                        {
                            LogFactory.LogInstance.WriteException(LogLevel.Info, "RunBackup exception and failed", ex, true);
                            result = -1;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.Info, "RunBackup exception and failed", ex, true);
                        result = -1;
                    }
                    // This repeated delete covers the case where the catalog copy threw before
                    // reaching the delete inside the try.
                    if (File.Exists(pathOfCertificate))
                        File.Delete(pathOfCertificate);
                }
            }

            return result;
        }

        /// <summary>
        /// Backs up many sites in one job, each through PerformBackup into the shared catalog at
        /// dbPath. An exception from one site is logged and the loop moves on, so only errors
        /// outside the per-site calls set -1. BackupEnd runs in the finally block only when result
        /// is not -1, and its value becomes the return value.
        /// </summary>
        public int RunBackupMultipleSite(string userName, string password,
            bool isFull, string localDestFolder,
            IRootSiteUrlCollection backupItems, bool isAutoProtected, ISharePointObjectCollection excludedItems, string siteType)
        {
            // NewSitesInfo starts empty on every run; BackupEnd later serialises it into
            // SitesInfo.xml, replacing the previous file.
            NewSitesInfo.Sites = new Dictionary<string, SiteInfo>();
            int result = 0;
            ThreadData.LogFileNameSuffix = string.Format("SP365_Backup_{0}", ThreadData.JobId);
            using (var contextProtect = ContextProtectUtil.Protect())

            {
                try
                {
                    // The upgrade runs before the temp folder and site loop exist, so a failure
                    // here is only logged and rethrown; BackupEnd does not run.
                    ContextForUpgrade.Upgrade(localDestFolder, true);
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteException("RunBackup", LogLevel.Error, ex.Message, ex, true);
                    throw;
                }

                SiteProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);
                
                TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                var tempFolderObj = TempFolderObj.NewBackupTempFolderObj();
                // The site type is kept in the shared config for the length of the job and set
                // back to null in the finally block.
                CloudConfig.Instance.BackupSiteType = siteType;
                try
                {

                    // used to store catalog
                    string dbPath = tempFolderObj.GetCurrentCatalogTempFolder();
                    // Only an incremental backup loads the previous catalog into the temp folder;
                    // a full backup does not copy it.
                    if (!isFull)
                    {
                        tempFolderObj.CopyLastCatalogToTempFolder(localDestFolder);
                    }

                    SiteProgressManager.Instance.BeginCalcSitesCount();



                    // With auto-protection, sites come from discovery rather than backupItems, and
                    // excludedItems is passed to that discovery.
                    if (isAutoProtected)
                    {
                        LogFactory.LogInstance.WriteDebug("AutoProtection is Enabled...");

                        ISharePointObjectCollection discoverlist = null;

                        // discoverlist is filled through the out parameter, and GetNext is called
                        // once per index, so the count and the items stay in step.
                        AutoProtectBrowseForBackupMultipleSite(userName, password, siteType, out discoverlist, excludedItems);
                        int count = discoverlist.GetCount();
                        if (count > 0)
                        {
                            for (int i = 0; i < count; i++)
                            {
                                try
                                {
                                    // Before each site, a probe file TestWrite_i.log is written to
                                    // localDestFolder, kept for half a second and deleted. Any
                                    // error in this probe is ignored, and the site is still backed
                                    // up.
                                    string testfilename = IOEx.PathCombine(localDestFolder, string.Format("TestWrite_{0}.log", i));
                                    DbVersion.WriteNewestDbVersionToFile(testfilename);
                                    Thread.Sleep(500);
                                    IOEx.FileDelete(testfilename);
                                }
                                catch (Exception testwriteEx)
                                {
                                }

                                // The progress manager is re-initialised for this thread on every
                                // site. The total count, the 1-based index and the display name
                                // are set before BackupSiteStart.
                                SiteProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);
                                SiteProgressManager.Instance.SetSitesTotalCount(count);
                                SharePointObject obj = discoverlist.GetNext();
                                SiteProgressManager.Instance.SetCurrentSiteCount(i + 1);
                                // The display name is the last URL segment: a URL ending in
                                // "/sites/hr" shows "hr", while one ending in '/' has an empty
                                // last segment and shows the full URL.
                                SiteProgressManager.Instance.SetCurrentSiteName(!obj.Url.Split('/').Last().Equals(string.Empty) ? obj.Url.Split('/').Last() : obj.Url);// for valid backup performed sites
                                SiteProgressManager.Instance.BackupSiteStart();
                                try
                                {
                                    // Auto-protected sites pass a null item collection, while the
                                    // explicit path passes each root site's own collection. Every
                                    // site shares the same dbPath.
                                    PerformBackup(obj.Url, userName, password, isFull, localDestFolder, null, dbPath);
                                }
                                catch (Exception ex)
                                {
                                    // A per-site failure is only logged, and errors from the
                                    // logging itself are swallowed, so the next site is still
                                    // tried.
                                    try
                                    {
                                    LogFactory.LogInstance.WriteInfo(string.Format("PerformBackup Exception - {0}", ex.Message));
                                    }
                                    catch (Exception justIgnore)
                                    {
                                    }
                                }

                                // Cancellation is checked after each site and skips the rest.
                                // result is still 0, so the finally block still runs BackupEnd.
                                if (ExceptionHandlerFactory.Instance.GetCanceledFlag())
                                {
                                    break; //User cancelled the job
                                }
                            }
                        }



                    }
                    else
                    {
                        // The explicit path walks the root site URL objects given by the caller,
                        // each carrying its own selected item collection.
                        int count = backupItems.GetCount();
                        for (int i = 0; i < count; i++)
                        {
                            try
                            {
                                string testfilename = IOEx.PathCombine(localDestFolder, string.Format("TestWrite_{0}.log", i));
                                DbVersion.WriteNewestDbVersionToFile(testfilename);
                                Thread.Sleep(500);
                                IOEx.FileDelete(testfilename);
                            }
                            catch (Exception testwriteEx)
                            {
                            }
                            SiteProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

                            RootSiteUrlObject obj = backupItems.GetNext();
                            SiteProgressManager.Instance.SetSitesTotalCount(count);
                            SiteProgressManager.Instance.SetCurrentSiteCount(i + 1);
                            SiteProgressManager.Instance.SetCurrentSiteName(!obj.RootSiteUrl.Split('/').Last().Equals(string.Empty) ? obj.RootSiteUrl.Split('/').Last() : obj.RootSiteUrl);// for valid backup performed sites
                            SiteProgressManager.Instance.BackupSiteStart();
                            try
                            {
                            PerformBackup(obj.RootSiteUrl, userName, password, isFull, localDestFolder, obj.SharePointObjectCollection, dbPath);
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                LogFactory.LogInstance.WriteInfo(string.Format("PerformBackup Exception - {0}", ex.Message));
                                }
                                catch (Exception justIgnore)
                                {
                                }
                            }
                            if (ExceptionHandlerFactory.Instance.GetCanceledFlag())
                            {
                                break; //User cancelled the job
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only exceptions outside the per-site calls reach here, and -1 also stops
                    // BackupEnd from copying the catalog.
                    result = -1;
                    try
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.Info, "RunBackupMultipleSite exception and failed", ex, true);
                    }
                    catch (Exception justignore)
                    {
                    }
                }
                finally
                {
                    if (result != -1)
                        result = BackupEnd(tempFolderObj, localDestFolder, userName, password);
                    CloudConfig.Instance.BackupSiteType = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Turns each code stored as a string in CloudConfig.Instance.ExceptionsList into an
        /// activity-log message. Code 429 uses the "O365_SharePoint_Skipped_Due_throttling"
        /// resource key, 2001 uses "O365_SPO_Skip_Processing_some_sites", and other codes are
        /// ignored. int.Parse throws on an entry that is not an integer. Each matching entry writes
        /// one message, so a repeated code gives repeated messages.
        /// </summary>
        public void PrintTheInformationAboutExceptions()
        {
            ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);
            for (var exceptionCounter = 0; exceptionCounter < CloudConfig.Instance.ExceptionsList.Count(); exceptionCounter++)
            { 
                switch (int.Parse(CloudConfig.Instance.ExceptionsList[exceptionCounter]))
                {
                    case 429:
                         // A null message info means no entry is written for that code.
                         MessageInfo messageInfo = ExceptionHandlerFactory.Instance.GetActivityLogInfo(null, "", ResouceType.Status, "O365_SharePoint_Skipped_Due_throttling");
                         if (messageInfo != null)
                         {
                             ProgressManager.Instance.WriteActivityLog(messageInfo);
                         }
                        break;
                    case 2001:
                         MessageInfo messageInfo1 = ExceptionHandlerFactory.Instance.GetActivityLogInfo(null, "", ResouceType.Status, "O365_SPO_Skip_Processing_some_sites");
                         if (messageInfo1 != null)
                         {
                             ProgressManager.Instance.WriteActivityLog(messageInfo1);
                         }
                        break;
                }
            }
        }

        /// <summary>
        /// Finishes a multi-site job. It copies the temp catalog and writes Version.log, deletes
        /// local files of removed sites, rewrites SitesInfo.xml and reports collected codes. It
        /// returns -1 only when the catalog copy or the Version.log write throws; errors in the
        /// cleanup or in rewriting SitesInfo.xml are logged as warnings only.
        /// </summary>
        private int BackupEnd(TempFolderObj.TempFolderForBackupObj tempFolderObj, string localDestFolder, string username, string userpassword)
        {
            int result = 0;
            using (var contextProtect = ContextProtectUtil.Protect())
            {
                SiteProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);
                try
                {
                    // The catalog is copied first, so a failure here skips both the removed-site
                    // cleanup and the SitesInfo.xml rewrite.
                    long catalogSize = tempFolderObj.CopyTempToCurrentCatalog(localDestFolder, true, true);
                    LogFactory.LogInstance.WriteInfo(string.Format("Copy catalog successfully, the size {0}.", catalogSize));
                    SiteProgressManager.Instance.CatalogCopySuccess(catalogSize);

                    string dbVersionFile = IOEx.PathCombine(localDestFolder, "Version.log");
                    DbVersion.WriteNewestDbVersionToFile(dbVersionFile);
                    //After backuping of all the sites we need to delete the removed sites db files
                    try
                    {
                        SitesInfo oldSitesInfo = new SitesInfo();
                        LogFactory.LogInstance.WriteWarning(string.Format("FilePath, {0}", Path.Combine(localDestFolder, "SitesInfo.xml")));
                        // The old file is read as JSON before it is rewritten below, so the
                        // comparison uses the previous run's site list.
                        oldSitesInfo = oldSitesInfo.JSONDeSerialise(Path.Combine(localDestFolder, "SitesInfo.xml"));//Get information from old SitesInfo.xml
                        if (oldSitesInfo != null)//if there are sites info present in the SitesInfo.xml files
                        {
                            foreach (var obj in oldSitesInfo.Sites)//for all the sites present
                            {
                                LogFactory.LogInstance.WriteInfo(string.Format("Checking for the Site {0} to delete", obj.Key));
                                // A site named in UnavailableSites goes straight to deletion. Any
                                // other site is checked with CheckIfSitePresent: -1 also sends it
                                // to deletion, and any other value keeps its files through
                                // continue.
                                if (!UnavailableSites.Contains(obj.Key))//if the site is not marked unavailable then check for its availability
                                {
                                    LogFactory.LogInstance.WriteInfo(string.Format("The Site is processed in the backupp job or checkifexists is not applied on the Site {0}", obj.Key));
                                    int siteResult = CheckIfSitePresent(obj.Key, username, userpassword);
                                    if (siteResult == -1)
                                    {
                                        LogFactory.LogInstance.WriteInfo(string.Format("Site {0}, deleted from the ", obj.Key));
                                    }
                                    else
                                    {
                                        LogFactory.LogInstance.WriteInfo(string.Format("The Site {0} needs to delete", obj.Key));
                                        continue;
                                    }
                                }
                                LogFactory.LogInstance.WriteInfo(string.Format("The Site {0} needs to delete", obj.Key));
                                LogFactory.LogInstance.WriteInfo(string.Format("SiteDBFilePath, {0}", obj.Value.SiteDBFileName));
                                // Files are deleted in this order: the site db file, each web's db
                                // file and its lists' db files, then the site folder. Each failed
                                // delete is logged and the next one is tried.
                                try
                                {
                                    IOEx.FileDelete(Path.Combine(localDestFolder, obj.Value.SiteDBFileName));
                                }
                                catch (Exception e)
                                {
                                    LogFactory.LogInstance.WriteWarning(string.Format(" Failed to delete site dbfile, {0}, Exception {1}", obj.Value.SiteDBFileName, e.Message.ToString()));
                                }
                                foreach (var webFiles in obj.Value.Webs)//delete the web db files
                                {
                                    // Code "2001" is added at most once here, no matter how many
                                    // web files are deleted, for
                                    // PrintTheInformationAboutExceptions to report in the finally
                                    // block.
                                    if (!CloudConfig.Instance.ExceptionsList.Contains("2001"))
                                        CloudConfig.Instance.ExceptionsList.Add("2001");
                                    LogFactory.LogInstance.WriteInfo(string.Format("webFiles.WebDBFilePath, {0}", webFiles.WebDBFileName));
                                    try
                                    {
                                        IOEx.FileDelete(Path.Combine(localDestFolder, webFiles.WebDBFileName));
                                    }
                                    catch (Exception e)
                                    {
                                        LogFactory.LogInstance.WriteWarning(string.Format(" Failed to delete web dbfile, {0}, Exception {1}", webFiles.WebDBFileName, e.Message.ToString()));
                                    }
                                    foreach (var listFiles in webFiles.ListsInfo)//delete the list db files
                                    {
                                        LogFactory.LogInstance.WriteInfo(string.Format("listFiles.ListDBFilePath, {0}", listFiles.ListDBFileName));
                                        try
                                        {
                                            IOEx.FileDelete(Path.Combine(localDestFolder, listFiles.ListDBFileName));
                                        }
                                        catch (Exception e)
                                        {
                                            LogFactory.LogInstance.WriteWarning(string.Format(" Failed to delete list file DB {0}, Exception {1}", listFiles.ListDBFileName, e.Message.ToString()));
                                        }
                                    }
                                }

                                LogFactory.LogInstance.WriteInfo(string.Format("obj.Value.SiteLocalDestFolder, {0}", obj.Value.SiteLocalDestFolder));
                                try
                                {
                                    IOEx.DirectoryDelete(Path.Combine(localDestFolder, obj.Value.SiteLocalDestFolder));
                                }
                                catch (Exception e)
                                {
                                    LogFactory.LogInstance.WriteWarning(string.Format(" Failed to delete site folder, {0}, Exception {1}", obj.Value.SiteLocalDestFolder, e.Message.ToString()));
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Failed to delete the files for which site were deleted, {0}", ex.Message.ToString()));
                    }
                    try
                    {
                        // The old SitesInfo.xml is deleted and recreated with NewSitesInfo
                        // serialised as JSON. A failed delete is only logged, and the file is
                        // still created.
                        if (NewSitesInfo != null)
                        {
                            try
                            {
                                IOEx.FileDelete(Path.Combine(localDestFolder, "SitesInfo.xml"));
                            }
                            catch (Exception ex)
                            {
                                LogFactory.LogInstance.WriteWarning(string.Format(" Failed to delete site folder, {0}, Exception {1}", Path.Combine(localDestFolder, "SitesInfo.xml"), ex.Message.ToString()));
                            }

                            SafeFileHandle sitesinfoFileHandle = null;
                            using (FileStream sitesinfoFileStream = IOEx.CreateFileStream(Path.Combine(localDestFolder, "SitesInfo.xml"), true, out sitesinfoFileHandle))
                            {
                                using (StreamWriter writer = new StreamWriter(sitesinfoFileStream))
                                {
                                    writer.Write(NewSitesInfo.JSONSerialise(NewSitesInfo));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Failed to Serialize the data into xml {0}", ex.Message.ToString()));
                    }
                }
                catch (Office365ExistException ex)
                {
                    // As in RunBackupMFA, an exist reason, thrown directly or as the inner
                    // exception of an Office365Exception, is logged as the failure reason, and any
                    // of these errors sets -1.
                    SiteProgressManager.Instance.LogJobFailedWithExistReason(ex.ExistReason);
                    result = -1;
                }
                catch (Office365Exception ex)
                {
                    if (ex.InnerException != null && ex.InnerException is Office365ExistException)
                    {
                        SiteProgressManager.Instance.LogJobFailedWithExistReason(((Office365ExistException)ex.InnerException).ExistReason);
                        result = -1;
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.Info, "RunBackup exception and failed", ex, true);
                        result = -1;
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.Info, "RunBackup exception and failed", ex, true);
                        result = -1;
                    }
                    catch (Exception justignore)
                    {
                    }
                }
                finally
                {
                    // Exception codes collected during the job become activity-log messages
                    // whether or not the catalog steps succeeded.
                    PrintTheInformationAboutExceptions();
                }
            }

            return result;
        }
    }
}
