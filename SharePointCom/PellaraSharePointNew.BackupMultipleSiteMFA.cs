/*
 * Runs a certificate-authenticated backup of several SharePoint sites, then writes the finished
 * catalog into the destination folder. RunBackupMultipleSiteMFA gets the site list either by
 * auto-protection browsing or from the given root-site collection, and calls PerformBackupMFA for
 * each site. It keeps going when one site throws and stops at the cancel flag. Only when that
 * phase returns 0 does BackupEndMFA run: it copies the temp catalog, removes stored data of sites
 * listed in the previous SitesInfo.xml that are unavailable or no longer found, and rewrites that
 * file from NewSitesInfo. PerformBackup, the username/password single-site variant, fills
 * NewSitesInfo.Sites and UnavailableSites, the shared state that the end phase reads.
 */
using System;
using System.IO;
using System.Linq;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.Protect.Backup;
using System.Collections.Generic;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Protect.Restore;
using Microsoft.SharePoint.Client;

namespace SharePointCom
{
    partial class PellaraSharePointNew
    {
        /// <summary>
        /// Finishing phase of the multi-site backup; returns 0 on success and -1 on failure. Only
        /// the catalog copy and the code before it can fail the job: the stale-site cleanup and the
        /// SitesInfo.xml rewrite each sit in their own try block, so their errors are logged as
        /// warnings and leave the return value at 0. Exit-reason exceptions are reported to the
        /// progress manager, either directly or when wrapped as the inner exception of an
        /// Office365Exception. The finally block prints the collected exception information and
        /// swallows any error from that.
        /// </summary>
        private int BackupEndMFA(Pellara.Office365.Exchange.Data.TempFolderObj.TempFolderForBackupObj tempFolderObj, string localDestFolder, string userName, string clientId, string certData, string certPassword)
        {
            int retValue = 0;

            // Switches the log suffix away from the "SP365_Backup_MFA_" one set when the backup
            // phase began, still keyed by the current job id.
            Pellara.Office365.Exchange.Progress.ThreadData.LogFileNameSuffix = string.Format("SP365_BackupCompleted_{0}", Pellara.Office365.Exchange.Progress.ThreadData.JobId);

            using (ContextProtectUtil.Protect())
            {
                // The progress manager is initialised again for this thread because the end phase
                // reports catalog-copy and failure events through SiteProgressManager.Instance.
                SiteProgressManager.InitProgressManager(
                    new Action<Pellara.Office365.SharePoint.Util.ProgressParam>(ProgressAction),
                    System.Threading.Thread.CurrentThread.ManagedThreadId);

                try
                {

                    // Copies the temp catalog built during the backup phase into the destination,
                    // and the returned size is logged and reported. An exception here is not
                    // caught locally, so it goes to the outer handlers, the method returns -1, and
                    // cleanup and the SitesInfo.xml rewrite are both skipped.
                    long lRet = tempFolderObj.CopyTempToCurrentCatalog(localDestFolder, true, true);
                    LogFactory.LogInstance.WriteInfo(string.Format("Copy catalog successfully, the size {0}.", lRet));
                    SiteProgressManager.Instance.CatalogCopySuccess(lRet);

                    // Version.log is written only after the catalog copy has succeeded.
                    string target = IOEx.PathCombine(localDestFolder, "Version.log");
                    Pellara.Office365.SharePoint.Protect.Upgrade.DbVersion.WriteNewestDbVersionToFile(target);

                    //Remove the deleted users and sites
                    try
                    {
                        // Reads the previous run's SitesInfo.xml from the destination with
                        // JSONDeSerialise, which matches the JSONSerialise call that writes it
                        // further down. A null result skips the whole stale-site cleanup.
                        SitesInfo siteInfo = new SitesInfo();
                        LogFactory.LogInstance.WriteWarning(string.Format("FilePath, {0}", Path.Combine(localDestFolder, "SitesInfo.xml")));
                        siteInfo = siteInfo.JSONDeSerialise(Path.Combine(localDestFolder, "SitesInfo.xml"));
                        if (siteInfo != null)
                        {
                            // The certificate is stored in a file so its path can be passed to
                            // CheckIfSitePresentMFA; the finally block below removes that file
                            // even if the loop throws.
                            string certFilePath = Pellara.Office365.Exchange.EwsApi.Interface.EwsServiceExtension.CreateFileForStoringCertificate(certData, certPassword);
                            try
                            {
                            foreach (var obj in siteInfo.Sites)
                            {
                                LogFactory.LogInstance.WriteInfo(string.Format("Checking for the Site {0} to delete", obj.Key));
                                // Decides per site whether to delete. A URL already in
                                // UnavailableSites is deleted without a remote check. Any other
                                // URL is checked: a result of -1 falls through to deletion, and
                                // any other value continues to the next site and keeps its data.
                                // Example: with A unavailable and B checking as 0, A's files are
                                // deleted and B's are kept.
                                if (!UnavailableSites.Contains(obj.Key))
                                {
                                    LogFactory.LogInstance.WriteInfo(string.Format("The Site is processed in the backupp job or checkifexists is not applied on the Site {0}", obj.Key));                                    
                                    int siteCheckValue = CheckIfSitePresentMFA(obj.Key, userName, clientId, certFilePath, certPassword, "ClientCertificate");
                                    if ((-1 == siteCheckValue))
                                    {
                                        LogFactory.LogInstance.WriteInfo(string.Format("Site {0}, deleted from the ", obj.Key));
                                    }
                                    else
                                    {
                                        LogFactory.LogInstance.WriteInfo(string.Format("The Site {0} needs to delete", obj.Key));
                                        continue;
                                    }
                                }
                                // From here on the site's stored data is removed: first the site
                                // DB file, then each web and list DB file, and finally the site
                                // folder. All paths are relative to localDestFolder.
                                LogFactory.LogInstance.WriteInfo(string.Format("The Site {0} needs to delete", obj.Key));
                                LogFactory.LogInstance.WriteInfo(string.Format("SiteDBFilePath, {0}", obj.Value.SiteDBFileName));
                                // Each delete has its own try block, so one missing or locked file
                                // is logged and the remaining deletes still run.
                                try
                                {
                                    IOEx.FileDelete(Path.Combine(localDestFolder, obj.Value.SiteDBFileName));
                                }
                                catch (Exception ex)
                                {
                                    LogFactory.LogInstance.WriteWarning(string.Format(" Failed to delete site dbfile, {0}, Exception {1}", obj.Value.SiteDBFileName, ex.Message.ToString()));
                                }                                
                                // Webs are walked only for sites chosen for deletion, so "2001"
                                // joins the exceptions list only when at least one such site has a
                                // web.
                                foreach (var webFiles in obj.Value.Webs)
                                {
                                    // The Contains guard keeps "2001" from being added more than
                                    // once across webs and sites.
                                    if (!Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.ExceptionsList.Contains("2001"))
                                        Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.ExceptionsList.Add("2001");
                                    LogFactory.LogInstance.WriteInfo(string.Format("webFiles.WebDBFilePath, {0}", webFiles.WebDBFileName));
                                    try
                                    {
                                        IOEx.FileDelete(Path.Combine(localDestFolder, webFiles.WebDBFileName));
                                    }
                                    catch (Exception ex)
                                    {
                                        LogFactory.LogInstance.WriteWarning(string.Format(" Failed to delete web dbfile, {0}, Exception {1}", webFiles.WebDBFileName, ex.Message.ToString()));
                                    }
                                    foreach (var listFiles in webFiles.ListsInfo)
                                    {
                                        LogFactory.LogInstance.WriteInfo(string.Format("listFiles.ListDBFilePath, {0}", listFiles.ListDBFileName));
                                        try
                                        {
                                            IOEx.FileDelete(Path.Combine(localDestFolder, listFiles.ListDBFileName));
                                        }
                                        catch (Exception ex)
                                        {
                                            LogFactory.LogInstance.WriteWarning(string.Format(" Failed to delete list file DB {0}, Exception {1}", listFiles.ListDBFileName, ex.Message.ToString()));
                                        }
                                    }
                                }
                                LogFactory.LogInstance.WriteInfo(string.Format("obj.Value.SiteLocalDestFolder, {0}", obj.Value.SiteLocalDestFolder));
                                
                                // The folder is removed after the individual DB files, so a failed
                                // file delete above does not stop the folder delete from being
                                // tried.
                                try
                                {
                                    IOEx.DirectoryDelete(Path.Combine(localDestFolder, obj.Value.SiteLocalDestFolder));
                                }
                                catch (Exception ex)
                                {
                                    LogFactory.LogInstance.WriteWarning(string.Format(" Failed to delete site folder, {0}, Exception {1}", obj.Value.SiteLocalDestFolder, ex.Message.ToString()));
                                }
                            }

                            }
                            finally
                            {
                            // Deletes the stored certificate file only when a path was returned
                            // and the file still exists.
                            if (!string.IsNullOrEmpty(certFilePath))
                            {
                                if (IOEx.FileExist(certFilePath))
                                {
                                    LogFactory.LogInstance.WriteDebug("Deleted the certificate file", certFilePath);
                                    IOEx.FileDelete(certFilePath);
                                }
                            }
                            }
                        }
                    }
                    catch (Exception ex)
                    { 
                        LogFactory.LogInstance.WriteWarning(string.Format("Failed to delete the files for which site were deleted, {0}", ex.Message.ToString()));
                    }


                    //  Update the site information to the SitesInfo.xml located in the localDestFolder
                    try
                    {
                        // With NewSitesInfo null, the old SitesInfo.xml is left untouched.
                        if (NewSitesInfo != null)
                        {
                            // The old file is removed first because the new one is opened with
                            // CreateNew. If this delete fails, the create below is expected to
                            // throw, which the outer catch logs as a warning.
                            try
                            {
                                IOEx.FileDelete(Path.Combine(localDestFolder, "SitesInfo.xml"));
                            }
                            catch (Exception ex)
                            {
                                LogFactory.LogInstance.WriteWarning(string.Format(" Failed to delete site folder, {0}, Exception {1}", Path.Combine(localDestFolder, "SitesInfo.xml"), ex.Message.ToString()));
                            }                            
                            Microsoft.Win32.SafeHandles.SafeFileHandle hFile = null;
                            using (var myStream = IOEx.CreateFileStream(Path.Combine(localDestFolder, "SitesInfo.xml"), true, out hFile, IOExFileMode.CreateNew))
                            {
                                using (StreamWriter callWriter = new StreamWriter(myStream))
                                {
                                    // NewSitesInfo.Sites is emptied at the start of
                                    // RunBackupMultipleSiteMFA and filled as sites are backed up,
                                    // so the file written here lists the sites added during this
                                    // run, not the earlier entries.
                                    callWriter.Write(this.NewSitesInfo.JSONSerialise(this.NewSitesInfo));
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Failed to Serialize the data into xml {0}", e.Message.ToString()));
                    }
                }
                catch (Office365ExistException ex)
                {
                    SiteProgressManager.Instance.LogJobFailedWithExistReason(ex.ExistReason);
                    retValue = -1;
                }
                catch (Office365Exception ex)
                {
                    // An exit reason wrapped inside an Office365Exception is unwrapped and
                    // reported the same way; other Office365Exceptions are logged as errors. Every
                    // branch returns -1.
                    if (ex.InnerException != null && ex.InnerException is Office365ExistException)
                    {
                        SiteProgressManager.Instance.LogJobFailedWithExistReason((ex.InnerException as Office365ExistException).ExistReason);
                        retValue = -1;
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.LOG_ERROR, "RunBackup exception and failed", ex, true);
                        retValue = -1;
                    }
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.LOG_ERROR, "RunBackup exception and failed", ex, true);
                    retValue = -1;
                }
                finally
                {
                    // Errors while printing the exception summary are swallowed so they cannot
                    // replace the return value already chosen.
                    try
                    {
                        PrintTheInformationAboutExceptions();
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            return retValue;
        }
        /// <summary>
        /// Entry point for a certificate-based multi-site backup. It returns -1 if setup or the
        /// site loop throws outside the per-site try blocks; otherwise it returns whatever
        /// BackupEndMFA returns. A failure inside a single site's backup is only logged, so it
        /// leaves the result at 0. If ContextForUpgrade.Upgrade throws, the exception propagates to
        /// the caller after logging, and neither the site loop nor BackupEndMFA runs.
        /// </summary>
        public int RunBackupMultipleSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, bool isFull, string localDestFolder, IRootSiteUrlCollection backupItems, bool isAutoProtected, ISharePointObjectCollection excludedItems, string siteType)
        {
            // NewSitesInfo must already be non-null. Its Sites dictionary is replaced with an
            // empty one so only sites backed up in this run are written back by BackupEndMFA.
            NewSitesInfo.Sites = new System.Collections.Generic.Dictionary<string, Pellara.Office365.SharePoint.Protect.Backup.SiteInfo>();
            int retValue = 0;

            Pellara.Office365.Exchange.Progress.ThreadData.LogFileNameSuffix = string.Format("SP365_Backup_MFA_{0}", Pellara.Office365.Exchange.Progress.ThreadData.JobId);

            using (ContextProtectUtil.Protect())
            {
                try
                {
                    // The upgrade runs before the main try block, so after it is logged its
                    // rethrow bypasses the finally block that calls BackupEndMFA.
                    Pellara.Office365.SharePoint.Protect.Upgrade.ContextForUpgrade.Upgrade(localDestFolder, true);
                }
                catch (Exception e)
                {
                    LogFactory.LogInstance.WriteException("RunBackup", LogLevel.LOG_WARNING, e.Message, e, true);
                    throw;
                }

                SiteProgressManager.InitProgressManager(
                    new Action<Pellara.Office365.SharePoint.Util.ProgressParam>(ProgressAction),
                    System.Threading.Thread.CurrentThread.ManagedThreadId);

                // The temp root is set for SharePoint before the temp folder object is created.
                // The same object is handed to BackupEndMFA at the end so it can copy its catalog.
                Pellara.Office365.Exchange.Data.TempFolderObj.SetRootTempFolderName(Pellara.Office365.Exchange.Data.AppType.SharePoint);
                var tempFolderObj = Pellara.Office365.Exchange.Data.TempFolderObj.NewBackupTempFolderObj();
                // set the site-type
                Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.BackupSiteType = siteType;
                try
                {
                    // One temp catalog folder is shared by every site backed up in this run.
                    string catalogTempDir = tempFolderObj.GetCurrentCatalogTempFolder();
                    // Incremental runs copy the destination's last catalog into the temp folder
                    // first; full runs skip this copy.
                    if (!isFull)
                    {
                        tempFolderObj.CopyLastCatalogToTempFolder(localDestFolder);
                    }

                    // A failed prerequisite check throws into the catch below, sets -1 and so
                    // skips BackupEndMFA.
                    Pellara.Office365.Exchange.EwsApi.Interface.EwsServiceExtension.CheckOffice365Prerequisites(false, true);

                    SiteProgressManager.Instance.BeginCalcSitesCount();
                    // With auto-protection the site list comes from browsing, filtered by
                    // excludedItems, and backupItems is not used. Otherwise backupItems supplies
                    // the root sites and their selected items.
                    if (isAutoProtected)
                    {
                        LogFactory.LogInstance.WriteDebug("AutoProtection is Enabled...");
                        ISharePointObjectCollection objCollection;

                        // Get the list of all the sites under the root site collection
                        AutoProtectBrowseForBackupMultipleSiteMFA(userName, clientId, certificateData, certificatePassword, siteType, out objCollection, excludedItems);
                        int siteCount = objCollection.GetCount();
                        // With no sites found the loop is skipped, retValue stays 0, and
                        // BackupEndMFA still runs.
                        if (siteCount > 0)
                        {
                            for (int idx = 0; idx < siteCount; idx++)
                            {

                                //TestWrite
                                try
                                {
                                    // Before each site, writes a numbered probe file into the
                                    // destination, waits 500 ms and deletes it. Failures are
                                    // ignored, so this never stops the loop, but it adds half a
                                    // second per site: 20 sites add 10 seconds.
                                    string filePath = IOEx.PathCombine(localDestFolder, string.Format("TestWrite_{0}.log", idx));
                                    Pellara.Office365.SharePoint.Protect.Upgrade.DbVersion.WriteNewestDbVersionToFile(filePath);
                                    System.Threading.Thread.Sleep(500);
                                    IOEx.FileDelete(filePath);
                                }
                                catch (Exception)
                                {
                                }

                                // The progress manager is initialised again and the total set
                                // again on every iteration, before the current site is reported.
                                SiteProgressManager.InitProgressManager(
                                    new Action<Pellara.Office365.SharePoint.Util.ProgressParam>(ProgressAction),
                                    System.Threading.Thread.CurrentThread.ManagedThreadId);
                                SiteProgressManager.Instance.SetSitesTotalCount(siteCount);

                                // GetNext is called once per iteration, so the collection is
                                // consumed in order for exactly GetCount steps.
                                SharePointObject sharepointObject = objCollection.GetNext();
                                SiteProgressManager.Instance.SetCurrentSiteCount(idx + 1);
                                // The display name is the last '/' segment of the URL. When the
                                // URL ends in '/', that segment is empty and the full URL is shown
                                // instead: ".../sites/Team" shows "Team", while ".../sites/Team/"
                                // shows the whole URL.
                                SiteProgressManager.Instance.SetCurrentSiteName(!sharepointObject.Url.Split('/').Last().Equals(string.Empty) ? sharepointObject.Url.Split('/').Last() : sharepointObject.Url);
                                SiteProgressManager.Instance.BackupSiteStart();
                                try
                                {
                                    // Passes null for the item collection, whereas the manual
                                    // branch passes the root site's own
                                    // SharePointObjectCollection.
                                    PerformBackupMFA(sharepointObject.Url, userName, clientId, certificateData, certificatePassword, isFull, localDestFolder, null, catalogTempDir);
                                }
                                catch (Exception ex)
                                {
                                    try
                                    {
                                        LogFactory.LogInstance.WriteInfo(string.Format("PerformBackupMFA Exception - {0}", ex.Message));
                                    }
                                    catch (Exception) { }
                                }
                                // Cancellation is checked only between sites. Breaking here leaves
                                // retValue at 0, so BackupEndMFA still finalises the catalog for
                                // the sites already done.
                                if (ExceptionHandlerFactory.Instance.GetCanceledFlag())
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // The manual branch does the same per-site steps as the auto-protection
                        // branch, iterating the given root sites and passing each one's selected
                        // items.
                        int rootSiteCount = backupItems.GetCount();
                        for (int idx = 0; idx < rootSiteCount; idx++)
                        {

                            //TestWrite
                            try
                            {
                                string filePath = IOEx.PathCombine(localDestFolder, string.Format("TestWrite_{0}.log", idx));
                                Pellara.Office365.SharePoint.Protect.Upgrade.DbVersion.WriteNewestDbVersionToFile(filePath);
                                System.Threading.Thread.Sleep(500);
                                IOEx.FileDelete(filePath);
                            }
                            catch (Exception)
                            {
                            }

                            SiteProgressManager.InitProgressManager(
                                new Action<Pellara.Office365.SharePoint.Util.ProgressParam>(ProgressAction),
                                System.Threading.Thread.CurrentThread.ManagedThreadId);
                            SiteProgressManager.Instance.SetSitesTotalCount(rootSiteCount);

                            RootSiteUrlObject rootSiteUrlObject = backupItems.GetNext();
                            SiteProgressManager.Instance.SetCurrentSiteCount(idx + 1);
                            // Uses the same last-segment naming rule as the auto-protection
                            // branch, applied to RootSiteUrl.
                            SiteProgressManager.Instance.SetCurrentSiteName(!rootSiteUrlObject.RootSiteUrl.Split('/').Last().Equals(string.Empty) ? rootSiteUrlObject.RootSiteUrl.Split('/').Last() : rootSiteUrlObject.RootSiteUrl);
                            SiteProgressManager.Instance.BackupSiteStart();


                            try
                            {
                                PerformBackupMFA(rootSiteUrlObject.RootSiteUrl, userName, clientId, certificateData, certificatePassword, isFull, localDestFolder, rootSiteUrlObject.SharePointObjectCollection, catalogTempDir);
                            }
                            catch (Exception ex)
                            {
                                try
                                {
                                    LogFactory.LogInstance.WriteInfo(string.Format("PerformBackupMFA Exception - {0}", ex.Message));
                                }
                                catch (Exception) { }
                            }
                            // Stops after the current root site when the job has been canceled;
                            // the run is still finalised.
                            if (ExceptionHandlerFactory.Instance.GetCanceledFlag())
                            {
                                break;
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Reached only by exceptions outside the per-site try blocks, such as the
                    // catalog copy, the prerequisite check, browsing or progress setup. The -1
                    // prevents BackupEndMFA from running.
                    retValue = -1;
                    try
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.LOG_ERROR, "RunBackupMultipleSiteMFA exception and failed", ex, true);
                    }
                    catch (Exception) { }
                }
                finally
                {
                    // The end phase runs only after a successful backup phase, and its result
                    // becomes the method's return value. The site type is cleared in all cases.
                    if (retValue == 0)
                        retValue = BackupEndMFA(tempFolderObj, localDestFolder, userName, clientId, certificateData, certificatePassword);
                    // reset back the site-type
                    Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.BackupSiteType = null;
                }
            }
            return retValue;
        }
        /// <summary>
        /// Password-based backup of one root site, returning 0 or -1. A site the presence check
        /// reports as missing (-1) is added to UnavailableSites; a site that errors during the
        /// check (1) only fails. In both cases it returns before progress starts. A full backup
        /// with IsUseMemoryFix runs in passes until no list is left incomplete; other full backups
        /// and incremental backups run a single pass. Cancellation returns 0.
        /// </summary>
        private int PerformBackup(string rootSiteUrl, string userName, string password, bool isFull, string localDestFolder, ISharePointObjectCollection backupItems, string CatalogFolder)
        {
            int retValue = 0;
            bool bProgressStart = false;

            using (ContextProtectUtil.Protect())
            {
                try
                {
                    retValue = CheckIfSitePresent(rootSiteUrl, userName, password);
                    if ((-1 == retValue))
                    {
                        // Recording the URL here lets BackupEndMFA delete that site's stored data
                        // without a remote check if it is listed in the previous SitesInfo.xml.
                        UnavailableSites.Add(rootSiteUrl);
                        bProgressStart = false;
                        LogFactory.LogInstance.WriteWarning(string.Format("PerformBackup Site doesn't exists, RootSiteUrl {0}", rootSiteUrl));
                        return retValue;                        
                    }
                    else if (1 == retValue)
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Exception while accessing the site {0}", rootSiteUrl));
                        return -1;
                    }
                    else
                    {
                        // Once set, BackupSiteEnd is called in the finally block even if the
                        // backup throws.
                        bProgressStart = true;
                        Guid rootSiteId;
                        Pellara.Office365.Util.UriEx rootSiteuriEx;

                        // Create a stopwatch object to represent the backup-time
                        var stopwatch = new System.Diagnostics.Stopwatch();
                        stopwatch.Start();

                        // Init the properties for LoadQuery & Expression
                        Pellara.Office365.SharePoint.Network.LoadQueryExpression.InitProperties();

                        // Log all the configs
                        Pellara.Office365.Exchange.Util.Setting.CloudConfig.LogConfigToLogFile(Pellara.Office365.Exchange.Progress.JobType.BACKUP);

                        // Accumulates skipped files across all passes of the batched full backup;
                        // the single-pass paths assign it once.
                        long totalSkippedItemCount = 0;

                        if (isFull)
                        {
                            LogFactory.LogInstance.WriteInfo("Start Full Backup");                            

                            if (Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.IsUseMemoryFix)
                            {
                                // Nonzero means another pass is needed to continue incomplete
                                // lists. It starts at 0, so the first pass sets up a fresh backup
                                // instance.
                                int iBatchOrResumeFlag = 0;
                                System.Collections.Generic.List<Pellara.Office365.SharePoint.Protect.Backup.ArcWebWithChange> g_allArcWebs_last = null;
                                BackupResult result = BackupResult.SUCCESS;
                                Dictionary<Guid, ListItemCollectionPosition> lstlistItemCollPos = null;
                                Dictionary<Guid, int> listID_Lastpos = null;
                                do
                                {
                                    // Batch progress values are cleared only on continuation
                                    // passes, so the first pass starts from the state set up by
                                    // the caller.
                                    if (iBatchOrResumeFlag > 0)
                                    {
                                        Pellara.Office365.SharePoint.Util.ProgressManager.CleanupBatchValues();
                                    }
                                    ProgressManager.InitProgressManager(
                                        new Action<Pellara.Office365.SharePoint.Util.ProgressParam>(ProgressAction),
                                        System.Threading.Thread.CurrentThread.ManagedThreadId);

                                    LogFactory.LogInstance.WriteInfo(string.Format(" need2Continue : {0} ", iBatchOrResumeFlag));

                                    // The DB pool, SharePoint connection pool and backup instance
                                    // are created again on every pass; only the carried-over state
                                    // below links the passes.
                                    Pellara.Office365.SharePoint.Db.SharePointDbContextPool.InitPool(CatalogFolder);

                                    // Get the BackupInstance
                                    Pellara.Office365.SharePoint.Network.SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

                                    var backup = BackupFactory.GetInstance(localDestFolder, userName, password, rootSiteUrl, true, CatalogFolder);

                                    rootSiteId = backup.GetRootSiteGuid();
                                    rootSiteuriEx = backup.GetRootSiteUri();

                                    // A continuation pass gives the new instance the flag value,
                                    // the webs list, the incomplete lists' last positions and the
                                    // list collection positions saved from the previous pass.
                                    if (iBatchOrResumeFlag > 0)
                                    {

                                        backup.need2ContinueInBatch = iBatchOrResumeFlag;
                                        backup.g_allArcWebs = new List<ArcWebWithChange>(g_allArcWebs_last.Count());
                                        backup.g_allArcWebs = g_allArcWebs_last;
                                        backup.g_listID_Lastpos = new Dictionary<Guid, int>(listID_Lastpos.Count);
                                        backup.g_listID_Lastpos = listID_Lastpos;
                                        backup.g_list_GUID = lstlistItemCollPos;
                                    }                                   
                                    
                                    // Set the select item into the backup instance
                                    backup.SelectedItems = Convert(backupItems);
                                    // The flag is reset before Backup so the loop ends unless this
                                    // pass leaves a list with a positive last position.
                                    iBatchOrResumeFlag = 0;
                                    // Do the backup
                                    backup.Backup();

                                    // A cancel breaks out before the result is read. result is
                                    // then still SUCCESS, so retValue stays 0 for a canceled run.
                                    if (ExceptionHandlerFactory.Instance.GetCanceledFlag())
                                    {
                                        break;
                                    }

                                    // The webs and collection positions are copied into new
                                    // containers before the instance is dropped and collected, so
                                    // the next pass can use them.
                                    g_allArcWebs_last = new List<ArcWebWithChange>(backup.g_allArcWebs.Count());                                    
                                    foreach (var webObj in backup.g_allArcWebs)
                                    {
                                        g_allArcWebs_last.Add(webObj);
                                    }
                                    lstlistItemCollPos = new Dictionary<Guid, ListItemCollectionPosition>(backup.g_list_GUID.Count);
                                    foreach (var webObj in backup.g_list_GUID)
                                    {
                                        lstlistItemCollPos.Add(webObj.Key, webObj.Value);
                                    }                                    

                                    // listID_Lastpos is recreated only when this pass reported
                                    // entries. If none were reported the flag stays 0 and the loop
                                    // ends, so the stale dictionary is not used again.
                                    if (backup.g_listID_Lastpos.Count > 0)
                                    {
                                        if (listID_Lastpos != null)
                                            listID_Lastpos = null;
                                        listID_Lastpos = new Dictionary<Guid, int>(backup.g_listID_Lastpos.Count);
                                    }
                                    foreach (var listincomplete in backup.g_listID_Lastpos)
                                    {
                                        LogFactory.LogInstance.WriteInfo(string.Format(" listincomplete.Key :{0}, listincomplete.Value : {1}", listincomplete.Key, listincomplete.Value));
                                        // Only lists with a positive last position count as
                                        // incomplete. Example: {L1:0, L2:500} sets the flag to 1
                                        // and carries only L2 forward.
                                        if (listincomplete.Value > 0)
                                        {
                                            iBatchOrResumeFlag = 1;
                                            listID_Lastpos.Add(listincomplete.Key, listincomplete.Value);
                                        }
                                    }
                                    LogFactory.LogInstance.WriteInfo(string.Format(" need2Continue : {0} ", iBatchOrResumeFlag));
                                    // The result and site info are taken only on the final pass,
                                    // so NewSitesInfo gets one entry per site. Dictionary.Add
                                    // throws on a repeated URL, and the outer catch turns that
                                    // into -1.
                                    if (iBatchOrResumeFlag == 0)
                                    {
                                        result = backup.GetBackupResult();
                                        if (backup._siteInfo != null)
                                        {
                                            NewSitesInfo.Sites.Add(backup._siteInfo.SiteURL, backup._siteInfo);
                                        }

                                    }
                                    totalSkippedItemCount += backup.SkippedFileCount;
                                    // The instance is released and a collection is forced after
                                    // each pass before the next instance is created.
                                    backup = null;

                                    GC.Collect();
                                } while (iBatchOrResumeFlag > 0);

                                // The progress manager is initialised again before reporting
                                // skipped files for the whole batched run.
                                ProgressManager.InitProgressManager(
                                    new Action<Pellara.Office365.SharePoint.Util.ProgressParam>(ProgressAction),
                                    System.Threading.Thread.CurrentThread.ManagedThreadId);
                                if (totalSkippedItemCount > 0)
                                {
                                    ProgressManager.Instance.FilesSkipped(rootSiteuriEx, rootSiteId, totalSkippedItemCount);
                                }
                                LogFactory.LogInstance.WriteInfo(string.Format(" Completed Processing the all list and list items "));
                                // In the batched path both FAILURE and PARTIAL return -1; the two
                                // single-pass paths below return -1 only for FAILURE.
                                if (result == BackupResult.FAILURE || result == BackupResult.PARTIAL)
                                {
                                    retValue = -1;
                                }
                            }
                            else
                            {
                                ProgressManager.InitProgressManager(
                                    new Action<Pellara.Office365.SharePoint.Util.ProgressParam>(ProgressAction),
                                    System.Threading.Thread.CurrentThread.ManagedThreadId);
                                LogFactory.LogInstance.WriteInfo(string.Format("Username: {0}", userName));
                                LogFactory.LogInstance.WriteInfo(string.Format("Site-Url: {0}", rootSiteUrl));

                                Pellara.Office365.SharePoint.Db.SharePointDbContextPool.InitPool(CatalogFolder);

                                // Get the BackupInstance
                                Pellara.Office365.SharePoint.Network.SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

                                // Creates the backup instance with true as the fifth argument, as
                                // the batched path does; the incremental path below passes false.
                                var backup = BackupFactory.GetInstance(localDestFolder, userName, password, rootSiteUrl, true, CatalogFolder);

                                rootSiteId = backup.GetRootSiteGuid();
                                rootSiteuriEx = backup.GetRootSiteUri();
                                
                                // Set the select item into the backup instance
                                backup.SelectedItems = Convert(backupItems);

                                // Do the backup
                                backup.Backup();
                                totalSkippedItemCount = backup.SkippedFileCount;

                                //  Update the site information a pool to store all the sites bscknupp information
                                if (backup._siteInfo != null)
                                {
                                    // The site's info is added under its SiteURL; a URL already
                                    // present throws and fails this site through the outer catch.
                                    NewSitesInfo.Sites.Add(backup._siteInfo.SiteURL, backup._siteInfo);
                                }


                                // Only FAILURE fails this path; a PARTIAL result still returns 0.
                                BackupResult result = backup.GetBackupResult();
                                if (result == BackupResult.FAILURE)
                                {
                                    retValue = -1;
                                }
                                if (totalSkippedItemCount > 0)
                                {
                                    ProgressManager.Instance.FilesSkipped(rootSiteuriEx, rootSiteId, totalSkippedItemCount);
                                }
                                backup = null;

                                GC.Collect();
                            }
                        }
                        else
                        {                            
                            ProgressManager.InitProgressManager(
                                    new Action<Pellara.Office365.SharePoint.Util.ProgressParam>(ProgressAction),
                                    System.Threading.Thread.CurrentThread.ManagedThreadId);
                            LogFactory.LogInstance.WriteInfo("Start Incremental Backup");
                            LogFactory.LogInstance.WriteInfo(string.Format("Username: {0}", userName));
                            LogFactory.LogInstance.WriteInfo(string.Format("Site-Url: {0}", rootSiteUrl));                           

                            Pellara.Office365.SharePoint.Db.SharePointDbContextPool.InitPool(CatalogFolder);                                                                                                                                                                    

                            // Get the BackupInstance
                            Pellara.Office365.SharePoint.Network.SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

                            // Differs from the full paths only in passing false as the fifth
                            // argument of GetInstance; the pool setup and the result handling are
                            // the same as in the single-pass full backup.
                            var backup = BackupFactory.GetInstance(localDestFolder, userName, password, rootSiteUrl, false, CatalogFolder);

                            rootSiteId = backup.GetRootSiteGuid();
                            rootSiteuriEx = backup.GetRootSiteUri();

                            // Set the select item into the backup instance
                            backup.SelectedItems = Convert(backupItems);

                            // Do the backup
                            backup.Backup();
                            totalSkippedItemCount = backup.SkippedFileCount;

                            //  Update the site information a pool to store all the sites bscknupp information
                            if (backup._siteInfo != null)
                            {
                                NewSitesInfo.Sites.Add(backup._siteInfo.SiteURL, backup._siteInfo);
                            }


                            // As in the single-pass full backup, only FAILURE fails an incremental
                            // run.
                            BackupResult result = backup.GetBackupResult();
                            if (result == BackupResult.FAILURE)
                            {
                                retValue = -1;
                            }
                            LogFactory.LogInstance.WriteInfo("Incremental backup completed");
                            if (totalSkippedItemCount > 0)
                            {
                                ProgressManager.Instance.FilesSkipped(rootSiteuriEx, rootSiteId, totalSkippedItemCount);
                            }

                            backup = null;

                            GC.Collect();
                        }
                        // The timer spans the presence check through the end of the chosen backup
                        // path. The summary is not written when an exception is thrown.
                        stopwatch.Stop();
                        BackupSummary(stopwatch.Elapsed, ProgressManager.GetTotalFileTransferDataSize());
                    }
                }
                catch (Exception ex)
                {
                    // If the exception handler holds an exit reason, it is reported before the
                    // exception is classified.
                    Pellara.Office365.Exchange.Ex.ExistReason exitReason;
                    if (ExceptionHandlerFactory.Instance.GetExistReason(out exitReason))
                    {
                        ProgressManager.Instance.LogJobFailedWithExistReason(exitReason);
                    }

                    // A canceled operation is logged but returns 0, while any other exception
                    // returns -1.
                    if (ex is System.OperationCanceledException)
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.LOG_ERROR, "RunBackup job canceled!!!", ex, true);
                        retValue = 0;
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.LOG_ERROR, "RunBackup exception and failed", ex, true);
                        retValue = -1;
                    }
                }
                finally
                {

                    // BackupSiteEnd is paired with the start flag, so it is skipped for sites that
                    // returned early from the presence check.
                    if (bProgressStart)
                    {
                        ProgressManager.Instance.BackupSiteEnd();
                    }
                }
            }

            return retValue;
        }
    }
}
