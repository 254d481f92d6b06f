namespace Pellara.Office365.Exchange.Manager.IF
{
    /// <summary>
    /// Start and End bracket the manager's working life. Dispose is also required by the interface.
    /// </summary>
    public interface IManager : System.IDisposable
    {
        void Start();
        void End();
    }
    /// <summary>
    /// The numeric values are set explicitly. Keep them unchanged wherever a state is stored or
    /// compared as a number.
    /// </summary>
    public enum ArcThreadState
    {
        Idle = 0,
        Running = 1,
        Canceling = 2,
        Ending = 3,
        Ended = 4
    }
    /**
     * Thread will own by the thread manager, and the client will be get thread from manager.
     * 1.User normally should not call End to end thread, this thread is also using for client.
     * 2.If the thread is running,you cannot start,Cancel,end the thread.
     * 3.If the thread in idle or end state, you can start, cancel,end the thread.
     */
    public interface IThreadManager : IManager, System.IDisposable
    {
        IThreadObj NewThread();
        IThreadObj NewThread(string threadName);
        IThreadObj StartThread(string threadName);
    }
    public interface IThreadObj
    {
        /// <summary>
        /// when call Job.CancelJob(), this thread will call job.Run.
        /// </summary>
        /// <param name="job"></param>
        void Run(IArcJob job);

        /// <summary>
        /// set state to cancel, when call Run;
        /// </summary>
        void CancelThread();

        void EndThread(System.Threading.AutoResetEvent waitingHandle);

        ArcThreadState State { get; }

        string ThreadName { get; }
    }

    /// <summary>
    /// Canceled, Ended and Success are separate outcomes. A check for completion must decide which
    /// of them count.
    /// </summary>
    public enum ArcJobStatus
    {
        Waiting = 0,// Idle still waiting for job
        Running = 1, // job is running
        Canceling = 2,
        /// <summary>
        /// Ending is not final, because work can still follow it.
        /// </summary>
        Ending = 3,// job is end , but still need some time to do summary job.
        Canceled = 4,
        Ended = 5, // job is finished normally.
        Success = 6,
    }
    public enum ArcJobType
    {
        Backup = 0,
        Restore = 1,
        System = 2,
    }
    public interface IArcJob
    {
        string JobName { get; }
        /// <summary>
        /// This is the key IJobManager.GetJob looks up.
        /// </summary>
        System.Guid JobId { get; }
        ArcJobType JobType { get; }
        void Run();

        /// <summary>
        /// after call this function, IThread will called IArcJob.Run
        /// </summary>
        bool CancelJob();
        ArcJobStatus Status { get; }
        bool EndJob();

        event System.EventHandler JobCanceledEvent;
        event System.EventHandler JobEndedEvent;
        event System.EventHandler<JobStatusChangedEventArgs> JobStatusChangedEvent;
    }
    // when new job is added to JobMgr, it will use new thread to get and run a new job.
    // when job is cancelled or end, thread will set to idle.
    // when client is add new job, it will check if have idle thread first, if there are, will  just use idle thread to run.
    public interface IJobManager : IManager, System.IDisposable
    {
        void AddJob(IArcJob job);
        IArcJob GetJob(System.Guid jobId);
    }

    /// <summary>
    /// Ties one progress record to a job, its organization and a timestamp.
    /// </summary>
    public interface IProgressInfo
    {
        System.DateTime Time { get; }
        string Organization { get; }
        IArcJob Job { get; }
    }
    public interface IProgressManager : IManager, System.IDisposable
    {
        void AddProgress(IProgressInfo progressInfo);
        string GetLatestProgress();
        event System.EventHandler<Data.ProgressArgs> NewProgressEvent;
    }
}
