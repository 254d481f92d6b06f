using System.Threading;
using System.Threading.Tasks;
using Pellara.Office365.Exchange.Progress;

namespace Pellara.Office365.Exchange.DataProtect.Impl
{
    /// <summary>
    /// Creates the objects of a data protection job: its task context (a new JobProgress, no cancel, the default scheduler).
    /// </summary>
    public class DataProtectFactory
    {
        public static DataProtectFactory Instance;

        static DataProtectFactory()
        {
            DataProtectFactory.Instance = new DataProtectFactory();
        }

        public ITaskSyncContext<IJobProgress> NewDefaultTaskSyncContext()
        {
            return new DefaultTaskSyncContext
            {
                Progress = new JobProgress(),
                CancelToken = CancellationToken.None,
                Scheduler = TaskScheduler.Default
            };
        }

        private class DefaultTaskSyncContext : ITaskSyncContext<IJobProgress>
        {
            public IJobProgress Progress { get; set; }

            public CancellationToken CancelToken { get; set; }

            public TaskScheduler Scheduler { get; set; }

            public void InitTaskSyncContext(ITaskSyncContext<IJobProgress> mainContext)
            {
                Progress = mainContext.Progress;
                CancelToken = mainContext.CancelToken;
                Scheduler = mainContext.Scheduler;
            }
        }
    }
}
