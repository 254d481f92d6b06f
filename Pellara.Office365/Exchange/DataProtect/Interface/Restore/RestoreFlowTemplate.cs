using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Exchange.WebServices.Data;
using Pellara.Office365.Data.Account;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.EwsApi.Ex;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Resource;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.DataProtect.Interface.Restore
{
    /// <summary>
    /// The Exchange restore. For each mailbox, folder and item of the client's plan: it finds or creates the folder's path
    /// in the target mailbox (IRestoreToPosition), reads the item's backed-up data (its MIME content) from the session and
    /// creates the item through EWS; an item that is still in the original mailbox is kept (Skip) or replaced (Overwrite).
    /// It counts in the job's TotalProgress, reports progress and activity-log messages, and checks for a cancel before
    /// each mailbox, folder and item. The folders named in ExchangeSkipFolderInRestoe (Teams and Yammer roots) are not
    /// restored: they are listed in SkippedFoldersduringExchangeRestore and counted as not completed.
    /// A failed item, folder or mailbox is counted and the restore goes on; an error that no retry can mend (the sign-in
    /// refused, the job canceled) ends it.
    /// </summary>
    public class RestoreFlowTemplate : ITaskSyncContext<IJobProgress>, IDisposable
    {
        private const int PageCount = 100;

        private readonly ICatalogAccessForRestore<IJobProgress> _catalogAccess;
        private readonly IEwsServiceAdapter<IJobProgress> _ewsAdapter;
        private readonly IDataFromClientForRestore<IJobProgress> _dataFromClient;
        private readonly IRestoreToPosition<IJobProgress> _restoreToPosition;
        private readonly OrganizationAdminInfo _adminInfo;

        public RestoreFlowTemplate(ICatalogAccessForRestore<IJobProgress> catalogAccess, IEwsServiceAdapter<IJobProgress> ewsAdapter,
            IDataFromClientForRestore<IJobProgress> dataFromClient, IRestoreToPosition<IJobProgress> restoreToPosition, OrganizationAdminInfo adminInfo)
        {
            _catalogAccess = catalogAccess;
            _ewsAdapter = ewsAdapter;
            _dataFromClient = dataFromClient;
            _restoreToPosition = restoreToPosition;
            _adminInfo = adminInfo;
        }

        public IJobProgress Progress { get; set; }

        public CancellationToken CancelToken { get; set; }

        public TaskScheduler Scheduler { get; set; }

        public void InitTaskSyncContext(ITaskSyncContext<IJobProgress> mainContext)
        {
            this.CloneSyncContext(mainContext);
        }

        private TotalProgress Total
        {
            get { return Progress.TotalProgress; }
        }

        public void RestoreSync()
        {
            Progress.JobType = JobType.Restore;
            CloudConfig.Instance.SkippedFoldersduringExchangeRestore = null;
            List<IMailboxDataSync> mailboxes = _dataFromClient.GetAllMailboxFromPlan().ToList();
            Total.AddTotal(ProgressItemType.Mailbox, mailboxes.Count);
            ReportActiveLog(JobActivityLogType.AFINFO, "Restore_Organization_Get_All_Mailbox_Count", Message.Restore_Organization_Get_All_Mailbox_Count, mailboxes.Count.ToString());

            for (int index = 0; index < mailboxes.Count; index++)
            {
                IMailboxDataSync mailbox = mailboxes[index];
                Progress.CheckJobCanceled();
                ReportPhase(mailbox, Message.Restore_Mailbox_Start, index, mailboxes.Count);
                ReportActiveLog(JobActivityLogType.AFINFO, "Restore_Mailbox_Start", Message.Restore_Mailbox_Start, mailbox.MailAddress);
                CompleteStatus status;
                try
                {
                    status = RestoreMailbox(mailbox);
                }
                catch (Exception e)
                {
                    if (IsJobToStop(e, "Restore_Mailbox_With_Error", Message.Restore_Mailbox_With_Error, mailbox.MailAddress))
                    {
                        throw;
                    }
                    status = CompleteStatus.Failed;
                }
                Total.SetFinished(ProgressItemType.Mailbox, status);
                ReportActiveLog(status == CompleteStatus.Successful ? JobActivityLogType.AFINFO : JobActivityLogType.AFWARNING, "Restore_Mailbox_End",
                    status == CompleteStatus.Successful ? Message.Restore_Mailbox_End : Message.Restore_Mailbox_End_Failed, mailbox.MailAddress);
                ReportPhase(mailbox, Message.Restore_Mailbox_End, index + 1, mailboxes.Count);
            }
        }

        private CompleteStatus RestoreMailbox(IMailboxDataSync mailbox)
        {
            string targetAddress = _restoreToPosition.GetTargetMailAddress(mailbox);
            ReportActiveLog(JobActivityLogType.AFINFO, "Restore_Connect_Mailbox", Message.Restore_Connect_Mailbox, targetAddress);
            ExchangeService service = _ewsAdapter.GetExchangeService(targetAddress, _adminInfo);
            bool toPublicFolders = _restoreToPosition.RestoreLocationType == RestoreLocationType.Original && mailbox.Type == Office365MailboxType.PublicFolder;
            Folder root = Folder.Bind(service, toPublicFolders ? WellKnownFolderName.PublicFoldersRoot : WellKnownFolderName.MsgFolderRoot);

            var tree = new FolderTree();
            foreach (IFolderDataSync folder in _catalogAccess.GetFoldersFromCatalog(mailbox))
            {
                tree.AddNode(folder, -1);
            }
            tree.UpdateComplete();

            var skipNames = new HashSet<string>((CloudConfig.Instance.ExchangeSkipFolderInRestoe ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);
            var folders = new List<KeyValuePair<IFolderDataSync, List<IFolderDataSync>>>();
            var skippedRoots = new List<IFolderDataSync>();
            foreach (IFolderDataSync folder in _dataFromClient.GetAllFoldersFromPlan(mailbox))
            {
                List<IFolderDataSync> path = (tree.GetParents(folder, true) ?? new List<TreeNode<IFolderDataSync, string>>())
                    .Where(m => m.Data != null).Select(m => m.Data).ToList();
                if (path.Count == 0)
                {
                    path.Add(folder);
                }
                if (skipNames.Contains(path[0].DisplayName))
                {
                    if (path.Count == 1)
                    {
                        skippedRoots.Add(folder);
                    }
                    continue;
                }
                folders.Add(new KeyValuePair<IFolderDataSync, List<IFolderDataSync>>(folder, path));
            }
            Total.AddTotal(ProgressItemType.Folder, folders.Count + skippedRoots.Count);

            CompleteStatus result = CompleteStatus.Successful;
            foreach (IFolderDataSync skipped in skippedRoots)
            {
                string name = skipped.DisplayName;
                string list = CloudConfig.Instance.SkippedFoldersduringExchangeRestore;
                CloudConfig.Instance.SkippedFoldersduringExchangeRestore = string.IsNullOrEmpty(list) ? name : list + "," + name;
                Total.SetFinished(ProgressItemType.Folder, CompleteStatus.Failed);
            }

            var targetFolders = new Dictionary<string, FolderId>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in folders)
            {
                Progress.CheckJobCanceled();
                CompleteStatus status;
                try
                {
                    List<string> targetPath = _restoreToPosition.GetTargetFolderPath(mailbox, folder.Value.Select(m => m.DisplayName));
                    FolderId targetFolder = FindOrCreateFolder(service, root.Id, targetPath, folder.Value.Select(m => m.FolderType).ToList(), targetFolders);
                    status = RestoreFolderItems(service, mailbox, folder.Key, targetFolder);
                }
                catch (Exception e)
                {
                    if (IsJobToStop(e, "Restore_Folder_With_Error", Message.Restore_Folder_With_Error, folder.Key.DisplayName))
                    {
                        throw;
                    }
                    status = CompleteStatus.Failed;
                }
                Total.SetFinished(ProgressItemType.Folder, status);
                if (status != CompleteStatus.Successful)
                {
                    result = CompleteStatus.PatialComplete;
                }
            }
            return result;
        }

        /// <summary>
        /// The folder of the path under the root: each level found by its display name, or created with the class of the
        /// backed-up folder it stands for (the last levels of the path; IPF.Note for a level above them).
        /// </summary>
        private static FolderId FindOrCreateFolder(ExchangeService service, FolderId rootId, List<string> path, List<string> folderClasses, Dictionary<string, FolderId> knownFolders)
        {
            FolderId parentId = rootId;
            int shift = path.Count - folderClasses.Count;
            for (int level = 0; level < path.Count; level++)
            {
                string key = string.Join("\\", path.Take(level + 1));
                FolderId folderId;
                if (!knownFolders.TryGetValue(key, out folderId))
                {
                    folderId = FindChildFolder(service, parentId, path[level]);
                    if (folderId == null)
                    {
                        string folderClass = level >= shift ? folderClasses[level - shift] : null;
                        var folder = new Folder(service) { DisplayName = path[level], FolderClass = string.IsNullOrEmpty(folderClass) ? "IPF.Note" : folderClass };
                        folder.Save(parentId);
                        folderId = folder.Id;
                    }
                    knownFolders.Add(key, folderId);
                }
                parentId = folderId;
            }
            return parentId;
        }

        private static FolderId FindChildFolder(ExchangeService service, FolderId parentId, string displayName)
        {
            var view = new FolderView(PageCount);
            FindFoldersResults page;
            do
            {
                page = service.FindFolders(parentId, view);
                Folder found = page.Folders.FirstOrDefault(m => string.Equals(m.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));
                if (found != null)
                {
                    return found.Id;
                }
                view.Offset = page.NextPageOffset ?? 0;
            }
            while (page.MoreAvailable);
            return null;
        }

        private CompleteStatus RestoreFolderItems(ExchangeService service, IMailboxDataSync mailbox, IFolderDataSync folder, FolderId targetFolder)
        {
            CompleteStatus result = CompleteStatus.Successful;
            int offset = 0;
            int index = 0;
            ItemList page;
            do
            {
                Progress.CheckJobCanceled();
                page = _dataFromClient.GetFolderItems(mailbox, folder, offset, PageCount);
                if (offset == 0)
                {
                    Total.AddTotal(ProgressItemType.Item, page.TotalCount);
                }
                foreach (IItemDataSync item in page.Items)
                {
                    Progress.CheckJobCanceled();
                    try
                    {
                        if (RestoreItem(service, item, targetFolder))
                        {
                            Total.SetFinished(ProgressItemType.Item, CompleteStatus.Successful);
                        }
                        else
                        {
                            Total.SetSkipped(ProgressItemType.Item);
                            ReportActiveLog(JobActivityLogType.AFINFO, "Restore_Skip_Item", Message.Restore_Skip_Item, item.DisplayName);
                        }
                    }
                    catch (Exception e)
                    {
                        if (IsJobToStop(e, "Restore_Item_With_Error", Message.Restore_Item_With_Error, item.DisplayName))
                        {
                            throw;
                        }
                        _catalogAccess.ImportItemError(new EwsImportResponseException(new ImportItemStatus(item as IImportItem), e.Message, index), index);
                        Total.SetFinished(ProgressItemType.Item, CompleteStatus.Failed);
                        result = CompleteStatus.PatialComplete;
                    }
                    index++;
                }
                offset = page.NextOffset;
            }
            while (page.MoreAvailable);
            return result;
        }

        /// <returns>false when the item is in the mailbox already and is kept.</returns>
        private bool RestoreItem(ExchangeService service, IItemDataSync item, FolderId targetFolder)
        {
            Item existing = null;
            if (_restoreToPosition.RestoreLocationType == RestoreLocationType.Original && !string.IsNullOrEmpty(item.ItemId))
            {
                existing = BindExistingItem(service, item.ItemId);
                if (existing != null && _restoreToPosition.ExistItemOperation == RestoreOperationForExistItem.Skip)
                {
                    return false;
                }
            }
            // read before the existing item is deleted: an item whose data cannot be read stays as it is
            byte[] content = ReadItemData((IImportItem)item);
            if (existing != null)
            {
                existing.Delete(DeleteMode.HardDelete);
            }
            var message = new EmailMessage(service) { MimeContent = new MimeContent("utf-8", content), ItemClass = item.ItemClass };
            message.Save(targetFolder);
            Total.AddTransferSize(content.Length);
            Progress.ReportTransferDataSize(content.Length);
            return true;
        }

        private static Item BindExistingItem(ExchangeService service, string itemId)
        {
            try
            {
                return Item.Bind(service, new ItemId(itemId));
            }
            catch (ServiceResponseException e)
            {
                if (e.ErrorCode == ServiceError.ErrorItemNotFound)
                {
                    return null;
                }
                throw;
            }
        }

        /// <summary>The item's data as the session holds it, decoded when it is kept in base64.</summary>
        private byte[] ReadItemData(IImportItem importItem)
        {
            var buffer = new byte[64 * 1024];
            using (var stream = new MemoryStream())
            {
                int read;
                while ((read = _catalogAccess.ReadDataFromStorage(importItem, buffer, (int)stream.Length, buffer.Length)) > 0)
                {
                    stream.Write(buffer, 0, read);
                }
                byte[] data = stream.ToArray();
                return importItem.IsBase64 ? Convert.FromBase64String(Encoding.ASCII.GetString(data)) : data;
            }
        }

        /// <summary>
        /// Whether the error ends the job: a cancel, or an error that the exception rules say is not to be retried (the
        /// sign-in refused, impersonation denied, ...). Any other error is written to the activity log with the name of
        /// what failed, and the job goes on.
        /// </summary>
        private bool IsJobToStop(Exception e, string messageName, string message, string name)
        {
            bool isStop = false;
            string detail = e.Message;
            e.JudgeException((ex, handleData) =>
            {
                isStop |= handleData.IsSpecificException && !handleData.IsRetry;
                detail = string.IsNullOrEmpty(handleData.Message) ? e.Message : handleData.Message;
            }, null, (terminateException, handleData) => isStop = true);
            if (!isStop)
            {
                ReportActiveLog(JobActivityLogType.AFERROR, messageName, message, name, detail);
            }
            return isStop;
        }

        private void ReportPhase(IMailboxDataSync mailbox, string message, int index, int count)
        {
            Progress.ReportPhase(new JobProgressEventArgs
            {
                Phase = (int)BackupPhase.WRPJOB_PHASE_BACKUP_OFFICE35_MAILBOX,
                ProgressPercent = count == 0 ? 100 : index * 100.0 / count,
                DisplayName = mailbox.MailAddress,
                Message = message,
                Index = index,
                TotalCount = count,
            });
        }

        private void ReportActiveLog(JobActivityLogType logType, string messageName, string message, string arg1, string arg2 = null)
        {
            string text = string.IsNullOrEmpty(arg2) ? string.Format("{0} [{1}]", message, arg1) : string.Format("{0} [{1}]: {2}", message, arg1, arg2);
            Progress.ReportActiveLog(new JobReportActivityLogArgs
            {
                LogType = (int)logType,
                LogMessage = text,
                MessageId = JobReportActivityLogArgs.GetMessageIdByName(messageName),
                Arg1 = arg1,
                Arg2 = arg2,
            });
        }

        public void Dispose()
        {
        }
    }
}
