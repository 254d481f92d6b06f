/*
 * Runs SharePoint restore jobs for one or several sites, either back to the source site, into a
 * newly created site or to a local folder, with password or client-certificate sign-in. Each entry
 * point tags the log file name with the job id, opens a ContextProtectUtil scope, upgrades the
 * local session, sets the temp folder root and logs the config. It then sets up the progress
 * manager and the SharePoint context pools, turns the COM item collection into a selection and
 * hands that selection to a restore workflow. Certificate entry points that receive base64 data
 * write it to a temporary .pfx in the current directory and delete it at the end. Results are
 * integers: cancellation gives 0, any other caught exception gives -1, and otherwise the
 * workflow's status or 0 is returned. The item collections are read through a shared cursor, which
 * the helpers reset before reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Threading;
using Pellara.Office365.SharePoint.Db;
using SharePointCom;

using Pellara.Office365.SharePoint;
using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Network;
using SharePointContextPool = Pellara.Office365.SharePoint.Network.SharePointContextPool;
using Pellara.Office365.SharePoint.Protect.Backup;
using Pellara.Office365.SharePoint.Protect.Restore;
using Pellara.Office365.SharePoint.Protect.Browser;
using Pellara.Office365.SharePoint.Protect;
using System.Net.Http;
using Newtonsoft.Json;
using Tracer = Pellara.Office365.Log.LogFactory;
using TrcLevel = Pellara.Office365.Log.LogLevel;
using Exception = System.Exception;


using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Exchange.EwsApi.Interface;

using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Data;
using System.Diagnostics.Eventing.Reader;
using Pellara.Office365.Exchange.Util;

namespace SharePointCom
{
    internal partial class PellaraSharePointNew : IPellaraSharePointBase, ISharePoint, ISPEventSink
    {
        /// <summary>
        /// Restores the selected items into a newly created site using certificate sign-in. Here
        /// certPath is already a file path, whereas RunRestoreToOriginalMFA receives the
        /// certificate bytes. The work ends in RestoreWorkFlowEx.CreateNewSiteMFA, whose return
        /// value becomes the result unless an exception changes it to 0 on cancel or -1.
        /// </summary>
        public int RunRestoreToNewSiteMFA(string rootSiteUrl,
    string userName,
    string clientId,
    string certPath,
    string certPass,
    string localSession,
    string restoreOptions,
    ISharePointObjectCollection restoreItems,
    string authenticationMethod)
        {
            int jobStatus = 0;
            string tenantNameFromUpn = "";

            string[] upnParts = userName.Split(new char[] { '@' }, 2);
            tenantNameFromUpn = upnParts[1].ToString();
            ThreadData.LogFileNameSuffix = string.Format("SP365_RestoreNewSiteMFA_{0}", ThreadData.JobId);

            // The using statement wraps the whole try/catch, so the catch blocks run while the
            // protection scope is still open, and the scope is disposed only after the status is
            // settled.
            using (ContextProtectUtil.Protect())
            try
            {
                try
                {
                    // An upgrade failure is logged here and rethrown. The outer catch logs it
                    // again and returns -1, so nothing below runs against a session that was not
                    // upgraded.
                    Pellara.Office365.SharePoint.Protect.Upgrade.ContextForUpgrade.Upgrade(localSession, true);
                }
                catch (Exception ex)
                {
                    Tracer.LogInstance.WriteException(TrcLevel.Error, ex.Message, ex, true);
                    throw;
                }
                TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                CloudConfig.LogConfigToLogFile(JobType.Restore);

                // CloudConfig's tenant name is read from the certificate. It is kept apart from
                // tenantNameFromUpn, which is the value the pools below receive.
                CloudConfig.Instance.TenantName = Pellara.Office365.Exchange.EwsApi.Interface.EwsServiceExtension.GetTenantNameFromCertificateFilePath(
                    userName,
                    clientId,
                    certPath,
                    certPass
                    );

                // Logs the parameters and item list under the Restore To Original heading. The
                // certificate path is logged but the password is not. The helper resets the item
                // cursor afterwards, so ConvertForRestore still sees every item.
                LogRestoreToOriginalMFA(
                    rootSiteUrl,
                    userName,
                    clientId,
                    certPath,
                    localSession,
                    restoreOptions,
                    restoreItems
                    );

                LoadQueryExpression.InitProperties();
                // Registers ProgressAction as the progress callback, keyed by the current managed
                // thread id. The workflow below runs synchronously on this same thread.
                ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);
                SharePointContextPoolForThread.NewSharePointPool(
                    userName,
                    clientId,
                    tenantNameFromUpn,
                    certPath,
                    certPass,
                    authenticationMethod
                );
                // the new site's pool, which CreateNewSiteMFA reads the sign-in from (CheckSitePresentMFA makes it when it calls this)
                SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, tenantNameFromUpn, certPath, certPass, authenticationMethod);

                // Turns the COM collection into the URL-based selection that the workflow takes,
                // reading the collection's cursor from its first item.
                SelectedItemInUrlCollection selectedItem = ConvertForRestore(restoreItems);

                var restoreOptionObj = Pellara.Office365.SharePoint.Protect.Restore.RestoreOption.GetFromString(restoreOptions);
                RestoreWorkFlowEx restoreCmd = new RestoreWorkFlowEx(
                    userName,
                    clientId,
                    localSession,
                    restoreOptionObj,
                    selectedItem
                );

                // CreateNewSiteMFA's return value is used as the job status unchanged; only the
                // exceptions handled below override it.
                jobStatus = restoreCmd.CreateNewSiteMFA(
                    rootSiteUrl,
                    userName
                    );
                Tracer.LogInstance.WriteInfo(string.Format("CreateNewSiteMFA Complete {0}", jobStatus));
            }
            catch (Exception ex)
            {
                // Cancellation returns 0, the same value as success, so the caller sees no
                // failure; every other exception gives -1.
                if (ex is System.OperationCanceledException)
                {
                    Tracer.LogInstance.WriteException(TrcLevel.Error, "RunRestoreToNewSiteMFA job canceled!!!", ex, true);
                    jobStatus = 0;
                }
                else
                {
                    Tracer.LogInstance.WriteException(TrcLevel.Error, "RunRestoreToNewSiteMFA exception and failed", ex, true);
                    jobStatus = -1;
                }
            }

            return jobStatus;

        }
        /// <summary>
        /// Restores to the original site with username and password. CheckSitePresent runs first
        /// and decides the path: any result other than -1 returns 0 at once without running the
        /// restore below. For example, a result of 0 makes the method return 0, while a result of
        /// -1 goes on to RestoreWorkFlowEx. CheckSitePresent is outside the try, so its exceptions
        /// reach the caller.
        /// </summary>
        public int RunRestoreToOriginal(string rootSiteUrl, string userName, string password, string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            ThreadData.LogFileNameSuffix = string.Format("SP365_Restore_{0}", ThreadData.JobId);

            int jobStatus = CheckSitePresent(rootSiteUrl, userName, password, localSession, restoreOptions, restoreItems);

            if (-1 != jobStatus)
            {
                return 0;
            }

            // Clears the -1 from CheckSitePresent so that it is not returned when the restore
            // succeeds.
            jobStatus = 0;
            // Clears static state built during CheckSitePresent. It runs before the setup below,
            // so that setup starts from cleared state.
            Pellara.Office365.Exchange.InitDisposeStaticObject.DisposeObject();

            try
            {

                // Here the protection scope sits inside the try, so it is disposed before the
                // catch runs, unlike RunRestoreToNewSiteMFA.
                using (ContextProtectUtil.Protect())
                {
                    try
                    {
                        // As in RunRestoreToNewSiteMFA, an upgrade failure is logged twice and
                        // ends in -1.
                        Pellara.Office365.SharePoint.Protect.Upgrade.ContextForUpgrade.Upgrade(localSession, true);
                    }
                    catch (Exception ex)
                    {
                        Tracer.LogInstance.WriteException(TrcLevel.Error, ex.Message, ex, true);
                        throw;
                    }
                    TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                    CloudConfig.LogConfigToLogFile(JobType.Restore);

                    LogRestoreToOriginal(rootSiteUrl, userName, password, localSession, restoreOptions, restoreItems);
                    LoadQueryExpression.InitProperties();
                    ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);
                    SharePointContextPoolForThread.NewSharePointPool(userName, password);
                    // the site's pool (CheckSitePresent made one, DisposeObject dropped it): every query looks up its credentials there
                    SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);
                    var selectedItem = ConvertForRestore(restoreItems);

                    var restoreOptionObj = Pellara.Office365.SharePoint.Protect.Restore.RestoreOption.GetFromString(restoreOptions);
                    var restoreCmd = new Pellara.Office365.SharePoint.Protect.RestoreWorkFlowEx(userName, password, localSession, restoreOptionObj, selectedItem);
                    // Restore() does the work, and getJobStatus() is read only after it returns,
                    // as the result.
                    restoreCmd.Restore();
                    jobStatus = restoreCmd.getJobStatus();
                }
            }
            catch (Exception ex)
            {
                if (ex is System.OperationCanceledException)
                {
                    Tracer.LogInstance.WriteException(TrcLevel.Error, "RunRestoreToOriginal job canceled!!!", ex, true);
                    jobStatus = 0;
                }
                else
                {
                    Tracer.LogInstance.WriteException(TrcLevel.Error, "RunRestoreToOriginal exception and failed", ex, true);
                    jobStatus = -1;
                }
            }

            return jobStatus;

        }


        /// <summary>
        /// Certificate version of RunRestoreToOriginal. certificateData is the base64 .pfx content,
        /// written to a temporary file because the tenant lookup and the pools take a file path.
        /// Unlike RunRestoreToOriginal, this method makes no CheckSitePresent call and goes
        /// straight to the restore.
        /// </summary>
        public int RunRestoreToOriginalMFA(string rootSiteUrl, string userName, string clientId, string certificateData, string certificatePassword, string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            // Fixed sign-in kind, handed to both pools.
            string authenticationMethod = "ClientCertificate";
            var jobStatus = 0;
			ThreadData.LogFileNameSuffix = string.Format("SP365_Restore_MFA_{0}", ThreadData.JobId);

			// The GUID name gives each job its own file in the shared working directory.
			// WriteAllBytes throws if that directory cannot be written.
			var tempCertFilePath = Path.Combine(
				Directory.GetCurrentDirectory(),
				Guid.NewGuid().ToString() + ".pfx"
			);
			// Invalid base64 throws FormatException here, before the try, so the exception reaches
			// the caller and no file is written.
			System.IO.File.WriteAllBytes(tempCertFilePath, System.Convert.FromBase64String(certificateData));

			var tenantNameFromUpn = "";
			// Same '@' rule as RunRestoreToNewSiteMFA: the text after the first '@' is the tenant
			// name for the pools.
			var upnParts = userName.Split(new char[] { '@' }, 2);
			tenantNameFromUpn = upnParts[1].ToString();

			try
			{
				using (ContextProtectUtil.Protect())
				{
					try
					{
						Pellara.Office365.SharePoint.Protect.Upgrade.ContextForUpgrade.Upgrade(localSession, true);
					}
					catch (Exception ex)
					{
						// Deletes the temporary certificate before rethrowing; the Exists check in
						// the final cleanup then finds no file and skips the delete.
						if (System.IO.File.Exists(tempCertFilePath)) System.IO.File.Delete(tempCertFilePath);
						Tracer.LogInstance.WriteException(TrcLevel.Error, ex.Message, ex, true);
						throw;
					}
					TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
					CloudConfig.LogConfigToLogFile(JobType.Restore);
					// Reads the tenant from the temporary file, so the file has to exist at this
					// point and until the pools below are built.
					CloudConfig.Instance.TenantName = Pellara.Office365.Exchange.EwsApi.Interface.EwsServiceExtension.GetTenantNameFromCertificateFilePath(userName, clientId, tempCertFilePath, certificatePassword);

					// Logs the temporary file path, not the certificate data or the password.
					LogRestoreToOriginalMFA(rootSiteUrl, userName, clientId, tempCertFilePath, localSession, restoreOptions, restoreItems);

					LoadQueryExpression.InitProperties();
					ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);
					SharePointContextPoolForThread.NewSharePointPool(userName, clientId, tenantNameFromUpn, tempCertFilePath, certificatePassword, authenticationMethod);
					// the site's pool, as in RunRestoreToOriginal: every query looks up its sign-in there
					SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, tenantNameFromUpn, tempCertFilePath, certificatePassword, authenticationMethod);
					var selectedItem = ConvertForRestore(restoreItems);

					var restoreOptionObj = Pellara.Office365.SharePoint.Protect.Restore.RestoreOption.GetFromString(restoreOptions);
					var restoreCmd = new RestoreWorkFlowEx(userName, clientId, localSession, restoreOptionObj, selectedItem);
					restoreCmd.Restore();
					jobStatus = restoreCmd.getJobStatus();
				}
			}
			catch (Exception ex)
			{
				if (ex is System.OperationCanceledException)
				{
					Tracer.LogInstance.WriteException(TrcLevel.Error, "RunRestoreToOriginal job canceled!!!", ex, true);
					jobStatus = 0;
				}
				else
				{
					Tracer.LogInstance.WriteException(TrcLevel.Error, "RunRestoreToOriginal exception and failed", ex, true);
					jobStatus = -1;
				}
			}

            // Cleanup runs after success and after a handled failure, because every exception
            // inside the try is caught above.
            if (System.IO.File.Exists(tempCertFilePath)) System.IO.File.Delete(tempCertFilePath);
            return jobStatus;
        }

        /// <summary>
        /// Restores items from several sites into a local folder, one RestoreToDiskWorkFlow per
        /// site, inside one protection scope and one session upgrade. No SharePoint pool or sign-in
        /// is set up here.
        /// </summary>
        public int RunRestoreToDiskMultiSite(string localSession, string localDestFolder, string restoreOptions, IRootSiteUrlCollection restoreItems)
        {
            int jobStatus = 0;
  
            ThreadData.LogFileNameSuffix = string.Format("SP365_Restore_Multisite_{0}", ThreadData.JobId);
            
            try
            {
                // GetCount and GetNext walk the site collection from its current position; this
                // method does not rewind it first.
                int cnt = restoreItems.GetCount();
                // One local-time stamp in yyyyMMddHHmmss form (14 digits) is taken before the loop
                // and passed to every site's workflow, so all sites in this run share it.
                var currentDateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                using (ContextProtectUtil.Protect())
                {
                    try
                    {
                        Pellara.Office365.SharePoint.Protect.Upgrade.ContextForUpgrade.Upgrade(localSession, true);
                    }
                    catch (Exception ex)
                    {
                        Tracer.LogInstance.WriteException(TrcLevel.Error, ex.Message, ex, true);
                        throw;
                    }
                    TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                    CloudConfig.LogConfigToLogFile(JobType.Restore);
                    for (int i = 0; i < cnt; i++)
                    {
                        RootSiteUrlObject rootSiteUrlObject = restoreItems.GetNext();
                        // The logging helper resets the site's item cursor before and after, so
                        // ConvertForRestore reads every item.
                        LogRestoreToDisk(localSession, localDestFolder, restoreOptions, rootSiteUrlObject.SharePointObjectCollection);
                        ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);
                        var selectedItem = ConvertForRestore(rootSiteUrlObject.SharePointObjectCollection);

                        var restoreOptionObj = Pellara.Office365.SharePoint.Protect.Restore.RestoreOption.GetFromString(restoreOptions);
                        var restoreCmd = new Pellara.Office365.SharePoint.Protect.Restore.RestoreToDiskWorkFlow(localSession, localDestFolder, restoreOptionObj, selectedItem, currentDateTime);
                        restoreCmd.Restore();
                        // A copy error on any site sets -1, and nothing clears it, so later sites
                        // without errors keep the -1; e.g. sites ok, error, ok give -1. The loop
                        // still continues to the remaining sites.
                        if (restoreCmd.isHasErrorWhenCopyFile == true)
                        {
                            jobStatus = -1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception skips the remaining sites. Cancellation returns 0 even if an
                // earlier site had set -1.
                if (ex is System.OperationCanceledException)
                {
                    Tracer.LogInstance.WriteException(TrcLevel.Error, "RunRestoreToDiskMultiSite job canceled!!!", ex, true);
                    jobStatus = 0;
                }
                else
                {
                    Tracer.LogInstance.WriteException(TrcLevel.Error, "RunRestoreToDiskMultiSite exception and failed", ex, true);
                    jobStatus = -1;
                }
            }

            return jobStatus;

        }
       
        /// <summary>
        /// Restores several sites to their originals in two passes over the same collection. The
        /// first pass calls CheckSitePresent for each site. The second runs RestoreWorkFlowEx for
        /// each site under its own protection scope and upgrade.
        /// </summary>
        public int RunRestoreToOriginalMultiSite(string userName, string password, string localSession, string restoreOptions, IRootSiteUrlCollection restoreItems)
        {
            ThreadData.LogFileNameSuffix = string.Format("SP365_Restore_MultiSite_{0}", ThreadData.JobId);

            int jobStatus = 0;
            ContextProtectUtil.Protect();
            InitContext();
            LoadQueryExpression.InitProperties();
			ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);

            try
            {
				int cnt = restoreItems.GetCount();
				for (int i = 0; i < cnt; i++)
				{
					RootSiteUrlObject rootSiteUrlObject = restoreItems.GetNext();
					jobStatus = CheckSitePresent(rootSiteUrlObject.RootSiteUrl, userName, password, localSession, restoreOptions, rootSiteUrlObject.SharePointObjectCollection);
					// Any nonzero result is logged as a warning and the pass moves on. The value
					// is discarded once the pass ends.
					if (jobStatus != 0)
					{
						Tracer.LogInstance.WriteWarning($"RunRestoreToOriginalMultiSite Failed to check if the site exists or not, RootSiteUrl {rootSiteUrlObject.RootSiteUrl}");
					}
				}
			}
            catch (Exception ex)
            {
				// An exception during the checking pass is logged and swallowed, which skips the
				// checks for the sites after it. The restore pass still runs for all sites.
				Tracer.LogInstance.WriteException(TrcLevel.Error, ex.Message, ex, true);
			}
			

			// Rewinds the shared cursor so the restore pass starts again at the first site;
			// without this, GetNext would continue past the last one.
			restoreItems.ResetPosition();
			// Discards the checking pass's status so that it never reaches the result.
			jobStatus = 0;
            try
            {
				int cnt = restoreItems.GetCount();
				for (int i = 0; i < cnt; i++)
				{
					RootSiteUrlObject rootSiteUrlObject = restoreItems.GetNext();
					// Each site gets its own protection scope and session upgrade. A rethrown
					// upgrade failure ends the loop for the remaining sites.
					using (ContextProtectUtil.Protect())
					{
						try
						{
							Pellara.Office365.SharePoint.Protect.Upgrade.ContextForUpgrade.Upgrade(localSession, true);
						}
						catch (Exception ex)
						{
							Tracer.LogInstance.WriteException(TrcLevel.Error, ex.Message, ex, true);
							throw;
						}
						TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
						CloudConfig.LogConfigToLogFile(JobType.Restore);

						LogRestoreToOriginal(rootSiteUrlObject.RootSiteUrl, userName, password, localSession, restoreOptions, rootSiteUrlObject.SharePointObjectCollection);
						LoadQueryExpression.InitProperties();
						ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);
						// The per-thread pool is built again for every site with the same
						// credentials.
						SharePointContextPoolForThread.NewSharePointPool(userName, password);
						var selectedItem = ConvertForRestore(rootSiteUrlObject.SharePointObjectCollection);

						var restoreOptionObj = Pellara.Office365.SharePoint.Protect.Restore.RestoreOption.GetFromString(restoreOptions);
						var restoreCmd = new Pellara.Office365.SharePoint.Protect.RestoreWorkFlowEx(userName, password, localSession, restoreOptionObj, selectedItem);
						restoreCmd.Restore();
						// Keeps the first nonzero status, so later sites cannot overwrite it; e.g.
						// statuses 0, -1, 0 give -1, and 0, 0, 0 give 0.
						jobStatus = jobStatus != 0 ? jobStatus : restoreCmd.getJobStatus();
					}
				}
			}
            catch (Exception ex)
            {
                // An exception ends the loop and replaces any kept status: cancellation gives 0,
                // anything else gives -1.
                if (ex is System.OperationCanceledException)
                {
                    Tracer.LogInstance.WriteException(TrcLevel.Error, "RunRestoreToOriginalMultiSite job canceled!!!", ex, true);
                    jobStatus = 0;
                }
                else
                {
                    Tracer.LogInstance.WriteException(TrcLevel.Error, "RunRestoreToOriginalMultiSite exception and failed", ex, true);
                    jobStatus = -1;
                }
            }

            return jobStatus;
        }

        /// <summary>
        /// Certificate version of RunRestoreToOriginalMultiSite, with the same two passes. One
        /// temporary .pfx written from certificateData serves every site and is deleted at the end.
        /// </summary>
        public int RunRestoreToOriginalMultiSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, string localSession, string restoreOptions, IRootSiteUrlCollection restoreItems)
        {
            string authenticationMethod = "ClientCertificate";
            var jobStatus = 0;
            ThreadData.LogFileNameSuffix = string.Format("SP365_Restore_MFA_{0}", ThreadData.JobId);
            InitContext();
			ContextProtectUtil.Protect();
			LoadQueryExpression.InitProperties();
			ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);
			var path = Path.Combine(
				Directory.GetCurrentDirectory(),
				Guid.NewGuid().ToString() + ".pfx"
			);
			// Written before the checking pass, because CheckSitePresentMFA reads the certificate
			// from this path.
			System.IO.File.WriteAllBytes(path, System.Convert.FromBase64String(certificateData));

			// This call is outside both try blocks, so its exceptions reach the caller.
			EwsServiceExtension.CheckOffice365Prerequisites(false, true);

			try
			{
				int cnt = restoreItems.GetCount();
				for (int i = 0; i < cnt; i++)
				{
					RootSiteUrlObject rootSiteUrlObject = restoreItems.GetNext();
					jobStatus = CheckSitePresentMFA(rootSiteUrlObject.RootSiteUrl, userName, clientId, path, certificatePassword, localSession, restoreOptions, rootSiteUrlObject.SharePointObjectCollection, authenticationMethod);
					// Any result other than -1 is logged as a warning, and the value is discarded
					// after the pass.
					if (jobStatus != -1)
					{
						Tracer.LogInstance.WriteWarning($"RunRestoreToOriginalMultiSite Failed to check if the site exists or not, RootSiteUrl {rootSiteUrlObject.RootSiteUrl}");
					}
				}
			}
			catch (Exception ex)
			{
				Tracer.LogInstance.WriteException(TrcLevel.Error, ex.Message, ex, true);
			}
			// Same status reset and cursor rewind as in RunRestoreToOriginalMultiSite, so the
			// restore pass starts at the first site with status 0.
			jobStatus = 0;
			restoreItems.ResetPosition();
			var tenantNameFromUpn = "";

			// Same '@' rule as the single-site methods; here it runs after the checking pass.
			var upnParts = userName.Split(new char[] { '@' }, 2);
			tenantNameFromUpn = upnParts[1].ToString();


			try
			{
				int cnt = restoreItems.GetCount();
				for (int i = 0; i < cnt; i++)
				{
					RootSiteUrlObject rootSiteUrlObject = restoreItems.GetNext();
					using (ContextProtectUtil.Protect())
					{
						try
						{
							Pellara.Office365.SharePoint.Protect.Upgrade.ContextForUpgrade.Upgrade(localSession, true);
						}
						catch (Exception ex)
						{
							// No certificate cleanup here: the rethrow reaches the outer catch,
							// and the delete after that catch still removes the file.
							Tracer.LogInstance.WriteException(TrcLevel.Error, ex.Message, ex, true);
							throw;
						}
						TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
						CloudConfig.LogConfigToLogFile(JobType.Restore);
						// The tenant name is read again from the same file for each site.
						CloudConfig.Instance.TenantName = Pellara.Office365.Exchange.EwsApi.Interface.EwsServiceExtension.GetTenantNameFromCertificateFilePath(userName, clientId, path, certificatePassword);

						LogRestoreToOriginalMFA(rootSiteUrlObject.RootSiteUrl, userName, clientId, path, localSession, restoreOptions, rootSiteUrlObject.SharePointObjectCollection);

						LoadQueryExpression.InitProperties();
						ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction), Thread.CurrentThread.ManagedThreadId);
						SharePointContextPoolForThread.NewSharePointPool(userName, clientId, tenantNameFromUpn, path, certificatePassword, authenticationMethod);
						var selectedItem = ConvertForRestore(rootSiteUrlObject.SharePointObjectCollection);

						var restoreOptionObj = Pellara.Office365.SharePoint.Protect.Restore.RestoreOption.GetFromString(restoreOptions);
						var restoreCmd = new RestoreWorkFlowEx(userName, clientId, localSession, restoreOptionObj, selectedItem);
						restoreCmd.Restore();
						// First nonzero status wins, as in the password version: 0, -1, 0 gives
						// -1.
						jobStatus = jobStatus != 0 ? jobStatus : restoreCmd.getJobStatus();

					}
				}
			}
			catch (Exception ex)
			{
				if (ex is System.OperationCanceledException)
				{
					Tracer.LogInstance.WriteException(TrcLevel.Error, "RunRestoreToOriginalMultiSiteMFA job canceled!!!", ex, true);
					jobStatus = 0;
				}
				else
				{
					Tracer.LogInstance.WriteException(TrcLevel.Error, "RunRestoreToOriginalMultiSiteMFA exception and failed", ex, true);
					jobStatus = -1;
				}
			}
			// Runs once both passes have ended, whether they finished or were stopped by a caught
			// exception.
			if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
			return jobStatus;
        }

        /// <summary>
        /// Builds the Id-based selection from a COM collection. A null collection gives an empty
        /// list rather than an exception. The cursor is reset before reading and is left after the
        /// last item.
        /// </summary>
        private Pellara.Office365.SharePoint.Util.SelectedItemCollection Convert(ISharePointObjectCollection backupItems)
        {
            if (backupItems == null) return new Pellara.Office365.SharePoint.Util.SelectedItemCollection() { Items = new System.Collections.Generic.List<Pellara.Office365.SharePoint.Util.SelectedItem>(0) };
            int cnt = backupItems.GetCount();
            Pellara.Office365.SharePoint.Util.SelectedItemCollection items = new Pellara.Office365.SharePoint.Util.SelectedItemCollection();
            backupItems.ResetPosition();
            items.Items = new System.Collections.Generic.List<Pellara.Office365.SharePoint.Util.SelectedItem>(cnt);
            for (int i = 0; i < cnt; ++i)
            {
                SharePointObject objS = backupItems.GetNext();
                // Each item's serialized form goes to the progress log.
                Tracer.LogInstance.WriteProg(objS.Serialize());
                string rootSiteUrl;
                Pellara.Office365.SharePoint.Util.SelectedItem item = new Pellara.Office365.SharePoint.Util.SelectedItem()
                {
                    Id = objS.GetUrl(out rootSiteUrl),
                    Type = objS.Type,
                    ParentPath = objS.GetParentSiteUrl(),
                    Title = objS.Title
                };
                items.Items.Add(item);
            }
            return items;
        }
        /// <summary>
        /// Builds the URL-based selection used by every restore entry point here. backupItems has
        /// no null check and must be non-null. The cursor is reset first and left after the last
        /// item, so any later reader has to reset it again.
        /// </summary>
        private Pellara.Office365.SharePoint.Util.SelectedItemInUrlCollection ConvertForRestore(ISharePointObjectCollection backupItems)
		{
            Pellara.Office365.SharePoint.Util.SelectedItemInUrlCollection items = new Pellara.Office365.SharePoint.Util.SelectedItemInUrlCollection();

            int cnt = backupItems.GetCount();
            var selectedItems = new List<Pellara.Office365.SharePoint.Util.SelectItemForUrl>(cnt);
            backupItems.ResetPosition();

            for (int i = 0; i < cnt; ++i)
            {
                SharePointObject objS = backupItems.GetNext();
                // Logs each item's serialized form at info level, indexed from 0.
                Tracer.LogInstance.WriteInfo($"Serialized backup item {i}: {objS.Serialize()}");
                // Copies four fields unchanged; unlike Convert, no URL is rebuilt through GetUrl.
                selectedItems.Add(new Pellara.Office365.SharePoint.Util.SelectItemForUrl()
                {
                    Url = objS.Url,
                    ParentPath = objS.ParentSiteUrl,
                    Title = objS.Title,
                    Type = objS.Type
                });
            }
            items.Items = selectedItems;

            return items;
        }
        /// <summary>
        /// Writes the disk-restore parameters and one line per item. The cursor is reset before and
        /// after, so the caller's next reader starts at the first item. GetCount is read again on
        /// each pass of the loop.
        /// </summary>
        private void LogRestoreToDisk(string localSession, string localDestFolder, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            Tracer.LogInstance.WriteInfo(string.Format("Restore To Disk"));
            Tracer.LogInstance.WriteInfo(string.Format("localSession:{0}", localSession));
            Tracer.LogInstance.WriteInfo(string.Format("localDestFolder:{0}", localDestFolder));
            Tracer.LogInstance.WriteInfo(string.Format("restoreOptions:{0}", restoreOptions));
            Tracer.LogInstance.WriteInfo(string.Format("***Restore items:"));
            SharePointObject tmpObj = default(SharePointObject);
            restoreItems.ResetPosition();
            for (int i = 0; i < restoreItems.GetCount(); ++i)
            {
                tmpObj = restoreItems.GetNext();
                Tracer.LogInstance.WriteInfo(string.Format("title:{0},type:{1},parentUrl:{2},url:{3}", tmpObj.Title, tmpObj.Type, tmpObj.ParentSiteUrl, tmpObj.Url));
            }
            restoreItems.ResetPosition();
            Tracer.LogInstance.WriteInfo(string.Format("***"));
        }
        /// <summary>
        /// Same layout as LogRestoreToDisk, with the site URL and user name added; the password is
        /// not logged.
        /// </summary>
        private void LogRestoreToOriginal(string rootSiteUrl, string userName, string password, string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            Tracer.LogInstance.WriteInfo(string.Format("Restore To Original"));
            Tracer.LogInstance.WriteInfo(string.Format("localSession:{0}", localSession));
            Tracer.LogInstance.WriteInfo(string.Format("rootSiteUrl:{0}", rootSiteUrl));
            Tracer.LogInstance.WriteInfo(string.Format("userName:{0}", userName));
            Tracer.LogInstance.WriteInfo(string.Format("restoreOptions:{0}", restoreOptions));
            Tracer.LogInstance.WriteInfo(string.Format("***Restore items:"));
            SharePointObject tmpObj = default(SharePointObject);
            restoreItems.ResetPosition();
            for (int i = 0; i < restoreItems.GetCount(); ++i)
            {
                tmpObj = restoreItems.GetNext();
                Tracer.LogInstance.WriteInfo(string.Format("title:{0},type:{1},parentUrl:{2},url:{3}", tmpObj.Title, tmpObj.Type, tmpObj.ParentSiteUrl, tmpObj.Url));
            }
            restoreItems.ResetPosition();
            Tracer.LogInstance.WriteInfo(string.Format("***"));
        }

        /// <summary>
        /// Certificate variant of the same log: it adds the client id and certificate path, not the
        /// certificate password, under the same Restore To Original heading.
        /// </summary>
        private void LogRestoreToOriginalMFA(string rootSiteUrl, string userName, string clientId, string certificatePath, string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            Tracer.LogInstance.WriteInfo(string.Format("Restore To Original"));
            Tracer.LogInstance.WriteInfo(string.Format("localSession:{0}", localSession));
            Tracer.LogInstance.WriteInfo(string.Format("rootSiteUrl:{0}", rootSiteUrl));
            Tracer.LogInstance.WriteInfo(string.Format("userName:{0}", userName));
            Tracer.LogInstance.WriteInfo(string.Format("clientId:{0}", clientId));
            Tracer.LogInstance.WriteInfo(string.Format("certificatePath:{0}", certificatePath));
            Tracer.LogInstance.WriteInfo(string.Format("restoreOptions:{0}", restoreOptions));
            Tracer.LogInstance.WriteInfo(string.Format("***Restore items:"));
            SharePointObject tmpObj = default(SharePointObject);
            restoreItems.ResetPosition();
            for (int i = 0; i < restoreItems.GetCount(); ++i)
            {
                tmpObj = restoreItems.GetNext();
                Tracer.LogInstance.WriteInfo(string.Format("title:{0},type:{1},parentUrl:{2},url:{3}", tmpObj.Title, tmpObj.Type, tmpObj.ParentSiteUrl, tmpObj.Url));
            }
            restoreItems.ResetPosition();
            Tracer.LogInstance.WriteInfo(string.Format("***"));
        }

        /// <summary>
        /// Stores the job id as text in ThreadData.JobId, which each Run method reads into its log
        /// file suffix, so this call belongs before a run. Returns 0.
        /// </summary>
        public int SetJobInfo(int jobId, int jobType)
        {
            Pellara.Office365.Exchange.Progress.ThreadData.JobId = jobId.ToString();
            return 0;
        }



        /// <summary>
        /// Forwards observer registration to EventSink, keyed by topic.
        /// </summary>
        public void addObserver(String topic, ISPObserver observer)
        {
            EventSink.addObserver(topic, observer);
        }

        public void removeObserver(String topic, ISPObserver observer)
        {
            EventSink.removeObserver(topic, observer);

        }

        /// <summary>
        /// Returns whatever observers EventSink holds for the topic.
        /// </summary>
        public ISPObserver[] getObserver(String topic)
        {
            return EventSink.getObserver(topic);
        }

        public void SetDbVersion(int versionNumber)
        {
        }

    }
}
