/*
 * Exposes an Exchange mailbox restore to COM callers and turns the caller's restore XML into the
 * selection that the restore engine asks for. RestoreForCom.Restore wraps DoRestore, which copies
 * the catalog to a temporary folder and builds one task context. That context's progress events
 * are forwarded to the registered IProgressEvent listeners. DoRestore then runs the restore flow
 * and derives CompleteStatus and the Total counters from the shared progress totals.
 * DataFromClient parses the XML into location, collision and alternate target options, and answers
 * the engine's mailbox, folder and item queries through ItemRestoreUtilForCom against the catalog
 * assigned to it. Listeners must be added before each Restore call, because Restore clears them
 * when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Data.Account;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.EwsApi.Ex;
using Pellara.Office365.Exchange.DataProtect.Impl;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Exchange.Util.Setting.CloudSetting;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Log;
using System.Runtime.InteropServices;
using Pellara.Office365.Exchange.StorageAccess.MountSession.Restore;
using System.IO;
using System.Xml.Serialization;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.Resource;
using Pellara.Office365.Exchange.DataProtect.Interface.Restore;
using Pellara.Office365.Exchange.Data.Increment;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using Pellara.Office365.Exchange;

namespace Pellara.Office365.Exchange.Com.Impl
{
    #region restore
    [Guid("675F97FE-4172-4338-A226-2FB7C9093E85")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IProgressEvent))]
    public class RestoreForCom : IRestore
    {
        /// <summary>
        /// The Total properties are assigned only after the restore flow returns; if it throws,
        /// they keep whatever values they held before the call.
        /// </summary>
        public uint TotalFolderCount { get; set; }
        public uint TotalMailboxCount { get; set; }
        public uint TotalItemCount { get; set; }
        public ulong TotalItemSize { get; set; }
        public ulong TotalFailedCount { get; set; } //we should get failed count, not skip count
        public byte CompleteStatus { get; set; }   //complete status(3:skip; 1:success; 0:failed; 2:partial success)
        public uint TotalSkipItemCount { get; set;}
        public uint TotalSkipFolderCount { get; set; }      

        /// <summary>
        /// Receives progress, activity log, transfer size and cancel checks; the list is emptied at
        /// the end of every Restore call, so each run needs its own AddListener calls.
        /// </summary>
        private List<IProgressEvent> _allListeners = new List<IProgressEvent>();
        /// <summary>
        /// Managed thread id of the thread running DoRestore; TriggerEvent compares against it so
        /// that only events raised on that thread reach listeners. It is 0 until the first
        /// DoRestore.
        /// </summary>
        private int _currentThreadId;
        /// <summary>
        /// COM entry point that does not let an exception escape: failures are serialized, logged,
        /// classified by ExceptionEx.JudgeException and leave CompleteStatus as Failed. The
        /// location and collision behaviour that takes effect is the one DataFromClient parses from
        /// restoreXml.
        /// </summary>
        public void Restore([MarshalAs(UnmanagedType.LPWStr)]string dataFolder, [MarshalAs(UnmanagedType.LPWStr)]string catalogFolder, [MarshalAs(UnmanagedType.LPWStr)]string restoreXml, int restoreLocationType, int restoreExistType)
        {
            try
            {
                // dataFolder is passed by ref and may be rewritten, so the path that is logged and
                // restored from is the adjusted one.
                IOEx.SetMountVolPath(ref dataFolder);
                LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("dataFolder:{0}, catalogFolder:{1}.", dataFolder, catalogFolder));               
                DoRestore(dataFolder, catalogFolder, restoreXml, (int)RestoreLocationType.OriginalPath, (int)RestoreOperationForExistItem.Overwrite);                             
            }
            catch (Exception e)
            {
                // The first callback handles the exception, the second writes the classified
                // message to the activity log when the handler data asks for it, and the third
                // receives exceptions the handler did not take, which are ignored.
                ExceptionEx.JudgeException(e,
                    (ex, handleData) =>
                    {
                        StringBuilder errorDetail = new StringBuilder();
                        ExceptionEx.SerializeException(e, errorDetail);
                        Office365Exception.CatchOffice365Exception(e, string.Format("restore failed, error detail:{0}.", errorDetail), RetryStatus.Normal);

                        // Set again here because the exception may come after DoRestore had
                        // already set Success or PartialSuccess.
                        CompleteStatus = (byte)RestoreResult.Failed;
                    },
                    (handleData, logType) =>
                    {
                        if (handleData.IsToActivityLog)
                        {
                            // Runs on the same thread that called DoRestore, so it passes the
                            // TriggerEvent thread check and reaches the listeners before finally
                            // clears them.
                            Progress_ReportActiveLogEvent(
                                new JobReportActivityLogArgs
                                {
                                    LogType = logType,
                                    LogMessage = handleData.Message,
                                    MessageId = handleData.MessageID
                                });
                        }
                    },
                    (innerEx, handleData) =>
                    {
                        //the handle function didn't handle this exception, this exception maybe serious,
                        //but we will ignore it
                    });
            }
            finally
            {
                // Runs after success or failure, so a reused instance reports to nobody until
                // AddListener is called again.
                _allListeners.Clear();
            }
        }

        /// <summary>
        /// Runs the whole restore synchronously on the calling thread, so events from the engine
        /// that arrive on this thread reach the listeners.
        /// </summary>
        private void DoRestore([MarshalAs(UnmanagedType.LPWStr)]string dataFolder, [MarshalAs(UnmanagedType.LPWStr)]string catalogFolder,  
            [MarshalAs(UnmanagedType.LPWStr)]string restoreXml, int restoreLocationType, int restoreExistType)
        {
            // Captured first so that every event raised on this thread, including errors reported
            // by the catch in Restore, passes the TriggerEvent thread check.
            _currentThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            // Starts as Failed so that any exception before the result check leaves this status
            // for the caller.
            CompleteStatus = (byte)RestoreResult.Failed;
            DataFromClient data = new DataFromClient(restoreXml);

            Data.TempFolderObj.TempFolderForRestoreObj tempFolderObj = Data.TempFolderObj.NewRestoreTempFolderObj();
            // The restore reads a copy of the catalog placed in a temporary folder, not the
            // caller's catalogFolder; the finally below deletes that copy.
            string tempCatalogFolder = tempFolderObj.CopyCatalogToTemp(catalogFolder, data.Organization);

            // The tenant name is resolved from the restore admin credentials and kept in the
            // shared CloudConfig singleton for the whole run.
            CloudConfig.Instance.TenantName = EwsServiceExtension.GetTenantName(data.RestoreAdminUser, data.RestoreAdminPassword);

            try
            {
                // Works on the temporary catalog copy while also receiving the original catalog
                // and data folders; it is disposed before the tenant name is cleared.
                using (CatalogAccess catalogAccess = CatalogAccess.NewCatalogAccess(tempCatalogFolder, catalogFolder, dataFolder))
                {
                    ITaskSyncContext<IJobProgress> taskSyncContext = DataProtectFactory.Instance.NewDefaultTaskSyncContext();
                    
                    // These four handlers connect the engine's progress object to the COM
                    // listeners; each one dispatches through TriggerEvent.
                    taskSyncContext.Progress.ReportActiveLogEvent += Progress_ReportActiveLogEvent;
                    taskSyncContext.Progress.ReportProgressEvent += Progress_ReportProgressEvent;
                    taskSyncContext.Progress.CheckJobCanceledEvent += Progress_CheckJobCanceledEvent;
                    taskSyncContext.Progress.ReportTransferDataSizeEvent += Progress_ReportTransferDataSizeEvent;

                    var progress = taskSyncContext.Progress;
                    // data, catalogAccess, ewsAdapter, iRestoreTo and restoreFlowTemplate all
                    // receive this one context, so they report through the same progress object
                    // whose totals are read after RestoreSync.
                    data.InitTaskSyncContext(taskSyncContext);
                    // Must be assigned before the engine calls GetAllMailboxFromPlan and the other
                    // plan queries, which all read CatalogForRestore.
                    data.CatalogForRestore = catalogAccess;
                    data.Init(catalogAccess);
                    IRestoreToPosition<IJobProgress> iRestoreTo = DataProtectFactory.Instance.
                        NewRestorePositionOption(data.RestoreLocationType, data.SkipOrOverwriteOption, data.AlternateMailAddress); 
                    // Only the original path case writes this flag; an alternate path run leaves
                    // the singleton's current value as it is.
                    if (data.RestoreLocationType == Data.Increment.RestoreLocationType.OriginalPath)
                    {
                        CloudConfig.Instance.IsRestoretoOriginalLocation = true;
                    }

                    IEwsServiceAdapter<IJobProgress> ewsAdapter = EwsFactory.Instance.NewEwsAdapter();
                    catalogAccess.InitTaskSyncContext(taskSyncContext);

                    ewsAdapter.InitTaskSyncContext(taskSyncContext);
                    iRestoreTo.InitTaskSyncContext(taskSyncContext);

                    OrganizationAdminInfo adminInfo = new OrganizationAdminInfo
                    {
                        OrganizationName = data.Organization,
                        UserName = data.RestoreAdminUser,
                        UserPassword = data.RestoreAdminPassword,
                    };
                    iRestoreTo.AdminInfo = adminInfo;
                    // RestoreSync blocks until the restore ends; afterwards the incomplete counts
                    // from the shared progress totals decide CompleteStatus.
                    using (RestoreFlowTemplate restoreFlowTemplate = DataProtectFactory.Instance.NewRestoreInstance(
                        catalogAccess, ewsAdapter, data, iRestoreTo, adminInfo))
                    {
                        restoreFlowTemplate.InitTaskSyncContext(taskSyncContext);
                        restoreFlowTemplate.RestoreSync();
                        // check restore result
                        int failedMailboxCount = progress.TotalProgress.OrganizationGetMailboxInCompletedCount();
                        int failedFolderCount = progress.TotalProgress.OrganizationGetFolderInCompleteCount();
                        int failedItemCount = progress.TotalProgress.OrganizationGetItemInCompleteCount();

                        // Folders skipped on purpose are reported as an informational activity log
                        // entry before the result is judged.
                        if(CloudConfig.Instance.SkippedFoldersduringExchangeRestore != null && CloudConfig.Instance.SkippedFoldersduringExchangeRestore.Length > 0)
                        {
                            Progress_ReportActiveLogEvent(
                                    new JobReportActivityLogArgs
                                    {
                                        LogType = (int)ActivityLogType.Info,
                                        LogMessage = string.Format(Resource.Message.TeamsAndYammerRootFoldersRestore_Skip, CloudConfig.Instance.ExchangeSkipFolderInRestoe),//Teams and Yammer type root folders restore has been skipped
                                        MessageId = JobReportActivityLogArgs.GetMessageIdByName("TeamsAndYammerRootFoldersRestore_Skip")
                                    });
                            // When the number of comma-separated entries in the skipped folders
                            // value equals the incomplete folder count, those incomplete folders
                            // are taken to be the skipped ones and do not count as failures.
                            // Example: two entries and two incomplete folders give
                            // failedFolderCount 0, while three incomplete folders keep 3.
                            if(CloudConfig.Instance.SkippedFoldersduringExchangeRestore.ToString().Split(',').Count() == failedFolderCount)
                            {
                                failedFolderCount = 0;
                            }
                        }
                        
                        // Any incomplete mailbox, folder or item makes the result PartialSuccess
                        // rather than Failed, and an error entry with the three counts is logged.
                        if (failedMailboxCount > 0 || failedFolderCount > 0 || failedItemCount > 0)
                        {                        
                            CompleteStatus = (byte)RestoreResult.PartialSuccess;

                            Progress_ReportActiveLogEvent(
                                    new JobReportActivityLogArgs
                                    {
                                        LogType = (int)ActivityLogType.Error,
                                        LogMessage = string.Format(Resource.Message.Restore_Failed_With_Details, failedMailboxCount, failedFolderCount, failedItemCount),//"Items restore failed!"
                                        MessageId = JobReportActivityLogArgs.GetMessageIdByName("Restore_Failed_With_Details")
                                    });                            
                        }
                        else
                        {
                            CompleteStatus = (byte)RestoreResult.Success;
                        }

                        // Read after RestoreSync and cast to the property types; success and
                        // partial success are counted together, and TotalFailedCount holds the
                        // incomplete item count computed above.
                        TotalMailboxCount = (uint)progress.TotalProgress.OrganizationGetMailboxSuccessAndPartialSuccessCount();
                        TotalFolderCount = (uint)progress.TotalProgress.OrganizationGetFolderSuccessAndPartialSuccessCount();
                        TotalItemCount = (uint)progress.TotalProgress.OrganizationGetItemSuccessAndPartialSuccessCount();
                        TotalItemSize = (ulong)progress.TotalProgress.OrganizationGetTransferSize();
                        TotalSkipItemCount = (uint)progress.TotalProgress.OrganizationGetItemInCompleteAndSkipSuccessCount();
                        TotalFailedCount = (uint)failedItemCount;
                        TotalSkipFolderCount = (uint)progress.TotalProgress.OrganizationGetFolderInCompleteAndSkipSuccessCount();
                    }                    
                }

                // Clears the tenant name from the shared singleton after the catalog and restore
                // flow are disposed; this line is reached when the using blocks complete without
                // an exception.
                CloudConfig.Instance.TenantName = null;
                System.GC.Collect();
            }
            finally
            {
                // Deletes the temporary catalog copy whether the restore inside the try succeeded
                // or threw.
                tempFolderObj.DeleteTempFolder();
            }
        }

        void Progress_ReportTransferDataSizeEvent(int writeSize)
        {
            // Listener exceptions are logged and swallowed, so one failing listener stops neither
            // the other listeners nor the restore.
            TriggerEvent(listener =>
            {
                try
                {
                    listener.OnReportTransferDataSize(writeSize);
                }
                catch (Exception e)
                {
                    Office365Exception.CatchOffice365Exception(e, "Report TransferDataSize error", RetryStatus.Normal);
                }
            });
        }

        /// <summary>
        /// Duplicates are not checked, so a listener added twice receives every event twice.
        /// </summary>
        public void AddListener(IProgressEvent listener)
        {
            _allListeners.Add(listener);
        }

        void Progress_ReportProgressEvent(JobProgressEventArgs args)
        {
            TriggerEvent(listener =>
            {
                try
                {
                    listener.OnProgressChanged(args.Phase, args.ProgressPercent, args.Message, args.DisplayName, args.Index, args.TotalCount);
                }
                catch (Exception e)
                {
                    Office365Exception.CatchOffice365Exception(e, "Report progress error", RetryStatus.Normal);
                }
            });
        }

        /// <summary>
        /// Asks each listener whether the job is cancelled. A true answer becomes an
        /// OperationCanceledException that escapes TriggerEvent to the engine code that raised the
        /// event; any other listener exception is logged and the remaining listeners are still
        /// asked.
        /// </summary>
        void Progress_CheckJobCanceledEvent()
        {
            TriggerEvent(listener =>
            {
                try
                {
                    if (listener.CheckJobCanceled())
                    {
                        throw new OperationCanceledException();
                    }
                }
                catch (OperationCanceledException e)
                {
                    // Caught before the general handler so cancellation is not swallowed there;
                    // wrapping keeps the first exception as the inner one.
                    throw new OperationCanceledException("Job canceled", e);
                }
                catch (Exception e)
                {
                    Office365Exception.CatchOffice365Exception(e, "Report job canceled error", RetryStatus.Normal); ;
                }
            });
        }

        void Progress_ReportActiveLogEvent(JobReportActivityLogArgs args)
        {
            TriggerEvent(listener =>
            {
                try
                {
                    listener.OnShowMessageToActiveLog(args.LogType, args.MessageId, args.LogMessage, args.Arg1, args.Arg2, args.Arg3);
                }
                catch (Exception e)
                {
                    Office365Exception.CatchOffice365Exception(e, "Report activity log error", RetryStatus.Normal);
                }
            });
        }

        /// <summary>
        /// Runs the action for each listener only when called on the thread that started DoRestore;
        /// events raised from any other thread are dropped without any listener seeing them.
        /// </summary>
        private void TriggerEvent(Action<IProgressEvent> action)
        {
            if (_currentThreadId == System.Threading.Thread.CurrentThread.ManagedThreadId)
            {
                foreach (IProgressEvent listener in _allListeners)
                {
                    action(listener);
                }
            }
        }
    }

    /// <summary>
    /// Holds the parsed restore request and serves as both the engine's plan source and a task
    /// context; CatalogForRestore must be set before any plan query.
    /// </summary>
    public class DataFromClient : IDataFromClientForRestore<IJobProgress>, ITaskSyncContext<IJobProgress>
    {
        public ExGrtRestore ExRestoreDetail { get; set; }
        public string RestoreAdminUser { get; set; }
        public string RestoreAdminPassword { get; set; }
        public string Organization { get; set; }
        public ICatalogAccessForRestore<IJobProgress> CatalogForRestore { get; set; }
        public RestoreLocationType RestoreLocationType { get; private set; }
        public RestoreOperationForExistItem SkipOrOverwriteOption { get; private set; }
        public string AlternateMailAddress { get; private set; }
        private string AlternateMailId { get; set; }
        /// <summary>
        /// Separator for TargetServer, which holds the alternate address and id joined by ';'.
        /// </summary>
        private static char[] splitAlterAddress = ";".ToCharArray();
        
        /// <summary>
        /// Built from the parsed item list in the constructor; every plan query goes through it.
        /// </summary>
        private ItemRestoreUtilForCom _utilForCom;
        
        public DataFromClient(string restoreXml)
        {
            //For com format issue, there is missing root node ITEMS, need add it
            int itemsIndex = restoreXml.IndexOf("<Item>");
            // Example: <RestoredItems><Item>a</Item></RestoredItems> becomes
            // <RestoredItems><Items><Item>a</Item></Items></RestoredItems>. With no <Item> tag,
            // IndexOf gives -1 and Insert throws ArgumentOutOfRangeException.
            string xmlContent = restoreXml.Insert(itemsIndex, "<Items>").Replace("</RestoredItems>", "</Items></RestoredItems>");
            XmlSerializer serializer = new XmlSerializer(typeof(ExGrtRestore));
            using (StringReader reader = new StringReader(xmlContent))
            {
                ExRestoreDetail = serializer.Deserialize(reader) as ExGrtRestore;
            }

            _utilForCom = new ItemRestoreUtilForCom(ExRestoreDetail.Destination.RestoreItems.Items);
            RestoreAdminUser = ExRestoreDetail.Destination.RestoreAccount;
            RestoreAdminPassword = ExRestoreDetail.Destination.Password;

            string replaceLocation = ExRestoreDetail.Destination.RestoreItems.PathType;
            string replaceExist = ExRestoreDetail.Destination.RestoreItems.NameCollision;

            // Only the exact PathType "original_server" selects the original location; any other
            // value, including null, selects the alternate path.
            RestoreLocationType = (replaceLocation == "original_server") ? RestoreLocationType.OriginalPath : RestoreLocationType.AlterantePath;
            if (RestoreLocationType == RestoreLocationType.OriginalPath)
            {
                // NameCollision "0" means skip existing items and any other value overwrites;
                // alternate path restores overwrite in every case.
                SkipOrOverwriteOption = replaceExist == "0" ? RestoreOperationForExistItem.Skip : RestoreOperationForExistItem.Overwrite;
            }
            else
            {
                SkipOrOverwriteOption = RestoreOperationForExistItem.Overwrite;
            }

            if (RestoreLocationType == RestoreLocationType.AlterantePath)
            {
                // Example: "A;B" gives address "A" and id "B". Empty entries are removed, so fewer
                // than two non-empty parts makes the index below throw IndexOutOfRangeException.
                string[] targetServer = ExRestoreDetail.Destination.TargetServer.Split(splitAlterAddress, StringSplitOptions.RemoveEmptyEntries);
                AlternateMailAddress = targetServer[0];
                AlternateMailId = targetServer[1];
            }
            else
            {
                AlternateMailId = null;
            }
            // The "Alternate address" label logs AlternateMailId, the second TargetServer part,
            // which is null for an original path restore.
            LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format(" Restore options:{0}, {1}, RestoreUser:{2}, Alternate address:{3}.", RestoreLocationType.ToString(), SkipOrOverwriteOption.ToString(), RestoreAdminUser, AlternateMailId));
            LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("ItemInformation:{0}.", RestoreItemCollection.GetItemString(ExRestoreDetail.Destination.RestoreItems)));
        }

        public System.Threading.CancellationToken CancelToken { get; set; }

        public IJobProgress Progress { get; set; }

        public System.Threading.Tasks.TaskScheduler Scheduler { get; set; }

        /// <summary>
        /// Each plan query passes CatalogForRestore, so it returns whatever ItemRestoreUtilForCom
        /// selects from that catalog.
        /// </summary>
        public IEnumerable<IFolderDataSync> GetAllFoldersFromPlan(IMailboxDataSync mailboxInfo)
        {
            return _utilForCom.GetAllNeedRestoreFolders(mailboxInfo, CatalogForRestore);
        }

        public IEnumerable<IMailboxDataSync> GetAllMailboxFromPlan()
        {
            return _utilForCom.GetAllMailboxes(CatalogForRestore);
        }

        /// <summary>
        /// mailboxDataSync.Id must be a Guid string, because ItemRestoreUtilForCom parses it with
        /// new Guid.
        /// </summary>
        public ItemList GetFolderItems(IMailboxDataSync mailboxDataSync, IFolderDataSync folder, int offset, int pageCount)
        {
            return _utilForCom.GetFolderItems(mailboxDataSync.Id, folder, CatalogForRestore, offset, pageCount);
        }

        public void InitTaskSyncContext(Progress.ITaskSyncContext<IJobProgress> mainContext)
        {
            this.CloneSyncContext(mainContext);
        }

        internal void Init(CatalogAccess catalogAccess)
        {
        }
    }
    #endregion
}
