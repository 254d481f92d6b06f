using System.Threading;
using System.Threading.Tasks;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Progress;

namespace Pellara.Office365.Exchange.EwsApi.Extension
{
    /// <summary>The EWS connection for exporting and importing whole items; it holds the job's task context.</summary>
    public class EwsServiceAdapterExtension : IEwsServiceAdapterExtension<IJobProgress>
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
