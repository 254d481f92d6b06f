/*
 * Collects a job's progress, log and cancellation reports and passes them to subscribers through
 * its events, writing most of them to the shared log as well. When CloudConfig enables
 * multithreading, worker threads hand actions to UpdateComEvent, which queues them and signals an
 * AutoResetEvent. The thread inside WaitAllTaskFinished drains that queue and runs the actions, so
 * they all execute on that one thread. The caller must record that thread with SetCurrentThreadId
 * and enter WaitAllTaskFinished before workers queue anything, because actions from other threads
 * that arrive earlier are dropped. Cancellation is a shared counter that SetCanceled sets and
 * IsJobCanceled and CheckJobCanceled read.
 */
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Pellara.Office365.Exchange.Progress
{
    public class JobProgress : IJobProgress, IProgress<double>, IDisposable
    {
        public event ReportProgressDel ReportProgressEvent;
        public event ReportActiveLog ReportActiveLogEvent;
        public event ReportTransferDataSizeDel ReportTransferDataSizeEvent;
        public event CheckJobCanceledDel CheckJobCanceledEvent;
        public event ReportProgressPercentDel ReportProgressPercentEvent;
        /// <summary>
        /// Managed thread id whose UpdateComEvent calls run inline instead of being queued; set
        /// through SetCurrentThreadId.
        /// </summary>
        int _MainThreadId = 0;
        private bool _isTaskFinished = false;
        /// <summary>
        /// Signals that the action queue has new entries; stays null unless multithreading is
        /// enabled.
        /// </summary>
        private AutoResetEvent _comAutoResetEvent = null;

        /// <summary>
        /// Set when WaitAllTaskFinished starts; until then UpdateComEvent discards actions coming
        /// from other threads.
        /// </summary>
        private bool IsWaitAllTaskStart = false;
        /// <summary>
        /// Nonzero means canceled; SetCanceled increments it atomically, so repeated cancels keep
        /// it nonzero.
        /// </summary>
        private int _isCanceled;
        /// <summary>
        /// Counts CheckJobCanceled calls so the canceled-query event is raised only once per
        /// QueryCanceledInterval calls.
        /// </summary>
        private long _queryCanceledCount = 0;
        ConcurrentQueue<ActionInfo> _actionQueues = new ConcurrentQueue<ActionInfo>();
        /// <summary>
        /// Time of the last periodic progress report, starting at construction, so the first report
        /// waits a full interval.
        /// </summary>
        private DateTime _lastUpdateDateTime = DateTime.Now;
        public JobProgress()
        {
            // The queue signal is only needed when worker threads hand actions back to the waiting
            // thread.
            if (CloudConfig.Instance.MultiThreadEnable)
            {
                _comAutoResetEvent = new AutoResetEvent(false);
            }
            TotalProgress = new TotalProgress(this);
            // Setting a mailbox total and finishing a mailbox both raise
            // ReportProgressPercentEvent, so subscribers can recompute the percentage.
            this.TotalProgress.TotalMailboxProgress.SetTotalEvent += TotalMailboxProgress_SetTotalEvent;
            this.TotalProgress.CurrentMailboxFinishedEvent += TotalMailboxProgress_FinishedEvent;
        }


        void TotalMailboxProgress_FinishedEvent(object sender, EventArgs e)
        {
            if (this.ReportProgressPercentEvent != null)
            {
                ReportProgressPercentEvent();
            }
        }

        void TotalMailboxProgress_SetTotalEvent(object sender, AddEventArg<int> e)
        {
            if (this.ReportProgressPercentEvent != null)
            {
                ReportProgressPercentEvent();
            }
        }
        public TotalProgress TotalProgress
        {
            get;
            set;
        }

        public void Report(double value)
        {
        }

        public void Report(string format, params object[] args)
        {

            LogFactory.LogInstance.WriteLog(LogLevel.Debug, "", format, args);
        }

        public void Report(LogLevel logLevel, string format, params object[] args)
        {
            LogFactory.LogInstance.WriteLog(logLevel, "", format, args);
        }

        public void ReportPhase(JobProgressEventArgs progress)
        {
            // Logs the phase in decimal and as eight hex digits, so phase 26 appears as
            // [26][0000001A], before notifying subscribers.
            LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("Phase :[{0}][{1}], Percent:[{2}], Message:[{3}].", progress.Phase, progress.Phase.ToString("X8"), progress.ProgressPercent, progress.DisplayName));
            if (this.ReportProgressEvent != null)
            {
                ReportProgressEvent(progress);
            }
        }
        public void ReportActiveLog(JobReportActivityLogArgs activityLog, bool isWriteToActivityLog = true)
        {
            LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format("Activity logType:[{0}],activity logMessage:[{1}].", activityLog.LogType, activityLog.LogMessage));
            // The debug log always gets the entry; isWriteToActivityLog only controls whether
            // subscribers receive it.
            if (this.ReportActiveLogEvent != null && isWriteToActivityLog)
            {
                ReportActiveLogEvent(activityLog);
            }
        }
        public void ReportTransferDataSize(int writeSize)
        {
            if (this.ReportTransferDataSizeEvent != null)
            {
                this.ReportTransferDataSizeEvent(writeSize);
            }
        }
        public bool IsJobCanceled()
        {
            if (0 != _isCanceled)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Does nothing without a subscriber. Otherwise a canceled job throws
        /// OperationCanceledException at once. A job that is not canceled raises
        /// CheckJobCanceledEvent only when the count read before incrementing is a multiple of
        /// QueryCanceledInterval. With an interval of 10, calls 1, 11 and 21 raise it, and the
        /// calls in between return straight away.
        /// </summary>
        public void CheckJobCanceled()
        {
            if (CheckJobCanceledEvent != null)
            {
                if (0 != _isCanceled)
                {
                    throw new OperationCanceledException();
                }
                var old = Interlocked.CompareExchange(ref _queryCanceledCount, 0, 0);
                Interlocked.Increment(ref _queryCanceledCount);
                if (old % CloudConfig.Instance.QueryCanceledInterval != 0)
                {
                    return;
                }
                CheckJobCanceledEvent();
            }
        }

        /// <summary>
        /// update progress data to UI
        /// </summary>
        public void UpdateRealTimeProgressToUI()
        {
            // Only backup jobs report periodic progress; other job types return without doing
            // anything.
            if (JobType == JobType.Backup)
            {
                DateTime now = DateTime.Now;
                //report progress to the activity log every CloudConfig.Instance.UpdateRealProgressToUITimeSpanInMinute minutes.
                if (CloudConfig.Instance.UpdateRealProgressToUITimeSpanInMinute < (now - _lastUpdateDateTime).TotalMinutes)
                {
                    // The timestamp moves only when a report is made, and the test is strictly
                    // greater than the interval. With 5 minutes and a last report at minute 0, a
                    // call at minute 4 does nothing, while one at minute 6 sends every message.
                    _lastUpdateDateTime = now;
                    foreach (var msg in this.TotalProgress.GetMessageForActivityLog())
                    {
                        // Each message goes to the activity log with LogType 0 and the
                        // Job_Progress_Information message id.
                        this.ReportActiveLog(new JobReportActivityLogArgs() { LogMessage = msg, LogType = 0, MessageId = JobReportActivityLogArgs.GetMessageIdByName("Job_Progress_Information") }, true);
                    }
                }
            }
        }
        public JobType JobType
        {
            get;
            set;
        }

        public void SetCurrentThreadId(int managedThreadId)
        {
            _MainThreadId = managedThreadId;
        }

        public void SetTaskFinished()
        {
            _isTaskFinished = true;
        }

        public AutoResetEvent TaskEvent { get; private set; }

        /// <summary>
        /// Blocks the calling thread until taskEvent is signaled and the action queue is empty,
        /// running queued actions as they arrive. WaitAny times out every 100 ms, so the exit test
        /// is checked again even without a signal. The supplied taskEvent is kept in TaskEvent, and
        /// Dispose later disposes it.
        /// </summary>
        public void WaitAllTaskFinished(AutoResetEvent taskEvent)
        {
            this.TaskEvent = taskEvent;
            AutoResetEvent[] events = { _comAutoResetEvent, this.TaskEvent };
            bool isContinue = true;
            IsWaitAllTaskStart = true;
            bool isForceQuit = false;
            do
            {
                ActionInfo com;
                int index = AutoResetEvent.WaitAny(events, 100);
                switch (index)
                {
                    case 0:
                        com = null;
                        // One wake-up can stand for several enqueued actions, because an
                        // AutoResetEvent set twice before a wait still releases only once, so the
                        // whole queue is drained here.
                        while (_actionQueues.TryDequeue(out com))
                        {
                            // Once the task has finished, any remaining actions are abandoned, and
                            // the action just dequeued is not run either.
                            if (_isTaskFinished && _actionQueues.Count > 0)
                            {
                                LogFactory.LogInstance.WriteWarning("", "All mailbox backup finished, but the activity log and other com event can't be done complete, remaining [{0}] events. quit first.", _actionQueues.Count.ToString());
                                isForceQuit = true;
                                break;
                            }
                            try
                            {
                                com.ComAction();
                            }
                            catch (Exception e)
                            {
                                // A failing action is recorded on its ActionInfo and logged, and
                                // the loop keeps draining the rest.
                                com.CancelExistException = e;
                                LogFactory.LogInstance.WriteError("", "action {0} exception {1}, stacktrace {2}.", com.ActionName, e.Message, e.StackTrace);
                            }
                        }
                        break;
                    case 1:
                        // Finishing does not end the loop while actions remain queued; they are
                        // run on later passes.
                        _isTaskFinished = true;
                        if (_actionQueues.Count > 0)
                        {
                            LogFactory.LogInstance.WriteInfo("Waiting communication with COM to write activity log and get canceled flag.");
                        }
                        break;
                }
                if ((_isTaskFinished && _actionQueues.Count == 0) || isForceQuit)
                {
                    isContinue = false;
                }
            } while (isContinue);
            _comAutoResetEvent.Dispose();
        }

        /// <summary>
        /// Runs the action directly when multithreading is off or the caller is the recorded main
        /// thread. Otherwise it queues the action for WaitAllTaskFinished and returns without
        /// waiting for it to run.
        /// </summary>
        public void UpdateComEvent(Action comActionInWorkThread, string actionName)
        {
            if (!CloudConfig.Instance.MultiThreadEnable
                || _MainThreadId == System.Threading.Thread.CurrentThread.ManagedThreadId)
            {
                comActionInWorkThread();
                return;
            }
            if (!IsWaitAllTaskStart)
            {
                return;
            }
            using (ActionInfo com = new ActionInfo(comActionInWorkThread, actionName))
            {
                _actionQueues.Enqueue(com);
                _comAutoResetEvent.Set();
            }
        }

        /// <summary>
        /// Only in multithreaded mode: disposes the queue signal and the task event handed to
        /// WaitAllTaskFinished, then clears both references.
        /// </summary>
        public void Dispose()
        {
            if (CloudConfig.Instance.MultiThreadEnable)
            {
                if (_comAutoResetEvent != null)
                {
                    _comAutoResetEvent.Dispose();
                }
                _comAutoResetEvent = null;
                if (TaskEvent != null)
                {
                    TaskEvent.Dispose();
                }
                TaskEvent = null;
            }
        }

        public void SetCanceled()
        {
            Interlocked.Increment(ref _isCanceled);
        }

        /// <summary>
        /// Pairs a queued action with its name for logging and with the exception it threw, if any.
        /// </summary>
        class ActionInfo : IDisposable
        {
            public Action ComAction;
            public string ActionName;
            public Exception CancelExistException { get; set; }
            public ActionInfo(Action action, string actionName)
            {
                ComAction = action;
                ActionName = actionName;
            }

            public void Dispose()
            {
            }
        }
    }
}
