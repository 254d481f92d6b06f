/*
 * Runs queued work either inline on the caller's thread or through a dedicated scheduler thread
 * that starts Tasks, depending on CloudConfig.Instance.SharePointMultiThread.
 * EnumSiteForTreeTaskManager forwards each call to an Excutor when one exists. The Excutor's loop
 * thread wakes on each insert, each task completion or every second, and under one lock checks
 * whether all work is done and starts more through ExcutorTaskManager, which keeps one FIFO queue
 * per TaskType and caps concurrent tasks at its thread count. Insert, wait and dispose calls first
 * block until that loop thread has started, and a recorded termination reason makes later inserts
 * throw and queued tasks be skipped.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Pellara.Office365.Log;
using System.Threading;
using Pellara.Office365.ThreadEx;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Util.Setting;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class EnumSiteForTreeTaskManager : ITaskManager, IDisposable
    {
        /// <summary>
        /// Null when SharePoint multithreading is off in CloudConfig; every method checks it and
        /// falls back to running the action inline or returning at once.
        /// </summary>
        private readonly Excutor _excutor;

        public EnumSiteForTreeTaskManager(int initThreadCount, string name, int maxThreadCount = 0)
        {
            if (CloudConfig.Instance.SharePointMultiThread)
                _excutor = new Excutor(initThreadCount, name, maxThreadCount);
        }

        public void Dispose()
        {
            if (_excutor != null)
                _excutor.Dispose();
        }

        #region ITaskManager
        public ILog LogInstance { get; set; }

        /// <summary>
        /// Each item gets its position in the sequence, copied into currentIndex so every queued
        /// closure keeps its own value; for items a, b, c the actions receive 0, 1, 2. Every task
        /// gets the same description, formatted from taskDescriptionFormat and args.
        /// </summary>
        public void InsertBatchTask<T>(IEnumerable<T> items, TaskType taskType, Action<T, int> doAction, string taskDescriptionFormat, params object[] args)
        {
            var index = 0;
            foreach (var item in items)
            {
                var currentIndex = index++;
                if (_excutor != null)
                    _excutor.InsertTask(() => doAction(item, currentIndex), taskType, string.Format(taskDescriptionFormat, args));
                else
                    doAction(item, currentIndex);
            }
        }

        public void InsertTask(Action doAction, TaskType taskType, string taskDescriptionFormat, params object[] args)
        {
            // Logged as progress before queuing, so the message appears even when the action runs
            // later on another thread.
            Log.LogFactory.LogInstance.WriteProg(string.Format(taskDescriptionFormat, args));
            if (_excutor != null)
                _excutor.InsertTask(doAction, taskType, string.Format(taskDescriptionFormat, args));
            else
                doAction();
        }

        /// <summary>
        /// Blocks until the Excutor reports every inserted task finished or skipped; inline mode
        /// returns at once because each action already ran inside its insert call.
        /// </summary>
        public void Wait()
        {
            if (_excutor != null)
                _excutor.WaitTaskFinishedAndNotExist();
        }

        /// <summary>
        /// Inline mode signals immediately since nothing can be pending; otherwise the Excutor
        /// signals the handle when its loop thread ends.
        /// </summary>
        public void SetFinishedWaitHandle(AutoResetEvent finishedEvent)
        {
            if (_excutor != null)
                _excutor.SetFinishedEventAndIfFinishedThenQuit(finishedEvent);
            else
                finishedEvent.Set();
        }

        /// <summary>
        /// Has an effect only when the Excutor was built with a positive maxThreadCount.
        /// </summary>
        public void ChangeThreadCount()
        {
            if (_excutor != null)
                _excutor.ChangeThreadCount();
        }

        #endregion
    }





    #region internal class
    /// <summary>
    /// Owns one background thread that schedules tasks from an ExcutorTaskManager; every read or
    /// change of the task manager's state from this class happens under _taskManagerLock, shared
    /// with that loop.
    /// </summary>
    class Excutor : IDisposable
    {
        readonly string Name;
        ExcutorTaskManager _excutorTaskManager;
        Thread _thread;

        /// <summary>
        /// Wait set for the loop: index 0 wakes it on each insert, index 1 on each task completion.
        /// </summary>
        AutoResetEvent[] _events;

        readonly int _maxThreadCount = 0;

        readonly LockObject _taskManagerLock = new LockObject();
        private AutoResetEvent _insertEvent = new AutoResetEvent(false);
        TaskEvent _eachTaskFinishedEvent = new TaskEvent(false);

        /// <summary>
        /// Set by the loop thread on its first pass; public methods block on it so they never act
        /// before the loop is running.
        /// </summary>
        private System.Threading.ManualResetEventSlim _threadRunning = new ManualResetEventSlim(false);
        LockObject _threadRunningLockObj = new LockObject();

        /// <summary>
        /// Set while nothing is pending (all tasks finished or skipped, or none inserted) and reset
        /// on each insert; Wait and Dispose block on it.
        /// </summary>
        private System.Threading.ManualResetEventSlim _internalWaitingTaskFinished = new ManualResetEventSlim(false);
        bool _threadEnded = false;

        ThreadTerminateReason _terminateReason = ThreadTerminateReason.Normal;
        /// <summary>
        /// Set by the loop thread after it leaves its loop and disposes its own events; Dispose
        /// waits on it before releasing the remaining handles.
        /// </summary>
        AutoResetEvent _waitingInterThreadEnd = new AutoResetEvent(false);

        /// <summary>
        /// Once true, the loop exits the next time it finds all tasks finished, or finds that none
        /// was ever inserted.
        /// </summary>
        bool _quitAfterAllTaskFinished = false;
        /// <summary>
        /// Caller handles registered through SetFinishedEventAndIfFinishedThenQuit, each set and
        /// the list cleared when the loop exits.
        /// </summary>
        private List<AutoResetEvent> _waitingEvent = new List<AutoResetEvent>();

        internal Excutor(int initThreadCount, string name, int maxThreadCount = 0)
        {

            this.Name = name;
            _excutorTaskManager = new ExcutorTaskManager(initThreadCount, name);
            _events = new AutoResetEvent[] { _insertEvent, _eachTaskFinishedEvent.Event };
            _thread = new Thread(ThreadPool);
            _thread.Name = string.Format("ExecutorThreadPool_{0}",  name);
            _thread.Start();
            this._maxThreadCount = maxThreadCount;
        }

        public void ChangeThreadCount()
        {
            if (_maxThreadCount > 0)
                _excutorTaskManager.ChangeThreadCount(_maxThreadCount);
        }

        public void WaitTaskFinishedAndNotExist()
        {
            WaitInternalThreadRunning();
            _internalWaitingTaskFinished.Wait();
        }


        /// <summary>
        /// Requires every inserted task to be finished or skipped, otherwise it throws unless the
        /// loop already ended or no task was ever inserted (the out value sucess holds that). It
        /// then records Close so the task manager refuses new inserts and skips queued work, asks
        /// the loop to quit, and waits for both the finished signal and the loop's exit before
        /// disposing the handles.
        /// </summary>
        public void Dispose()
        {
            LogFactory.LogInstance.WriteInfo($"{Name} Dispose.");
            WaitInternalThreadRunning();
            lock (_taskManagerLock)
            {
                var sucess = false;
                if (!_excutorTaskManager.IsAllTaskIsFinished(out sucess))
                    if (!(_threadEnded || sucess))
                        throw new InvalidOperationException("Internal error. Please check the log files under \\Engine\\Logs\\Office365.");
                _terminateReason = ThreadTerminateReason.Close;
                _quitAfterAllTaskFinished = true;
            }

            _internalWaitingTaskFinished.Wait();
            _waitingInterThreadEnd.WaitOne();
            _internalWaitingTaskFinished.Dispose();
            _internalWaitingTaskFinished = null;
            _waitingInterThreadEnd.Dispose();
            _waitingInterThreadEnd = null;
            _threadRunning.Dispose();
            _threadRunning = null;
        }

        /// <summary>
        /// If the loop already ended the handle is set at once; otherwise it is kept and set when
        /// the loop exits, and the quit flag makes the loop stop after the remaining work is done.
        /// </summary>
        public void SetFinishedEventAndIfFinishedThenQuit(AutoResetEvent finishedEvent)
        {
            LogFactory.LogInstance.WriteInfo($"{Name} SetFinishedEventAndIfFinishedThenQuit.");
            WaitInternalThreadRunning();
            if (_threadEnded)
            {
                if (finishedEvent != null)
                    finishedEvent.Set();
            }
            else
            {
                lock (_waitingEvent)
                {
                    _waitingEvent.Add(finishedEvent);
                }
                _quitAfterAllTaskFinished = true;
            }
        }

        private void WaitInternalThreadRunning()
        {
            if (!_threadRunning.IsSet)
            {
                _threadRunning.Wait();
            }
        }

        /// <summary>
        /// Resetting the finished signal and adding the task under the same lock the loop checks
        /// with keeps a later Wait from returning on a finished state that predates this insert;
        /// the wake-up is sent after the lock is released.
        /// </summary>
        public void InsertTask(Action action, TaskType taskType, string taskName)
        {
            WaitInternalThreadRunning();
            lock (_taskManagerLock)
            {
                if (_excutorTaskManager == null)
                    throw new InvalidOperationException("the task manger is null, please notice your call way. Maybe the way is wrong.");

                _internalWaitingTaskFinished.Reset();
                _excutorTaskManager.InsertTask(action, taskType, taskName, _eachTaskFinishedEvent);
            }
            _insertEvent.Set();
        }

        private void ThreadPool()
        {
            while (true)
            {
                if (!_threadRunning.IsSet)
                {
                    _threadRunning.Set();
                }

                // The one-second timeout makes the loop re-check its state even without a signal,
                // for example after SetFinishedEventAndIfFinishedThenQuit sets the quit flag.
                var index = WaitHandle.WaitAny(_events, 1000);

                lock (_taskManagerLock)
                {
                    // Passes a Close reason from Dispose on to the task manager; Normal is ignored
                    // there, so this never clears an earlier termination.
                    _excutorTaskManager.Terminate(_terminateReason);
                    var noTasks = false;
                    // Finished means at least one task was inserted and every one is finished or
                    // skipped.
                    if (_excutorTaskManager.IsAllTaskIsFinished(out noTasks))
                    {
                        if (_quitAfterAllTaskFinished)
                            this._threadEnded = true;
                        _internalWaitingTaskFinished.Set();
                        if (_quitAfterAllTaskFinished)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // With nothing ever inserted IsAllTaskIsFinished returns false, so this
                        // branch is what lets a quit request end the loop when no work was given.
                        if (noTasks && _quitAfterAllTaskFinished)
                        {
                            _threadEnded = true;
                            _internalWaitingTaskFinished.Set();
                            break;
                        }

                        if (noTasks)
                            _internalWaitingTaskFinished.Set();
                        else
                            _internalWaitingTaskFinished.Reset();
                        // Starts queued tasks in any free slots; each completion sets
                        // _eachTaskFinishedEvent, which wakes the loop to fill the freed slot.
                        _excutorTaskManager.RunTask();
                    }
                }
            }

            LogFactory.LogInstance.WriteInfo($"{Name} Threading finished.");
            // release all resource.
            _insertEvent.Dispose();
            _eachTaskFinishedEvent.Dispose();
            // Releases Dispose first, then every handle registered through
            // SetFinishedEventAndIfFinishedThenQuit.
            _waitingInterThreadEnd.Set();
            lock (_waitingEvent)
            {
                foreach (var waitEvent in _waitingEvent)
                {
                    waitEvent.Set();
                }
                _waitingEvent.Clear();
            }
        }
        #region internal class

        /// <summary>
        /// Wraps an AutoResetEvent so Set and Dispose take the same lock; Set after Dispose does
        /// nothing and a second Dispose is ignored.
        /// </summary>
        class TaskEvent : IDisposable
        {
            public bool IsDisposed { get; private set; }

            public AutoResetEvent Event { get; private set; }
            private LockObject _lock = new LockObject();

            public TaskEvent(bool initStatus)
            {
                Event = new AutoResetEvent(initStatus);
                IsDisposed = false;
            }
            public void Dispose()
            {
                lock (_lock)
                {
                    if (!IsDisposed)
                    {
                        IsDisposed = true;
                        Event.Dispose();
                        Event = null;
                    }
                }
            }

            internal void Set()
            {
                lock (_lock)
                {
                    if (!IsDisposed)
                    {
                        Event.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Holds one FIFO queue per TaskType plus the counters that drive scheduling; counts and
        /// queues are guarded by locking the tasks dictionary, while the termination reason is
        /// checked under _lockObjForCanceled.
        /// </summary>
        class ExcutorTaskManager
        {
            int _threadCount;
            readonly List<TaskType> ExcutorTaskTypeSequence;
            readonly string Name;

            Dictionary<TaskType, Queue<ExecuteTask>> tasks = new Dictionary<TaskType, Queue<ExecuteTask>>();

            /// <summary>
            /// AllTaskCount grows on each add and always equals finished plus running plus skipped
            /// plus still waiting.
            /// </summary>
            int AllTaskCount = 0;
            int RunningTaskCount = 0;
            int SkipTaskCount = 0;
            int FinishedTaskCount = 0;
            ThreadTerminateReason _isTerminated = ThreadTerminateReason.Normal;
            LockObject _lockObjForCanceled = new LockObject();

            /// <summary>
            /// Bit flags: 0x10 marks that the finished state was seen and 0x01 that the total was
            /// logged for it.
            /// </summary>
            int isTaskUnFinishedAndNoOutput = 0;

            public Pellara.Office365.Log.ILog LogInstance
            {
                get { return _log == null ? Pellara.Office365.Log.LogFactory.LogInstance : _log; }
                set { _log = value; }
            }

            private Pellara.Office365.Log.ILog _log;

            internal ExcutorTaskManager(int threadCount, string name)
            {
                this.Name = name;
                _threadCount = threadCount;
                // Enum.GetValues returns members in order of their underlying values, so
                // GetToRunTask serves lower-valued task types first.
                ExcutorTaskTypeSequence = new List<TaskType>(8);
                foreach (TaskType taskType in Enum.GetValues(typeof(TaskType)))
                {
                    ExcutorTaskTypeSequence.Add(taskType);
                }
            }

            /// <summary>
            /// The new count applies from the next RunTask; tasks already running are not stopped.
            /// </summary>
            internal void ChangeThreadCount(int newThreadCount)
            {
                lock (tasks)
                {
                    _threadCount = newThreadCount;
                }
            }

            /// <summary>
            /// Only non-Normal reasons are stored, so this call never lifts a termination.
            /// </summary>
            internal void Terminate(ThreadTerminateReason terminateReason)
            {
                if (terminateReason != ThreadTerminateReason.Normal)
                    _isTerminated = terminateReason;
            }

            /// <summary>
            /// Builds a cold Task wrapping the action and queues it; it starts only when RunTask
            /// picks it.
            /// </summary>
            public ExecuteTask InsertTask(Action action, TaskType taskType, string taskName, TaskEvent finishedEvent)
            {
                lock (_lockObjForCanceled)
                {
                    if (this._isTerminated != ThreadTerminateReason.Normal)
                        throw new Office365ExistException("Job is terminated, can not insert task.", this._isTerminated);
                }

                var executeTask = new ExecuteTask(taskType, taskName);
                var task = new Task(() =>
                {
                    try
                    {
                        action();
                        executeTask.TaskResult = ExecuteResult.Success;
                    }
                    catch (Office365ExistException ex)
                    {
                        // Recording the reason makes RunTask skip every still-queued task and
                        // makes later inserts throw.
                        _isTerminated = ex.TerminateReason;
                        LogInstance.WriteWarning($"job is terminate:{ex.TerminateReason}");
                        throw;
                    }
                    catch (Exception e)
                    {
                        // Other failures are stored on the ExecuteTask as Failed and logged; both
                        // catch paths rethrow, leaving the Task faulted.
                        executeTask.SetException(e);
                        Office365.Log.LogFactory.LogInstance.WriteException(LogLevel.Error, taskName, e);
                        throw;
                    }
                    finally
                    {
                        // Counters change under the tasks lock and the loop is signaled afterwards
                        // whatever the outcome, so a failed task still frees its slot.
                        lock (tasks)
                        {
                            this.FinishedTaskCount++;
                            this.RunningTaskCount--;
                            OutputTaskInformation("TaskCompleted");
                        }
                        finishedEvent.Set();
                    }
                });
                executeTask.Task = task;

                AddExecuteTask(executeTask);
                return executeTask;

            }

            private void AddExecuteTask(ExecuteTask executeTask)
            {
                lock (tasks)
                {
                    Queue<ExecuteTask> queue;
                    if (!tasks.TryGetValue(executeTask.TaskType, out queue))
                    {
                        queue = new Queue<ExecuteTask>();
                        tasks.Add(executeTask.TaskType, queue);
                    }
                    queue.Enqueue(executeTask);
                    this.AllTaskCount++;
                    OutputTaskInformation("AddTask");
                }
            }

            /// <summary>
            /// Example: 10 added, 3 finished, 2 running and 1 skipped leave 4 waiting.
            /// </summary>
            private int GetWaitingTaskCount()
            {
                return this.AllTaskCount - this.FinishedTaskCount - this.RunningTaskCount - this.SkipTaskCount;
            }

            /// <summary>
            /// Scans types in enum order and dequeues from the first non-empty queue, so a waiting
            /// task of a lower-valued type always goes before one of a higher-valued type; null
            /// only when every queue is empty.
            /// </summary>
            private ExecuteTask GetToRunTask()
            {
                Queue<ExecuteTask> queue;
                foreach (var taskType in ExcutorTaskTypeSequence)
                {
                    if (tasks.TryGetValue(taskType, out queue))
                    {
                        if (queue.Count > 0)
                            return queue.Dequeue();
                    }
                }
                return null;
            }

            public void RunTask()
            {
                lock (tasks)
                {
                    // Free slots are thread count minus running, e.g. thread count 4 with 1
                    // running starts up to 3; a thread count of zero or less means one at a time,
                    // starting one only when none runs.
                    int taskCount = _threadCount - RunningTaskCount;
                    if (_threadCount <= 0)
                        if (this.RunningTaskCount > 0)
                            taskCount = 0;
                        else
                            taskCount = 1;

                    for (var i = 0; i < taskCount; i++)
                    {

                        // Stops early once nothing waits, so GetToRunTask is only called while a
                        // queued task exists.
                        if (!(GetWaitingTaskCount() > 0))
                        {
                            break;
                        }

                        var runTask = GetToRunTask();
                        lock (_lockObjForCanceled)
                        {
                            // After termination each dequeued task is dropped without running and
                            // counted as skipped, which still lets the finished check succeed.
                            if (this._isTerminated != ThreadTerminateReason.Normal)
                            {
                                this.SkipTaskCount++;
                                continue;
                            }
                        }
                        this.RunningTaskCount++;

                        OutputTaskInformation("RunTask");
                        LogInstance.WriteLog(LogLevel.Progress, "Progress", "will run {0}/{1} task.", FinishedTaskCount + RunningTaskCount, AllTaskCount);
                        // Task.Start schedules the work and returns, so the tasks lock is held
                        // only while scheduling, not while the action runs.
                        runTask.Run();
                    }
                }
            }

            /// <summary>
            /// Formats the counts under the lock, which is reentrant so callers already holding it
            /// are fine, and writes the log outside it.
            /// </summary>
            public void OutputTaskInformation(string prefix)
            {
                string message = null;
                lock (tasks)
                {
                    message = string.Format("{4}.All task count:{0}, finished task count:{1}, running task count :{2}, Skip task count:{3}.", AllTaskCount, FinishedTaskCount, RunningTaskCount, SkipTaskCount, prefix);
                }
                LogFactory.LogInstance.WriteProg(message);
            }

            public bool IsAllTaskIsFinished(out bool noTasks)
            {
                lock (tasks)
                {
                    // AllTaskCount != 0 keeps an executor that never received work from counting
                    // as finished; callers use noTasks for that case.
                    var isFinished = AllTaskCount == FinishedTaskCount + SkipTaskCount && AllTaskCount != 0;
                    if (isFinished)
                    {
                        // Trace: the first finished call turns 0 into 0x10, equal to 0x10, so the
                        // total is logged and the flags become 0x11; later calls see 0x11 and stay
                        // silent until an unfinished check resets them to 0.
                        isTaskUnFinishedAndNoOutput |= 0x10;
                        if (isTaskUnFinishedAndNoOutput == 0x10)
                        {
                            LogInstance.WriteLog(LogLevel.Info, $"{this.Name}.Total task count: {this.AllTaskCount}");
                            isTaskUnFinishedAndNoOutput |= 0x01;
                        }
                    }
                    else
                    {
                        isTaskUnFinishedAndNoOutput = 0;
                    }

                    noTasks = this.AllTaskCount == 0;
                    return isFinished;
                }
            }

            public bool NoRunningTask()
            {
                lock (tasks)
                {
                    return this.RunningTaskCount == 0;
                }
            }

        }

        interface IExecuteTask
        {
            string TaskName { get; }
            Exception TaskException { get; }
            ExecuteResult TaskResult { get; }
            TaskType TaskType { get; }
        }

        interface IExecuteTaskEx : IExecuteTask
        {
            void Run();

            void SetException(Exception e);
        }

        private class ExecuteTask : IExecuteTaskEx
        {
            public Task Task { get; set; }

            public TaskType TaskType { get; set; }

            public string TaskName { get; set; }

            public Exception TaskException { get; set; }

            public ExecuteResult TaskResult { get; set; }

            public ExecuteTask(TaskType taskType, string taskName)
            {
                this.TaskType = taskType;
                this.TaskName = taskName;
            }

            /// <summary>
            /// Throws ArgumentException when no Task was assigned; otherwise starts the cold Task
            /// built in InsertTask.
            /// </summary>
            public void Run()
            {
                if (Task == null)
                {
                    throw new ArgumentException("Please set task first.");
                }

                Task.Start();
            }

            /// <summary>
            /// Marks the task Failed with its exception; the success path in InsertTask sets
            /// Success instead.
            /// </summary>
            public void SetException(Exception e)
            {
                this.TaskException = e;
                this.TaskResult = ExecuteResult.Failed;
            }
        }

        enum ExecuteResult
        {
            None = 0,
            Success = 1,
            Failed = 2,
            Canceled = 3,
        }
        #endregion

    }
    #endregion
}
