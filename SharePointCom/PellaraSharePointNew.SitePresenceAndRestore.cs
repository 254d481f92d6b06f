/*
 * Checks whether a SharePoint site can be reached, then runs backup and restore jobs against it,
 * with password and client-certificate variants. Each presence check normalizes the URL,
 * unwrapping a serialized TypeAndPID when one is given. It then builds a SharePointContextPool for
 * that URL, loads the root Web and uses AnalysisException to sort failures into "site absent" and
 * "other error". CheckIfSitePresentMFA gates PerformBackupMFA, which writes the certificate to a
 * temporary .pfx, runs a batched full, single-pass full or incremental BackupForChange, and
 * deletes the file in its finally block. CheckSitePresent and CheckSitePresentMFA start a restore
 * to a new site only when the site is missing, while RunRestoreToDisk and RunRestoreToNewSite
 * upgrade the local session before building their workflows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Management.Automation.Runspaces;
using System.Threading;

using Pellara.Office365.Log;
using Pellara.Office365.SharePoint;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Protect;
using Pellara.Office365.SharePoint.Protect.Backup;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Network;
using Microsoft.SharePoint.Client;

using Exchange = Pellara.Office365.Exchange;
using Upgrade = Pellara.Office365.SharePoint.Protect.Upgrade;
using Protect = Pellara.Office365.SharePoint.Protect;
using Office365 = Pellara.Office365;

namespace SharePointCom
{
   internal partial class PellaraSharePointNew : IPellaraSharePointBase, ISharePoint, ISPEventSink
   {
        //response from check site present call
        public int CheckIfSitePresent(string rootSiteUrl, string userName, string password)
        {
            // Result codes: 0 when the root Web loads, -1 when the site is missing, access is
            // denied or the Web loads as null, and 1 for any other failure.
            int backupStatus = 0;
            // The progress manager is bound to the current thread id before the check; the error
            // branch below reports through ProgressManager.Instance.
            InitContext();
            LoadQueryExpression.InitProperties();
            ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);
            try
            {
                // rootSiteUrl may arrive as a serialized TypeAndPID; when it deserializes, only
                // its RootUrl is kept and used for everything below.
                TypeAndPID map = TypeAndPID.Deserialize_One(rootSiteUrl);
                rootSiteUrl = map.RootUrl;
            }
            catch (Exception)
            {
                // A failed deserialize means the value is taken as a plain URL: it is logged at
                // info level and rootSiteUrl stays unchanged.
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(String.Format("Try deserialize rootSiteUrl failed, it should not TypeAndPID type {0}", rootSiteUrl));
            }

            // The pool is created for the normalized URL first, because GetInstance below looks it
            // up by that same string.
            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

            // Captured by the lambda so the catch block can count a null Web as an absent site,
            // whatever code AnalysisException returns for the thrown exception.
            bool isSet = false;
            try
            {
                // ExecuteQueryRestore runs the lambda with a ClientContext for rootSiteUrl; any
                // exception that escapes it lands in the catch below.
                SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQueryRestore(rootSiteUrl,
                    new Action<ClientContext>((context) =>
                    {
                        // Loading context.Web and executing the query is the probe itself: a
                        // missing site or rejected credentials surface as an exception from
                        // ExecuteQuery.
                        context.Load(context.Web);
                        context.ExecuteQuery();
                        if (context.Web == null)
                        {
                            isSet = true;
                            // Throwing sends the null-Web case into the catch path, where isSet
                            // forces the absent result.
                            throw new PropertyOrFieldNotInitializedException();
                        }
                    })
                );
            }
            catch (Exception ex)
            {
                // AnalysisException reduces the exception to a code; only the three codes tested
                // below, or a null Web, count as the site being unavailable.
                int excode = this.AnalysisException(ex, rootSiteUrl, userName);

                if (isSet || AccessDenied == excode || SiteNotPresent == excode || SiteNotFound == excode)
                {
                    // -1 means absent or inaccessible; PerformBackupMFA, for one, adds the URL to
                    // UnavailableSites on this value.
                    backupStatus = -1;
                }
                else
                {
                    // Any other failure is logged as an error and returned as 1. An activity log
                    // entry is written only when the exception handler produces a MessageInfo for
                    // it.
                    LogFactory.LogInstance.WriteException(LogLevel.Error, ex.Message, ex, true, false);
                    backupStatus = 1;

                    MessageInfo info = ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, rootSiteUrl, ResouceType.Site);
                    if(info != null){
                        ProgressManager.Instance.WriteActivityLog(info);
                    }
                }
            }
            return backupStatus;
        }

       // check if MFA site is present
        public int CheckIfSitePresentMFA(string rootSiteUrl, string userName, string clientId, string certPath, string certPass, string authenticationMethod)
        {
            // Same result codes as CheckIfSitePresent, but the pool authenticates with a client id
            // and certificate. Unlike the password version, this method does not itself initialize
            // the context, query properties or the progress manager.
            int backupStatus = 0;
            string tenantName = "";
            string[] userNameComponents = userName.Split(new[] { '@' }, 2);
            tenantName = userNameComponents[1].ToString();

            try
            {
                TypeAndPID map = TypeAndPID.Deserialize_One(rootSiteUrl);
                rootSiteUrl = map.RootUrl;
            }
            catch (Exception)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(String.Format("Try deserialize rootSiteUrl failed, it should not TypeAndPID type {0}", rootSiteUrl));
            }

            // Certificate-based pool for this URL; certPath must name a readable certificate file
            // while the query runs, and PerformBackupMFA passes its temporary .pfx here.
            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, tenantName, certPath, certPass, authenticationMethod);

            bool isSet = false;

            try
            {
                SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQueryRestore(rootSiteUrl, new Action<ClientContext>((context) =>
                {
                    context.Load(context.Web);
                    context.ExecuteQuery();

                    if (context.Web == null)
                    {
                        isSet = true;
                        throw new PropertyOrFieldNotInitializedException();
                    }

                }));
            }
            catch (Exception ex)
            {
                int excode = this.AnalysisException(ex, rootSiteUrl, userName);

                // The message is written at debug level for every failure, including those that
                // end up classified as an absent site.
                LogFactory.LogInstance.WriteDebug(ex.Message);
                if (isSet || AccessDenied == excode || SiteNotPresent == excode || SiteNotFound == excode)
                {
                    backupStatus = -1;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.Error, ex.Message, ex, true, false);
                    backupStatus = 1;

                    MessageInfo info = ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, rootSiteUrl, ResouceType.Site);
                    if (info != null)
                    {
                        ProgressManager.Instance.WriteActivityLog(info);
                    }
                }
            }

            return backupStatus;
        }

        //Check site present call, restores to a new site when the site is missing.
        public int CheckSitePresent(string rootSiteUrl, string userName, string password, string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            // Starts at -1 and changes only when the site is found missing. A site that loads, or
            // any unclassified error, therefore also returns -1; otherwise the result is whatever
            // RunRestoreToNewSite returns.
            int iCreateSite = -1;
            InitContext();
            LoadQueryExpression.InitProperties();
            ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

            try
            {
                TypeAndPID map = TypeAndPID.Deserialize_One(rootSiteUrl);
                rootSiteUrl = map.RootUrl;
            }
            catch (Exception)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(String.Format("Try deserialize rootSiteUrl failed, it should not TypeAndPID type {0}", rootSiteUrl));
            }

            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

            bool isSet = false;
            try
            {
                SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQueryRestore(rootSiteUrl, new Action<ClientContext>((context) =>
                {
                    context.Load(context.Web);
                    context.ExecuteQuery();

                    if (context.Web == null)
                    {
                        isSet = true;
                        throw new PropertyOrFieldNotInitializedException();
                    }

                }));
            }
            catch (Exception ex)
            {
                int excode = this.AnalysisException(ex, rootSiteUrl, userName);

                // A missing, denied or null site triggers a restore into a new site at
                // rootSiteUrl, with the same credentials, session, options and items.
                if (isSet || AccessDenied == excode || SiteNotPresent == excode || SiteNotFound == excode)
                {
                    iCreateSite = RunRestoreToNewSite(rootSiteUrl, userName, password, localSession, restoreOptions, restoreItems);
                }
                else 
                {
                    // Other errors are only logged; no activity log entry is written and no
                    // restore is attempted.
                    LogFactory.LogInstance.WriteException(LogLevel.Error, ex.Message, ex, true, false);
                   }
            }

            return iCreateSite;
        }

        // Check site present call for SP MFA
        public int CheckSitePresentMFA(string rootSiteUrl, string userName, string clientId, string certPath, string certPass, string localSession, string restoreOptions, ISharePointObjectCollection restoreItems, string authenticationMethod)
        {
            // Certificate variant of CheckSitePresent with the same -1 default; userName must
            // contain '@', or the tenant lookup below throws before any try block.
            int iCreateSite = -1;
            string tenantName = "";
            string[] userNameComponents = userName.Split(new[] { '@' }, 2);
            tenantName = userNameComponents[1].ToString();

            try
            {
                TypeAndPID map = TypeAndPID.Deserialize_One(rootSiteUrl);
                rootSiteUrl = map.RootUrl;
            }
            catch (Exception)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(String.Format("Try deserialize rootSiteUrl failed, it should not TypeAndPID type {0}", rootSiteUrl));
            }

            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, tenantName, certPath, certPass, authenticationMethod);

            bool isSet = false;
            try
            {
                SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQueryRestore(rootSiteUrl, new Action<ClientContext>((context) =>
                {
                    context.Load(context.Web);
                    context.ExecuteQuery();

                    if (context.Web == null)
                    {
                        isSet = true;
                        throw new PropertyOrFieldNotInitializedException();
                    }

                }));
            }
            catch (Exception ex)
            {
                int excode = this.AnalysisException(ex, rootSiteUrl, userName);
                // Every failure is logged at debug level before it is classified.
                LogFactory.LogInstance.WriteDebug(ex.Message);

                if (isSet || AccessDenied == excode || SiteNotPresent == excode || SiteNotFound == excode)
                {
                    // The certificate parameters and authenticationMethod are passed through
                    // unchanged to the MFA restore.
                    iCreateSite = RunRestoreToNewSiteMFA(rootSiteUrl, userName, clientId, certPath, certPass, localSession, restoreOptions, restoreItems, authenticationMethod);
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.Error, ex.Message, ex, true, false);
                }
            }
            return iCreateSite;
        }

        /// <summary>
        /// Returns 0 on success or on an OperationCanceledException, and -1 on an absent site, an
        /// access error, a failed backup result or any other exception.
        /// </summary>
        private int PerformBackupMFA(string rootSiteUrl, string userName, string clientId, string certificateData, string certificatePassword,
          bool isFull, string localDestFolder, ISharePointObjectCollection backupItems, string CatalogFolder)
        {
            int backupStatus = 0;
            // Authentication is fixed to "ClientCertificate" for the presence check and for every
            // pool this method creates.
            string authMethod = "ClientCertificate";
            string tenantName = "";
            string[] userNameComponents = userName.Split(new[] { '@' }, 2);
            tenantName = userNameComponents[1].ToString();

            // Set only after the presence check passes; the finally block uses it so BackupSiteEnd
            // runs only for a backup that actually started.
            bool bInited = false;

            // certificateData is Base64 text; it is decoded and written to a GUID-named .pfx in
            // the current directory so the tenant lookup and the pools can load it by path. The
            // file is removed in the finally block below.
            string x509CertPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), System.Guid.NewGuid().ToString() + ".pfx"); // full certificate path
            System.IO.File.WriteAllBytes(x509CertPath, System.Convert.FromBase64String(certificateData));

            using (Pellara.Office365.Exchange.Util.ContextProtectUtil.Protect())
            {
                LogFactory.LogInstance.WriteInfo(String.Format("Backup params - rootSiteUrl: {0}, userName: {1}, clientId: {2}", rootSiteUrl, userName, clientId));
                try
                {
                    Guid rootSiteGuid;
                    Pellara.Office365.Util.UriEx rootUri;

                    long skippedFileCount = 0;

                    //Get tenantname from certificateFile
                    Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.TenantName = Pellara.Office365.Exchange.EwsApi.Interface.EwsServiceExtension.GetTenantNameFromCertificateFilePath(userName, clientId, x509CertPath, certificatePassword);
                    
                    // The site check runs before any backup state is created. -1 adds the URL to
                    // UnavailableSites and returns -1, while 1, an unclassified access error, is
                    // logged and also returned as -1.
                    backupStatus = CheckIfSitePresentMFA(rootSiteUrl, userName, clientId, x509CertPath, certificatePassword, authMethod);

                    if (backupStatus == -1)
                    {
                        UnavailableSites.Add(rootSiteUrl);
                        bInited = false;
                        LogFactory.LogInstance.WriteWarning(String.Format("PerformBackupMFA Site doesn't exists, RootSiteUrl {0}", rootSiteUrl));
                        return backupStatus;
                    }
                    else
                    {
                        if (backupStatus == 1)
                        {
                            LogFactory.LogInstance.WriteWarning(String.Format("Exception while accessing the site {0}", rootSiteUrl));
                            return -1;
                        }
                    }
                    
                    // From here on a backup is in progress, so BackupSiteEnd will run in finally.
                    // The stopwatch times only the backup work, not the certificate handling or
                    // the presence check.
                    bInited = true;
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();

                 

                    LoadQueryExpression.InitProperties();
                    Pellara.Office365.Exchange.Util.Setting.CloudConfig.LogConfigToLogFile(Exchange.Progress.JobType.Backup);                   
                
                    // Three paths follow: a batched full backup when IsUseMemoryFix is on, a
                    // single-pass full backup otherwise, and an incremental backup when isFull is
                    // false.
                    if (isFull)
                    {
                        if (Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.IsUseMemoryFix)
                        {
                            //FullBackup
                            
                            int need2ContinueInBatch = 0;                          

                            // allArcWebs, list_GUID and listID_Lastpos carry state between passes.
                            // Each pass copies them out of its finished BackupForChange and hands
                            // them to the next instance, so that instance continues the lists left
                            // unfinished.
                            List<ArcWebWithChange> allArcWebs = null;

                            // Stays Complete unless a pass finishes with no list left to continue;
                            // that pass's result then replaces it.
                            BackupResult overAllBackupResult = BackupResult.Complete;

                            Dictionary<Guid, ListItemCollectionPosition> list_GUID = null;
                            Dictionary<Guid, int> listID_Lastpos = null;

                            do
                            {
                                // Batch values are cleared only from the second pass on, and the
                                // progress manager is re-initialized on every pass.
                                if (need2ContinueInBatch > 0)
                                {
                                    Pellara.Office365.SharePoint.Util.ProgressManager.CleanupBatchValues();
                                }
                               
                              
                                Pellara.Office365.SharePoint.Util.ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

                                LogFactory.LogInstance.WriteInfo(String.Format(" need2Continue : {0} ", need2ContinueInBatch));

                                // The catalog pool, the SharePoint pool and BackupForChange are
                                // rebuilt on each pass, because the previous instance is released
                                // at the end of its pass.
                                SharePointDbContextPool.InitPool(CatalogFolder);

                                SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, tenantName, x509CertPath, certificatePassword, authMethod);

                                // The true argument is used on both full-backup paths; the
                                // incremental branch passes false.
                                BackupForChange backForChange = BackupFactory.GetInstance(localDestFolder, userName, "", rootSiteUrl, true, CatalogFolder);

                                rootSiteGuid = backForChange.GetRootSiteGuid();
                                rootUri = backForChange.GetRootSiteUri();

                                // Continuation passes give the new instance the saved webs, list
                                // positions and last item positions before Backup runs.
                                if (need2ContinueInBatch > 0)
                                {
                                    backForChange.need2ContinueInBatch = need2ContinueInBatch;

                                    backForChange.g_allArcWebs = new List<ArcWebWithChange>(allArcWebs.Count());
                                    backForChange.g_allArcWebs = allArcWebs;

                                    backForChange.g_listID_Lastpos = new Dictionary<Guid, int>(listID_Lastpos.Count);
                                    backForChange.g_listID_Lastpos = listID_Lastpos;

                                    backForChange.g_list_GUID = list_GUID;
                                }

                                backForChange.SelectedItems = Convert(backupItems);

                                // Reset before Backup, so only lists reported as unfinished by
                                // this pass can request another pass.
                                need2ContinueInBatch = 0;

                                backForChange.Backup();


                                // A cancel reported through the flag, rather than by an exception,
                                // leaves the loop before the state copy and the result update, and
                                // execution continues to the skipped-file report and the summary.
                                if (ExceptionHandlerFactory.Instance.GetCanceledFlag() == true)
                                {
                                    //cancelled, stop do the other web.
                                    break;
                                }

                                // Copies are taken here because backForChange is set to null at
                                // the end of the pass.
                                allArcWebs = new List<ArcWebWithChange>(backForChange.g_allArcWebs.Count());

                                foreach (ArcWebWithChange aweb in backForChange.g_allArcWebs)
                                {
                                    allArcWebs.Add(aweb);
                                }
                                list_GUID = new Dictionary<Guid, ListItemCollectionPosition>(backForChange.g_list_GUID.Count);

                                foreach (KeyValuePair<Guid, ListItemCollectionPosition> guidPos in backForChange.g_list_GUID)
                                {
                                    list_GUID.Add(guidPos.Key, guidPos.Value);
                                }

                                // A new listID_Lastpos is allocated only when this pass reported
                                // positions; when it reported none, the loop below has nothing to
                                // add.
                                if (backForChange.g_listID_Lastpos.Count > 0)
                                {
                                    if (listID_Lastpos != null)
                                        listID_Lastpos = null;

                                    listID_Lastpos = new Dictionary<Guid, int>(backForChange.g_listID_Lastpos.Count);
                                }

                                foreach (KeyValuePair<Guid, int> listincomplete in backForChange.g_listID_Lastpos)
                                {
                                    LogFactory.LogInstance.WriteInfo(String.Format(" listincomplete.Key :{0}, listincomplete.Value : {1}", listincomplete.Key, listincomplete.Value));
                                    // A list with a last position above zero is unfinished: it is
                                    // kept for the next pass and forces another iteration, while
                                    // entries of 0 or less are dropped. For example, {A: 500, B:
                                    // 0} keeps only A and sets need2ContinueInBatch to 1.
                                    if (listincomplete.Value > 0)
                                    {
                                        need2ContinueInBatch = 1;
                                        listID_Lastpos.Add(listincomplete.Key, listincomplete.Value);
                                    }
                                }

                                LogFactory.LogInstance.WriteInfo(String.Format(" need2Continue : {0} ", need2ContinueInBatch));

                                // The result and the site info come only from the final pass, the
                                // one that left no list unfinished.
                                if (need2ContinueInBatch == 0)
                                {
                                    overAllBackupResult = backForChange.GetBackupResult();

                                    if (backForChange._siteInfo != null)
                                    {
                                        NewSitesInfo.Sites.Add(backForChange._siteInfo.SiteURL, backForChange._siteInfo);
                                    }
                                }

                                // get skipped file count to back up
                                skippedFileCount += backForChange.SkippedFileCount;
                                // Skipped file counts are summed over all passes. The reference is
                                // then dropped and a collection forced, so this pass's objects are
                                // freed before the next pass builds new ones.
                                backForChange = null;

                                GC.Collect();
                            } while (need2ContinueInBatch > 0);

                            // Re-initialized once more after the last pass, before the
                            // skipped-file report.
                            Pellara.Office365.SharePoint.Util.ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

                            // add skip file count in job monitor and activity log
                            // pass base url for activity log so that it shows at root site level
                            if (skippedFileCount > 0)
                            {
                                // rootUri and rootSiteGuid come from the last pass, so the summed
                                // count is reported at root site level.
                                Pellara.Office365.SharePoint.Util.ProgressManager.Instance.FilesSkipped(rootUri, rootSiteGuid, skippedFileCount);
                            }

                            LogFactory.LogInstance.WriteInfo(String.Format(" Completed Processing the all list and list items "));

                            // In this batched path a PartialSucceeded result also maps to -1; the
                            // two other paths map only Failed.
                            if (overAllBackupResult == BackupResult.Failed || overAllBackupResult == BackupResult.PartialSucceeded)
                            {
                                backupStatus = -1;
                            }
                        }
                        else
                        {
                            // Single-pass full backup: the same setup as one batch pass, but no
                            // list positions are carried, and the skipped count is assigned rather
                            // than summed.
                            ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

                            LogFactory.LogInstance.WriteInfo("Start Full Backup");
                            LogFactory.LogInstance.WriteInfo(String.Format("Username: {0}", userName));
                            LogFactory.LogInstance.WriteInfo(String.Format("Site-Url: {0}", rootSiteUrl));

                            SharePointDbContextPool.InitPool(CatalogFolder);

                            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, tenantName, x509CertPath, certificatePassword, authMethod);

                            //Full backup:
                            BackupForChange backForChange = BackupFactory.GetInstance(localDestFolder, userName, "", rootSiteUrl, true, CatalogFolder);

                            rootSiteGuid = backForChange.GetRootSiteGuid();
                            rootUri = backForChange.GetRootSiteUri();
                            backForChange.SelectedItems = Convert(backupItems);

                            backForChange.Backup();

                            // get skipped file count to back up
                            skippedFileCount = backForChange.SkippedFileCount;
                            // Site info is recorded whenever the backup produced it, before the
                            // result is examined.
                            if (backForChange._siteInfo != null)
                            {
                                NewSitesInfo.Sites.Add(backForChange._siteInfo.SiteURL, backForChange._siteInfo);
                            }

                            BackupResult overAllBackupResult = backForChange.GetBackupResult();

                            // add skip file count in job monitor and activity log
                            // pass base url for activity log so that it shows at root site level
                            if (skippedFileCount > 0)
                            {
                                ProgressManager.Instance.FilesSkipped(rootUri, rootSiteGuid, skippedFileCount);
                            }

                            if (overAllBackupResult == BackupResult.Failed)
                            {
                                backupStatus = -1;
                            }
                            backForChange = null;

                            GC.Collect();
                            
                        }
                    }
                    else
                    {
                        // Incremental backup follows the single-pass full path, apart from the
                        // false flag passed to BackupFactory and a completion log line.
                        ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

                        LogFactory.LogInstance.WriteInfo("Start Incremental Backup");
                        LogFactory.LogInstance.WriteInfo(String.Format("Username: {0}", userName));
                        LogFactory.LogInstance.WriteInfo(String.Format("Site-Url: {0}", rootSiteUrl));

                        SharePointDbContextPool.InitPool(CatalogFolder);

                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, tenantName, x509CertPath, certificatePassword, authMethod);
                        

                        // false is passed here, against the same catalog folder the full paths
                        // use.
                        BackupForChange backForChange = BackupFactory.GetInstance(localDestFolder, userName, "", rootSiteUrl, false, CatalogFolder);

                        rootSiteGuid = backForChange.GetRootSiteGuid();
                        rootUri = backForChange.GetRootSiteUri();
                        backForChange.SelectedItems = Convert(backupItems);

                        backForChange.Backup();

                        // get skipped file count to back up
                        skippedFileCount = backForChange.SkippedFileCount;
                        if (backForChange._siteInfo != null)
                        {
                            NewSitesInfo.Sites.Add(backForChange._siteInfo.SiteURL, backForChange._siteInfo);
                        }

                        BackupResult overAllBackupResult = backForChange.GetBackupResult();

                        // add skip file count in job monitor and activity log
                        // pass base url for activity log so that it shows at root site level
                        if (skippedFileCount > 0)
                        {
                            ProgressManager.Instance.FilesSkipped(rootUri, rootSiteGuid, skippedFileCount);
                        }

                        if (overAllBackupResult == BackupResult.Failed)
                        {
                            backupStatus = -1;
                        }
                        LogFactory.LogInstance.WriteInfo("Incremental backup completed");
                        backForChange = null;

                        GC.Collect();
                    }

                    stopWatch.Stop();
                   
                    // Reached only when no exception was thrown and neither early return was
                    // taken; the summary receives the elapsed backup time and the transfer size
                    // total kept by ProgressManager.
                    BackupSummary(stopWatch.Elapsed, ProgressManager.GetTotalFileTransferDataSize());
                }
                catch (Exception ex)
                {

                    // If the exception handler recorded an exit reason, the job is marked failed
                    // with that reason before the exception type is examined.
                    Pellara.Office365.Exchange.Ex.ExistReason reason;
                    if (ExceptionHandlerFactory.Instance.GetExistReason(out reason))
                        ProgressManager.Instance.LogJobFailedWithExistReason(reason);

                    // Cancellation by exception returns 0, the same as success; any other
                    // exception returns -1.
                    if (ex is OperationCanceledException)
                    {//cancel
                        LogFactory.LogInstance.WriteException(LogLevel.Error, "RunBackup job canceled!!!", ex, true, false);
                        backupStatus = 0;
                    }
                    else
                    {//other exception
                        LogFactory.LogInstance.WriteException(LogLevel.Error, "RunBackup exception and failed", ex, true, false);
                        backupStatus = -1;
                    }
                }
                finally
                {
                    // finally also runs after the two early returns, so the temporary certificate
                    // file is deleted on those paths as well.
                    if (bInited)
                    {
                        ProgressManager.Instance.BackupSiteEnd();
                    }

                    if (System.IO.File.Exists(x509CertPath))
                        System.IO.File.Delete(x509CertPath);
                }
            }
            return backupStatus;
        }

        /// <summary>
        /// Runs restore to disk operation
        /// </summary>
        public int RunRestoreToDisk(string localSession, string localDestFolder, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            // Returns 0 on success or cancellation, and -1 when the workflow recorded a file copy
            // error or another exception occurs.
            int restoreStatus = 0;
            // The job id goes into the log file suffix: job 42 gives "SP365_Restore_42".
            Exchange.Progress.ThreadData.LogFileNameSuffix = String.Format("SP365_Restore_{0}", Exchange.Progress.ThreadData.JobId);
            // The start time is captured once, as a 14-digit local timestamp, before any other
            // work, and is passed to the workflow.
            string strStartTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            try
            {
                using (Pellara.Office365.Exchange.Util.ContextProtectUtil.Protect())
                {
                    try
                    {
                        // The local session is upgraded before anything reads it. A failure is
                        // logged as a warning and rethrown, and the outer catch turns it into -1,
                        // or 0 for a cancel.
                        Upgrade.ContextForUpgrade.Upgrade(localSession, true);
                    }
                    catch (Exception ex)
                    {
                        LogFactory.LogInstance.WriteException(LogLevel.Warning, ex.Message, ex, true, false);
                        throw;
                    }

                    // The temp folder root is named from the integer value of the Restore job
                    // type.
                    Exchange.Data.TempFolderObj.SetRootTempFolderName((int)Exchange.Progress.JobType.Restore);

                    Pellara.Office365.Exchange.Util.Setting.CloudConfig.LogConfigToLogFile(Exchange.Progress.JobType.Restore);

                    LogRestoreToDisk(localSession, localDestFolder, restoreOptions, restoreItems);

                    Pellara.Office365.SharePoint.Util.ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

                    // The selected items and the option string are converted into the workflow's
                    // own types before the workflow is built.
                    Pellara.Office365.SharePoint.Util.SelectedItemInUrlCollection selectItems = ConvertForRestore(restoreItems);

                    Protect.Restore.RestoreOption options = Office365.SharePoint.Protect.Restore.RestoreOption.GetFromString(restoreOptions);
                    Protect.Restore.RestoreToDiskWorkFlow workflow = new Protect.Restore.RestoreToDiskWorkFlow(localSession, localDestFolder, options, selectItems, strStartTime);

                    workflow.Restore();

                    // A copy error recorded by the workflow turns a Restore call that returned
                    // normally into a -1 result.
                    if (workflow.isHasErrorWhenCopyFile)
                    {
                        restoreStatus = -1;
                    }
                }
            }

            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                {//cancel
                    LogFactory.LogInstance.WriteException(LogLevel.Error, "RunRestoreToDisk job canceled!!!", ex, true, false);
                    restoreStatus = 0;
                }
                else
                {//other exception
                    LogFactory.LogInstance.WriteException(LogLevel.Error, "RunRestoreToDisk exception and failed", ex, true, false);
                    restoreStatus = -1;
                }
            }

            return restoreStatus;
        }

        /// <summary>
        /// Runs restore to new site operation
        /// </summary>
        public int RunRestoreToNewSite(string rootSiteUrl, string userName, string password, string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            // The result is the value of workflow.CreateNewSite, 0 on cancellation, and -1 on any
            // other exception.
            int restoreStatus = 0;
            // Log suffix example: job 42 gives "SP365_RestoreNewSite_42".
            Exchange.Progress.ThreadData.LogFileNameSuffix = String.Format("SP365_RestoreNewSite_{0}", Exchange.Progress.ThreadData.JobId);
            // The using covers the whole try/catch, so the protect scope is disposed only after
            // the catch block has run.
            using (Pellara.Office365.Exchange.Util.ContextProtectUtil.Protect())
            try
            {
                try
                {
                    // Same upgrade step as the restore to disk: a failure is logged as a warning
                    // and rethrown into the catch below.
                    Upgrade.ContextForUpgrade.Upgrade(localSession, true);
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.Warning, ex.Message, ex, true, false);
                    throw;
                }

                Exchange.Data.TempFolderObj.SetRootTempFolderName((int)Exchange.Progress.JobType.Restore);
                
                Pellara.Office365.Exchange.Util.Setting.CloudConfig.LogConfigToLogFile(Exchange.Progress.JobType.Restore);
                LogRestoreToOriginal(rootSiteUrl, userName, password, localSession, restoreOptions, restoreItems);


                LoadQueryExpression.InitProperties();
                ProgressManager.InitProgressManager(ProgressAction, Thread.CurrentThread.ManagedThreadId);

                // This per-thread pool is built from the credentials alone, not the URL-keyed pool
                // the presence checks use; the workflow receives the same user name and password.
                SharePointContextPoolForThread.NewSharePointPool(userName, password);

                Pellara.Office365.SharePoint.Util.SelectedItemInUrlCollection selectItems = ConvertForRestore(restoreItems);

                Protect.RestoreWorkFlowEx workflow = new Protect.RestoreWorkFlowEx(userName, password, localSession, Protect.Restore.RestoreOption.GetFromString(restoreOptions), selectItems);

                // CreateNewSite works on rootSiteUrl with these credentials, and its return value
                // becomes the job status written to the completion log line.
                restoreStatus = workflow.CreateNewSite(rootSiteUrl, userName, password);
                LogFactory.LogInstance.WriteInfo(String.Format("RunRestoreToNewSite Complete {0}", restoreStatus));
            }
            catch (Exception ex)
            {
                if (ex is OperationCanceledException)
                {//cancel
                    LogFactory.LogInstance.WriteException(LogLevel.Error, "RunRestoreToNewSite job canceled!!!", ex, true, false);
                    restoreStatus = 0;
                }
                else
                {//other exception
                    LogFactory.LogInstance.WriteException(LogLevel.Error, "RunRestoreToNewSite exception and failed", ex, true, false);
                    restoreStatus = -1;
                }
            }

            return restoreStatus;
        }
    }
}
