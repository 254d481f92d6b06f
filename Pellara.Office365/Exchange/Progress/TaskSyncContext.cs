using System;
using System.Threading;
using System.Threading.Tasks;
using Pellara.Office365.Exchange.Progress;

namespace Pellara.Office365.Exchange.Progress
{
    /// <summary>
    /// ProgressType only appears in InitTaskSyncContext. A context can therefore only be
    /// initialized from a main context of the same ProgressType.
    /// </summary>
    public interface ITaskSyncContext<ProgressType>
    {
        /// <summary>
        /// each new task need a new IJobProgress
        /// </summary>
        IJobProgress Progress { get; set; }

        /// <summary>
        ///  this is used for User cancel job
        /// </summary>
        CancellationToken CancelToken { get; set; }

        TaskScheduler Scheduler { get; set; }

        /// <summary>
        /// use MainContext to init all property.
        /// </summary>
        /// <param name="mainContext"></param>
        void InitTaskSyncContext(ITaskSyncContext<ProgressType> mainContext);
    }
}
