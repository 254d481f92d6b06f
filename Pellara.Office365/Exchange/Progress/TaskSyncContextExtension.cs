namespace Pellara.Office365.Exchange.Progress
{
    public static class TaskSyncContextExtension
    {
        /// <summary>Gives a context the progress, cancel token and scheduler of the job's main context.</summary>
        public static void CloneSyncContext<T>(this ITaskSyncContext<T> context, ITaskSyncContext<T> mainContext)
        {
            context.Progress = mainContext.Progress;
            context.CancelToken = mainContext.CancelToken;
            context.Scheduler = mainContext.Scheduler;
        }
    }
}
