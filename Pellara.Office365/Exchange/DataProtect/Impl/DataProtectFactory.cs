using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pellara.Office365.Data.Account;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.DataProtect.Interface.Restore;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Progress;

namespace Pellara.Office365.Exchange.DataProtect.Impl
{
    /// <summary>Makes the parts of an Exchange job: its task context (a new job progress), a restore's position and the restore.</summary>
    public class DataProtectFactory
    {
        public static readonly DataProtectFactory Instance = new DataProtectFactory();

        /// <summary>A task context with a new job progress, whose events are raised on the calling thread.</summary>
        public ITaskSyncContext<IJobProgress> NewDefaultTaskSyncContext()
        {
            var progress = new JobProgress();
            progress.SetCurrentThreadId(Thread.CurrentThread.ManagedThreadId);
            return new DefaultTaskSyncContext { Progress = progress, CancelToken = CancellationToken.None, Scheduler = TaskScheduler.Default };
        }

        /// <param name="alternateMailAddress">the mailbox restored to, when the location is the alternate one.</param>
        public IRestoreToPosition<IJobProgress> NewRestorePositionOption(RestoreLocationType restoreLocationType, RestoreOperationForExistItem existItemOperation,
            string alternateMailAddress)
        {
            return new RestoreToPosition(restoreLocationType, existItemOperation, alternateMailAddress);
        }

        public RestoreFlowTemplate NewRestoreInstance(ICatalogAccessForRestore<IJobProgress> catalogAccess, IEwsServiceAdapter<IJobProgress> ewsAdapter,
            IDataFromClientForRestore<IJobProgress> dataFromClient, IRestoreToPosition<IJobProgress> restoreToPosition, OrganizationAdminInfo adminInfo)
        {
            return new RestoreFlowTemplate(catalogAccess, ewsAdapter, dataFromClient, restoreToPosition, adminInfo);
        }

        private class DefaultTaskSyncContext : ITaskSyncContext<IJobProgress>
        {
            public IJobProgress Progress { get; set; }

            public CancellationToken CancelToken { get; set; }

            public TaskScheduler Scheduler { get; set; }

            public void InitTaskSyncContext(ITaskSyncContext<IJobProgress> mainContext)
            {
                this.CloneSyncContext(mainContext);
            }
        }

        /// <summary>
        /// The original location: the backed-up mailbox, at the folder's own path. The alternate location: the alternate
        /// mailbox, under a top folder named by the backed-up mailbox's address, at the folder's path below it.
        /// </summary>
        private class RestoreToPosition : IRestoreToPosition<IJobProgress>
        {
            private readonly string _alternateMailAddress;

            public RestoreToPosition(RestoreLocationType restoreLocationType, RestoreOperationForExistItem existItemOperation, string alternateMailAddress)
            {
                RestoreLocationType = restoreLocationType;
                ExistItemOperation = existItemOperation;
                _alternateMailAddress = alternateMailAddress;
            }

            public OrganizationAdminInfo AdminInfo { get; set; }

            public RestoreLocationType RestoreLocationType { get; private set; }

            public RestoreOperationForExistItem ExistItemOperation { get; private set; }

            public IJobProgress Progress { get; set; }

            public CancellationToken CancelToken { get; set; }

            public TaskScheduler Scheduler { get; set; }

            public void InitTaskSyncContext(ITaskSyncContext<IJobProgress> mainContext)
            {
                this.CloneSyncContext(mainContext);
            }

            public string GetTargetMailAddress(IMailboxDataSync mailbox)
            {
                return RestoreLocationType == RestoreLocationType.Original ? mailbox.MailAddress : _alternateMailAddress;
            }

            public List<string> GetTargetFolderPath(IMailboxDataSync mailbox, IEnumerable<string> sourcePath)
            {
                var path = new List<string>();
                if (RestoreLocationType != RestoreLocationType.Original)
                {
                    path.Add(mailbox.MailAddress);
                }
                path.AddRange(sourcePath);
                return path;
            }
        }
    }
}
