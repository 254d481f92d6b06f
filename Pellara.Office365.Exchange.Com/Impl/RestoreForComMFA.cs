/*
 * Runs a mailbox restore for COM callers. Restore takes a data folder, a catalog folder and a
 * restore XML, runs the whole restore synchronously, and leaves the outcome in CompleteStatus and
 * the Total properties for the caller to read afterwards. DoRestore parses the XML with
 * DataFromModernClient, copies the catalog to a temporary folder, and hands one task sync context
 * to the catalog, EWS adapter, restore position and restore flow. It then runs the flow and turns
 * the progress counts into a result. Progress, activity log, transfer size and cancel checks
 * raised through that context reach listeners registered with AddListener, but only when raised on
 * the thread that started the restore.
 */
using Pellara.Office365.Data.Account;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Com.Impl;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.DataProtect.Impl;
using Pellara.Office365.Exchange.DataProtect.Interface.Restore;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.EwsApi.Ex;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Resource;
using Pellara.Office365.Exchange.StorageAccess.MountSession.Restore;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Pellara.Office365.Exchange.Com.Impl
{
	[ComVisible(true)]
	[Guid("B0DAD3E4-EEA7-4F87-A3F5-7D02E35F4621")]
	[ClassInterface(ClassInterfaceType.None)]
	[ComSourceInterfaces(typeof(IProgressEvent))]
	public class RestoreForComMFA : IRestore
	{
	    /// <summary>
	    /// Filled by AddListener and emptied at the end of every Restore call, so listeners must be
	    /// added again before each run.
	    /// </summary>
	    private List<IProgressEvent> _allListeners = new List<IProgressEvent>();

        /// <summary>
        /// Thread that ran the latest DoRestore; TriggerEvent forwards events only when raised on
        /// this thread.
        /// </summary>
        private int _currentThreadId;

        public uint TotalFolderCount { get; set; }

        public uint TotalMailboxCount { get; set; }

        public uint TotalItemCount { get; set; }

        public ulong TotalItemSize { get; set; }

        /// <summary>
        /// Holds the failed item count only; failed mailboxes and folders are not included.
        /// </summary>
        public ulong TotalFailedCount { get; set; }

        /// <summary>
        /// Holds a RestoreResult as a byte: Failed until the flow finishes, then Success or
        /// PartialSuccess.
        /// </summary>
        public byte CompleteStatus { get; set; }

        public uint TotalSkipItemCount { get; set; }

        public uint TotalSkipFolderCount { get; set; }

        public void Restore([MarshalAs(UnmanagedType.LPWStr)]string dataFolder, [MarshalAs(UnmanagedType.LPWStr)]string catalogFolder, [MarshalAs(UnmanagedType.LPWStr)]string restoreXml, int restoreLocationType, int restoreExistType)
        {
            try
            {
                // dataFolder is passed by ref and may be rewritten here, before it is logged and
                // used.
                IOEx.SetMountVolPath(ref dataFolder);

                LogFactory.LogInstance.WriteLog(LogLevel.Information, string.Format("dataFolder:{0}, catalogFolder:{1}.", dataFolder, catalogFolder));

                // Runs before the XML is parsed; if it throws, the catch below reports the failure
                // like any other.
                EwsServiceExtension.CheckOffice365Prerequisites(false, true);

                DoRestore(dataFolder, catalogFolder, restoreXml, (int)RestoreLocationType.OriginalServer, (int)RestoreOperationForExistItem.Overwrite);
            }
            catch (Exception e)
            {
                // Failures are not rethrown to the COM caller. The first callback serializes the
                // exception, logs it and sets CompleteStatus to Failed. The second callback sends
                // the handled message to the listeners when it is marked for the activity log.
                e.JudgeException((ex, handleData) =>
                {
                    StringBuilder errorSerializeSb = new StringBuilder();
                    e.SerializeException(errorSerializeSb);
                    e.CatchOffice365Exception(string.Format("restore failed, error detail:{0}.", errorSerializeSb), RetryStatus.Disabled);
                    CompleteStatus = (byte)RestoreResult.Failed;
                }, (handleData, logType) =>
                {
                    if (handleData.IsToActivityLog)
                    {
                        Progress_ReportActiveLogEvent(new JobReportActivityLogArgs
                        {
                            LogType = logType,
                            LogMessage = handleData.Message,
                            MessageId = handleData.MessageID
                        });
                    }
                }, (innerEx, handleData) =>
                 {

                 });
            }
            finally
            {
                // Runs after both success and failure, so listeners never carry over to the next
                // Restore call.
                _allListeners.Clear();
            }
        }

        /// <summary>
        /// For restore.
        /// </summary>
        private void DoRestore([MarshalAs(UnmanagedType.LPWStr)]string dataFolder, [MarshalAs(UnmanagedType.LPWStr)]string catalogFolder
            , [MarshalAs(UnmanagedType.LPWStr)]string restoreXml, int restoreLocationType
            , int restoreExistType)
        {
            // Recorded before any handler is attached, so TriggerEvent has the right thread id
            // from the first event on.
            _currentThreadId = Thread.CurrentThread.ManagedThreadId;
            // Preset so that an exception anywhere below leaves the status Failed.
            CompleteStatus = (byte)RestoreResult.Failed;
            DataFromModernClient data = new DataFromModernClient(restoreXml);
            string sourceDataFolder = dataFolder;
            // The tenant name is resolved from the admin account, app id and certificate in the
            // request. It is stored in the shared CloudConfig singleton, where the restore
            // components below can read it.
            CloudConfig.Instance.TenantName = EwsServiceExtension.GetTenantName(data.RestoreAdminUser, data.RestoreAppId
                , data.RestoreCertificateData, data.RestoreCertificatePassword);

            Data.TempFolderObj.TempFolderForRestoreObj tempFolderObj = Data.TempFolderObj.NewRestoreTempFolderObj();
            // The restore works on a temporary copy of the catalog; the finally block deletes that
            // copy whether or not the restore succeeds.
            string tempCatalogFolder = tempFolderObj.CopyCatalogToTemp(catalogFolder, data.Organization);

            try
            {
                using (CatalogAccess catalogAccess = CatalogAccess.NewCatalogAccess(tempCatalogFolder, catalogFolder,
                sourceDataFolder))
                {
                    ITaskSyncContext<IJobProgress> taskSyncContext = DataProtectFactory.Instance.NewDefaultTaskSyncContext();
                    // Handlers are attached before any component receives the context, so every
                    // report raised during the restore can reach the listeners.
                    taskSyncContext.Progress.ReportActiveLogEvent += new ReportActiveLog(Progress_ReportActiveLogEvent);
                    taskSyncContext.Progress.ReportProgressEvent += new ReportProgressDel(Progress_ReportProgressEvent);
                    taskSyncContext.Progress.CheckJobCanceledEvent += new CheckJobCanceledDel(Progress_CheckJobCanceledEvent);
                    taskSyncContext.Progress.ReportTransferDataSizeEvent += new ReportTransferDataSizeDel(Progress_ReportTransferDataSizeEvent);

                    var jobProgress = taskSyncContext.Progress;

                    // The data source must hold the context and the catalog before
                    // NewRestoreInstance receives it, because its plan queries read
                    // CatalogForRestore.
                    data.InitTaskSyncContext(taskSyncContext);
                    data.CatalogForRestore = catalogAccess;
                    data.Init(catalogAccess);

                    // Location, collision option and alternate address come from the parsed XML,
                    // not from this method's integer parameters.
                    IRestoreToPosition<IJobProgress> restorePostion = DataProtectFactory.Instance.NewRestorePositionOption(data.RestoreLocationType, data.SkipOrOverwriteOption, data.AlternateMailAddress);

                    var ewsAdapter = EwsFactory.Instance.NewEwsAdapter();

                    // This global flag is written in both branches, so a value left from an
                    // earlier run is always replaced.
                    if (data.RestoreLocationType==RestoreLocationType.OriginalServer)
                    {
                        CloudConfig.Instance.IsRestoretoOriginalLocation = true;
                    }
                    else
                    {
                        CloudConfig.Instance.IsRestoretoOriginalLocation = false;
                    }


                    catalogAccess.InitTaskSyncContext(taskSyncContext);
                    ewsAdapter.InitTaskSyncContext(taskSyncContext);
                    restorePostion.InitTaskSyncContext(taskSyncContext);

                    // The same admin info, certificate fields included, goes both to the restore
                    // position and to the restore flow.
                    var tempOrganizationAdminInfo = new OrganizationAdminInfo()
                    {
                        OrganizationName = data.Organization,
                        UserName = data.RestoreAdminUser,
                        AppId = data.RestoreAppId,
                        CertificateData = data.RestoreCertificateData,
                        CertificatePassword = data.RestoreCertificatePassword,
                        CertificateThumbprint = data.RestoreCertificateThumbprint,
                        AuthenticationMethod="Modern",
                        Tenant = CloudConfig.Instance.TenantName
                    };
                    restorePostion.AdminInfo = tempOrganizationAdminInfo;

                    using (RestoreFlowTemplate template = DataProtectFactory.Instance.NewRestoreInstance(catalogAccess, ewsAdapter, data, restorePostion, tempOrganizationAdminInfo))
                    {
                        template.InitTaskSyncContext(taskSyncContext);
                        // Runs to completion on this thread before the counts below are read.
                        template.RestoreSync();

                        int failedMailboxCount = jobProgress.TotalProgress.OrganizationGetMailboxInCompletedCount();
                        int failedFolderCount = jobProgress.TotalProgress.OrganizationGetFolderInCompleteCount();
                        int failedItemCount = jobProgress.TotalProgress.OrganizationGetItemInCompleteCount();

                        // When folders were skipped, an info message is logged. If the number of
                        // comma-separated entries in the skipped list equals the failed folder
                        // count, those failures are taken to be the skips and cleared. For
                        // example, two skipped names and two failed folders set failedFolderCount
                        // to 0, so folders alone no longer cause PartialSuccess.
                        if (CloudConfig.Instance.SkippedFoldersduringExchangeRestore != null)
                        {
                            if (CloudConfig.Instance.SkippedFoldersduringExchangeRestore?.Length > 0)
                            {
                                Progress_ReportActiveLogEvent(new JobReportActivityLogArgs
                                {
                                    LogType = (int)ActivityLogType.Info,
                                    LogMessage = string.Format(Resource.Message.TeamsAndYammerRootFoldersRestore_Skip, CloudConfig.Instance.ExchangeSkipFolderInRestoe),
                                    MessageId = JobReportActivityLogArgs.GetMessageIdByName("TeamsAndYammerRootFoldersRestore_Skip")
                                });

                                if ((CloudConfig.Instance.SkippedFoldersduringExchangeRestore.ToString().Split(',').Count()) == failedFolderCount)
                                {
                                    failedFolderCount = 0;
                                }
                            }
                        }

                        // Any failed mailbox, folder or item gives PartialSuccess and an error
                        // activity log with the three counts, such as 0, 1 and 3; only all zeros
                        // gives Success.
                        if (failedMailboxCount > 0 || failedFolderCount > 0 || failedItemCount > 0)
                        {
                            CompleteStatus = (byte)RestoreResult.PartialSuccess;
                            Progress_ReportActiveLogEvent(new JobReportActivityLogArgs
                            {
                                LogType = (int)ActivityLogType.Error,
                                LogMessage = string.Format(Message.Restore_Failed_With_Details, failedMailboxCount, failedFolderCount, failedItemCount),
                                MessageId = JobReportActivityLogArgs.GetMessageIdByName("Restore_Failed_With_Details")
                            });
                        }
                        else
                        {
                            CompleteStatus = (byte)RestoreResult.Success;
                        }

                        // The totals count success and partial success together, read from the
                        // same progress object as the failure counts above.
                        TotalMailboxCount = (uint)jobProgress.TotalProgress.OrganizationGetMailboxSuccessAndPartialSuccessCount();
                        TotalFolderCount = (uint)jobProgress.TotalProgress.OrganizationGetFolderSuccessAndPartialSuccessCount();
                        TotalItemCount = (uint)jobProgress.TotalProgress.OrganizationGetItemSuccessAndPartialSuccessCount();
                        TotalItemSize = (ulong)jobProgress.TotalProgress.OrganizationGetTransferSize();
                        // Skipped items come from the incomplete-and-skip count, separate from
                        // TotalFailedCount.
                        TotalSkipItemCount = (uint)jobProgress.TotalProgress.OrganizationGetItemInCompleteAndSkipSuccessCount();
                        TotalFailedCount = (uint)failedItemCount;
                        TotalSkipFolderCount = (uint)jobProgress.TotalProgress.OrganizationGetFolderInCompleteAndSkipSuccessCount();
                    }
                }

                // Reached only when the restore block finishes without an exception; the finally
                // below deletes the temporary folder but does not clear the tenant name.
                CloudConfig.Instance.TenantName = null;
                GC.Collect();
            }
            finally
            {
                tempFolderObj.DeleteTempFolder();
            }
        }

        /// <summary>
        /// Each listener call has its own try, and any exception a listener throws goes to
        /// CatchOffice365Exception with retries disabled.
        /// </summary>
        void Progress_ReportTransferDataSizeEvent(int writeSize)
        {
            TriggerEvent(listener =>
            {
                try
                {
                    listener.OnReportTransferDataSize(writeSize);
                }
                catch (Exception e)
                {
                    e.CatchOffice365Exception("Report TransferDataSize error", RetryStatus.Disabled);
                }
            });
        }

        public void AddListener(IProgressEvent listener)
        {
            // The list accepts duplicates, so a listener added twice is called twice for each
            // event.
            _allListeners.Add(listener);
        }

        void Progress_ReportProgressEvent(JobProgressEventArgs args)
        {
            TriggerEvent(listener =>
            {
                try
                {
                    // Phase, percentage, message, display name, index and total count are passed
                    // on unchanged.
                    listener.OnProgressChanged(args.Phase, args.ProgressPercent, args.Message, args.DisplayName, args.Index, args.TotalCount);
                }
                catch (Exception e)
                {
                    e.CatchOffice365Exception("Report progress error", RetryStatus.Disabled);
                }
            });
        }

        /// <summary>
        /// Asks each listener in turn. The first one that answers true stops the job with an
        /// OperationCanceledException carrying the message "Job canceled". That exception leaves
        /// TriggerEvent and reaches whatever raised the check, and the remaining listeners are not
        /// asked. The rethrow happens inside the first catch, so the general catch below never sees
        /// it and cancellation is not passed to CatchOffice365Exception.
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
                catch (OperationCanceledException oe)
                {
                    throw new OperationCanceledException("Job canceled", oe);
                }
                catch (Exception e)
                {
                    e.CatchOffice365Exception("Report job canceled error", RetryStatus.Disabled);
                }
            });
        }

        void Progress_ReportActiveLogEvent(JobReportActivityLogArgs args)
        {
            TriggerEvent(listener =>
            {
                try
                {
                    // Arg1 to Arg3 pass through as set on args; the reports built in this class
                    // set only the type, id and message.
                    listener.OnShowMessageToActiveLog(args.LogType, args.MessageId, args.LogMessage, args.Arg1, args.Arg2, args.Arg3);
                }
                catch (Exception e)
                {
                    e.CatchOffice365Exception("Report activity log error", RetryStatus.Disabled);
                }
            });
        }

        private void TriggerEvent(Action<IProgressEvent> action)
        {
            // Events raised on any other thread are dropped without notice, and listeners are
            // called in the order they were added.
            if (_currentThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                foreach (IProgressEvent listener in _allListeners)
                {
                    action.Invoke(listener);
                }
            }
        }
	}
}
