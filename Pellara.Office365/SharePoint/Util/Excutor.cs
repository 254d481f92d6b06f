/*
 * Runs queued actions as Tasks under a concurrency limit, scheduled by one dedicated thread.
 * InsertTask stores a not-yet-started Task in a queue per TaskType and wakes the scheduler. The
 * scheduler also wakes when a task ends, or after one second, and then starts as many queued tasks
 * as free slots allow, taking TaskType queues in enum order. When every inserted task has finished
 * or been skipped it signals waiters, and after a quit request it leaves its loop and releases
 * callers waiting for that. A termination reason blocks further inserts and makes still-queued
 * tasks be skipped.
 */
using System;
using Pellara.Office365.Log;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using Pellara.Office365.ThreadEx;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.SharePoint.Ex;
using Microsoft.SharePoint.Client;


namespace Pellara.Office365.SharePoint.Util
{
    internal class Excutor : IDisposable
    {
        /// <summary>
        /// Outcome stored on each ExecuteTask: None until its action ends, Success when the action
        /// returns, and Failed when it throws an ordinary exception; an Office365ExistException
        /// leaves it at None.
        /// </summary>
        private enum ExecuteResult
        {
            None,
            Success,
            Failed,
            Canceled
        }

        private interface IExecuteTask
        {
            string TaskName { get; }

            Exception TaskException { get; }

            ExecuteResult TaskResult { get; }

            TaskType TaskType { get; }
        }

        private interface IExecuteTaskEx : IExecuteTask
        {
            void Run();

            void SetException(Exception e);
        }

        /// <summary>
        /// Pairs a not-started Task with its type and name. The Task is assigned after construction
        /// because the Task's body needs a reference to this object to record its result.
        /// </summary>
        private class ExecuteTask : IExecuteTaskEx, IExecuteTask
        {
            public Task Task { get; set; }

            public TaskType TaskType { get; set; }

            public string TaskName { get; set; }

            public Exception TaskException { get; set; }

            public ExecuteResult TaskResult { get; set; }

            public ExecuteTask(TaskType taskType, string taskName)
            {
                TaskType = taskType;
                TaskName = taskName;
            }

            /// <summary>
            /// Task.Start throws InvalidOperationException on a second call, so this may run only
            /// once per task; RunTask calls it once for each task it dequeues.
            /// </summary>
            public void Run()
            {
                if (Task == null)
                {
                    throw new ArgumentException("Please set task first.");
                }

                Task.Start();
            }

            public void SetException(Exception e)
            {
                TaskException = e;
                TaskResult = ExecuteResult.Failed;
            }
        }

        /// <summary>
        /// Taken by InsertTask, Dispose and the scheduler loop, so that a check on task counts and
        /// the step that follows it happen as one unit.
        /// </summary>
        private readonly object _taskManagerLock = new LockObject();

        private ExcutorTaskManager _excutorTaskManager;

        /// <summary>
        /// Set by InsertTask to wake the scheduler loop as soon as work is queued, rather than
        /// after its one-second timeout.
        /// </summary>
        private readonly AutoResetEvent _insertEvent = new AutoResetEvent(false);

        /// <summary>
        /// Set from the finally block of every task, so the loop can start the next queued task
        /// once a slot frees; the TaskEvent wrapper makes a Set that arrives after disposal do
        /// nothing.
        /// </summary>
        private TaskEvent _eachTaskFinishedEvent = new TaskEvent(false);

        private Thread _thread;

        /// <summary>
        /// Handles the loop waits on: index 0 is the insert event and index 1 the per-task finished
        /// event, captured at construction.
        /// </summary>
        private AutoResetEvent[] _events;

        /// <summary>
        /// Set by the scheduler thread on its first pass; public calls wait on it, so none of them
        /// runs before the loop is live.
        /// </summary>
        private ManualResetEventSlim _threadRunning = new ManualResetEventSlim(false);

        private readonly object _threadRunningLockObj = new LockObject();

        /// <summary>
        /// Becomes true only inside the loop, under the manager lock, just before the thread
        /// leaves; after that, SetFinishedEventAndIfFinishedThenQuit sets the caller's event at
        /// once instead of queuing it.
        /// </summary>
        private bool _threadEnded;

        // if all task finished then notify other threads via this event.
        private ManualResetEventSlim _internalWaitingTaskFinished = new ManualResetEventSlim(false);

        // if internal thread end the execution, the event will be signed.
        private AutoResetEvent _waitingInterThreadEnd = new AutoResetEvent(false);

        // Terminate reason. Once the process is terminated. will stop every thing without the reason is zero.
        private ThreadTerminateReason _terminateReason = ThreadTerminateReason.Normal;

        // if all waiting thread/task will be quit once the all thread/task finished.
        private bool _quitAfterAllTaskFinished;

        // if a thread call the SetFinishedEventAndIfFinishedThenQuit, the finished event object will pushed in the following list.
        private List<AutoResetEvent> _waitingEvent = new List<AutoResetEvent>();

        // the environment name for task.
        private readonly string Name;

        // restrict the max thread count.
        private readonly int _maxThreadCount;

        /// <summary>
        /// initThreadCount is how many tasks run at the same time, and zero or less means one at a
        /// time. maxThreadCount is only stored, for ChangeThreadCount. The scheduler thread starts
        /// immediately.
        /// </summary>
        internal Excutor(int initThreadCount, string name, int maxThreadCount = 0)
        {
            Name = name;
            _excutorTaskManager = new ExcutorTaskManager(initThreadCount, name);
            _events = new[] { _insertEvent, _eachTaskFinishedEvent.Event };
            _thread = new Thread(ThreadPool);
            _thread.Name = string.Format("ExecutorThreadPool_{0}", name);
            _thread.Start();
            _maxThreadCount = maxThreadCount;
        }

        /// <summary>
        /// Replaces the concurrency limit with the maxThreadCount given at construction, unless
        /// that value is zero or less; the manager uses the new limit from its next RunTask.
        /// </summary>
        public void ChangeThreadCount()
        {
            if (_maxThreadCount <= 0)
            {
                return;
            }

            _excutorTaskManager.ChangeThreadCount(_maxThreadCount);
        }

        /// <summary>
        /// Blocks until the loop reports that every queued task has finished or been skipped, or
        /// that none was ever queued; each InsertTask resets that report, so a later insert makes
        /// the next call wait.
        /// </summary>
        public void WaitTaskFinishedAndNotExist()
        {
            WaitInternalThreadRunning();
            _internalWaitingTaskFinished.Wait();
        }

        /// <summary>
        /// Sets KillProcess and the quit flag, so that the loop's next pass ends the thread; it
        /// then waits for that end and releases the events the thread no longer uses.
        /// </summary>
        public void Dispose()
        {
            LogFactory.LogInstance.WriteInfo(String.Format("{0} Dispose.", Name));
            WaitInternalThreadRunning();

            lock (_taskManagerLock)
            {
                bool noTasks = false;
                // Tasks that exist but are not all finished or skipped make Dispose throw rather
                // than abandon them; an executor that never received a task passes because noTasks
                // is true.
                if (!_excutorTaskManager.IsAllTaskIsFinished(out noTasks) && !noTasks)
                {
                    throw new InvalidOperationException(
                        "Internal error. Please check the log files under \\Engine\\Logs\\Office365.");
                }

                _terminateReason = ThreadTerminateReason.KillProcess;
                _quitAfterAllTaskFinished = true;
                WaitInternalThreadRunning();
            }

            // Waits for the loop's final completion report and then for the thread to leave the
            // loop, and only after that disposes these events.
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
        /// Asks the loop to end once all tasks are done and to set finishedEvent at that point; if
        /// the thread has already ended, the event is set at once, and a null event only requests
        /// the quit.
        /// </summary>
        public void SetFinishedEventAndIfFinishedThenQuit(AutoResetEvent finishedEvent)
        {
            LogFactory.LogInstance.WriteInfo(String.Format("{0} SetFinishedEventAndIfFinishedThenQuit.", Name));
            WaitInternalThreadRunning();
            if (_threadEnded)
            {
                if (finishedEvent != null)
                {
                    finishedEvent.Set();
                }

                return;
            }

            lock (_waitingEvent)
            {
                if (finishedEvent != null)
                {
                    _waitingEvent.Add(finishedEvent);
                }
            }

            // Set after the event is registered, so that when the loop sees the flag and exits,
            // this event is already in the list it signals.
            _quitAfterAllTaskFinished = true;
        }

        /// <summary>
        /// Returns at once after the loop's first pass; before that it blocks until the scheduler
        /// thread sets the event.
        /// </summary>
        private void WaitInternalThreadRunning()
        {
            if (!_threadRunning.IsSet)
            {
                _threadRunning.Wait();
            }
        }

        /// <summary>
        /// Resetting the finished event under the lock keeps a waiter from seeing a stale "all
        /// done" while the new task is pending. The manager throws if a termination reason is
        /// already set.
        /// </summary>
        public void InsertTask(Action action, TaskType taskType, string taskName)
        {
            WaitInternalThreadRunning();
            lock (_taskManagerLock)
            {
                if (_excutorTaskManager == null)
                {
                    throw new InvalidOperationException("the task manger is null, please notice your call way. Maybe the way is wrong.");
                }
                _internalWaitingTaskFinished.Reset();
                _excutorTaskManager.InsertTask(action, taskType, taskName, (_eachTaskFinishedEvent));
            }

            // Signalled outside the lock; the loop takes the same lock after waking, so it sees
            // the new task either way.
            _insertEvent.Set();
        }

        private void ThreadPool()
        {
            // Each pass waits for an insert, a task end or one second, and then, under the manager
            // lock, either reports completion and possibly quits, or starts more tasks.
            while (true)
            {
                if (!_threadRunning.IsSet)
                {
                    _threadRunning.Set();
                }
                var waitHandles = _events;
                // Thanks to the timeout, the loop re-checks its state even without a signal; which
                // handle fired does not matter, because every pass re-reads all state.
                var index = WaitHandle.WaitAny(waitHandles, 1000);
                // 确保任务插入的顺序性，由于任务可能插入完毕之后，该业务逻辑还没有立即退出（没有获取_taskManagerLock锁，如果不是最后一个任务会导致后面插入的任务永远得不到执行，从而导致死锁。）。
                lock (_taskManagerLock)
                {
                    // Passes the KillProcess set by Dispose down to the manager, so later inserts
                    // throw and queued tasks are skipped.
                    if (_terminateReason != ThreadTerminateReason.Normal)
                    {
                        _excutorTaskManager.Terminate(_terminateReason);
                    }
                    bool noTasks = false;
                    // Completion means every inserted task finished or was skipped, and an
                    // executor with nothing inserted counts as complete too, so a quit request on
                    // an empty executor ends the thread on the next pass.
                    if (_excutorTaskManager.IsAllTaskIsFinished(out noTasks) || noTasks)
                    {
                        if (_quitAfterAllTaskFinished)
                        {
                            // Set before the finished event, so anyone released by that event
                            // already sees the thread as ended.
                            _threadEnded = true;
                        }
                        _internalWaitingTaskFinished.Set();
                        if (_quitAfterAllTaskFinished)
                        {
                            break;
                        }
                    }
                    else
                    {
                        // Work remains, so waiters are held back and up to the free slots' worth
                        // of queued tasks are started.
                        _internalWaitingTaskFinished.Reset();
                        _excutorTaskManager.RunTask();
                    }
                }
            }

            LogFactory.LogInstance.WriteInfo(String.Format("{0} Threading finished.", Name));
            // Both events are disposed once the loop stops waiting on them; TaskEvent ignores a
            // Set from a task that ends afterwards.
            _insertEvent.Dispose();
            _eachTaskFinishedEvent.Dispose();
            // Releases Dispose, which waits for this before it disposes the remaining events.
            _waitingInterThreadEnd.Set();
            // Every event registered through SetFinishedEventAndIfFinishedThenQuit is set once,
            // and the list is then cleared.
            lock (_waitingEvent)
            {
                foreach (var e in _waitingEvent)
                {
                    e.Set();
                }

                _waitingEvent.Clear();
            }
        }

        /// <summary>
        /// Set and Dispose share one lock: a Set after Dispose does nothing, and Dispose does its
        /// work only once.
        /// </summary>
        private class TaskEvent : IDisposable
        {
            public AutoResetEvent Event { get; private set; }

            public bool IsDisposed { get; private set; }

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
        /// Holds the queued tasks per TaskType and the task counters, all guarded by locking the
        /// tasks dictionary; the waiting count is derived from the counters rather than stored.
        /// </summary>
        private class ExcutorTaskManager
        {
            private int _threadCount;

            private Dictionary<TaskType, Queue<ExecuteTask>> tasks = new Dictionary<TaskType, Queue<ExecuteTask>>();

            /// <summary>
            /// Every TaskType value in the order Enum.GetValues returns them, which is by
            /// underlying value; GetToRunTask drains the queues in this order, so a waiting
            /// lower-valued type always starts before a higher-valued one.
            /// </summary>
            private readonly List<TaskType> ExcutorTaskTypeSequence;

            private readonly string Name;

            /// <summary>
            /// AllTaskCount only grows. Each dequeued task later adds to exactly one of
            /// SkipTaskCount or FinishedTaskCount, and a started task counts in RunningTaskCount
            /// until its finally block runs.
            /// </summary>
            private int AllTaskCount = 0, RunningTaskCount = 0, SkipTaskCount = 0, FinishedTaskCount = 0;

            private LockObject _lockObjForCanceled = new LockObject();

            private ILog _log;

            /// <summary>
            /// Set by Terminate, or by a task whose action throws Office365ExistException; any
            /// value other than Normal blocks new inserts and makes RunTask skip queued tasks.
            /// </summary>
            private ThreadTerminateReason _isTerminated = ThreadTerminateReason.Normal;

            internal ExcutorTaskManager(int threadCount, string name)
            {
                Name = name;
                _threadCount = threadCount;
                ExcutorTaskTypeSequence = new List<TaskType>(8);
                foreach (TaskType taskType in Enum.GetValues(typeof(TaskType)))
                {
                    ExcutorTaskTypeSequence.Add(taskType);
                }
            }

            /// <summary>
            /// Falls back to the shared LogFactory instance when no log has been assigned.
            /// </summary>
            public ILog LogInstance
            {
                get
                {
                    if (_log == null)
                    {
                        return LogFactory.LogInstance;
                    }

                    return _log;
                }
                set { _log = value; }
            }

            internal void ChangeThreadCount(int newThreadCount)
            {
                lock (tasks)
                {
                    _threadCount = newThreadCount;
                }
            }

            internal void Terminate(ThreadTerminateReason terminateReason)
            {
                _isTerminated = terminateReason;
            }

            /// <summary>
            /// Refuses new work once terminated. It then builds a Task that runs action and, in
            /// finally, always updates the counters and wakes the scheduler; the Task is only
            /// queued here, and RunTask starts it later.
            /// </summary>
            public ExecuteTask InsertTask(Action action, TaskType taskType, string taskName,  TaskEvent finishedEvent)
            {
                lock (_lockObjForCanceled)
                {
                    if (_isTerminated != ThreadTerminateReason.Normal)
                    {
                        throw new Office365ExistException("Job is terminated, can not insert task.", _isTerminated);
                    }

                    ExceptionHandlerFactory.Instance.IsCanceled();
                    ExceptionHandlerFactory.Instance.IsTerminateTask();
                }

                ExecuteTask task = new ExecuteTask(taskType, taskName);
                var internalTask = new Task(() =>
                {
                    try
                    {
                        action.Invoke();
                        task.TaskResult = ExecuteResult.Success;
                    }
                    catch (Office365ExistException ex)
                    {
                        // An Office365ExistException from an action stops the whole job: its
                        // reason is recorded, so remaining queued tasks are skipped and later
                        // inserts throw, while this task still counts as finished.
                        _isTerminated = ex.TerminateReason;
                        LogInstance.WriteWarning(String.Format("job is terminate:{0}", ex.TerminateReason));
                    }
                    catch (Exception ex)
                    {
                        task.SetException(ex);
                        LogFactory.LogInstance.WriteException(LogLevel.Error, taskName, ex);
                    }
                    finally
                    {
                        lock (tasks)
                        {
                            // Both counters change together under the lock, so IsAllTaskIsFinished
                            // never sees a task counted as both running and finished, or as
                            // neither.
                            FinishedTaskCount++;
                            RunningTaskCount--;
                            OutputTaskInformation("TaskCompleted");
                        }
                        // Wakes the scheduler loop so it can fill the slot just freed.
                        finishedEvent.Set();
                    }
                });
                task.Task = internalTask;
                AddExecuteTask(task);
                return task;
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

                    AllTaskCount++;
                    OutputTaskInformation("AddTask");
                }
            }

            /// <summary>
            /// Tasks still sitting in a queue: 10 inserted, 4 finished, 2 running and 1 skipped
            /// leaves 3 waiting.
            /// </summary>
            private int GetWaitingTaskCount()
            {
                return AllTaskCount - FinishedTaskCount - RunningTaskCount - SkipTaskCount;
            }

            private ExecuteTask GetToRunTask()
            {
                foreach (var taskType in ExcutorTaskTypeSequence)
                {
                    Queue<ExecuteTask> queue;
                    if (tasks.TryGetValue(taskType, out queue))
                    {
                        if (queue.Count > 0)
                        {
                            return queue.Dequeue();
                        }
                    }
                }

                return null;
            }

            /// <summary>
            /// Starts tasks up to the free slots: with _threadCount 4 and 1 running, runCount is 3.
            /// A limit of zero or less runs one task at a time. If the limit is below the running
            /// count, runCount is negative and nothing starts.
            /// </summary>
            public void RunTask()
            {
                lock (tasks)
                {
                    int runCount = _threadCount - RunningTaskCount;
                    if (_threadCount <= 0)
                    {
                        if (RunningTaskCount > 0)
                        {
                            runCount = 0;
                        }
                        else
                        {
                            runCount = 1;
                        }
                    }

                    for (int i = 0; i < runCount; ++i)
                    {
                        if (GetWaitingTaskCount() <= 0)
                        {
                            return;
                        }
                        var task = GetToRunTask();

                        // 处于canceling状态
                        lock (_lockObjForCanceled)
                        {
                            // After termination, a dequeued task is dropped and counted as skipped
                            // instead of started; each skip uses one of this pass's slots, so a
                            // long queue is drained over several passes.
                            if (_isTerminated != ThreadTerminateReason.Normal)
                            {
                                // 则跳过这些任务
                                ++SkipTaskCount;
                                continue;
                            }
                        }
                        RunningTaskCount++;
                        OutputTaskInformation("RunTask");
                        LogInstance.WriteLog(LogLevel.Progress, "Progress",
                            "will run {0}/{1} task.", (FinishedTaskCount + RunningTaskCount), AllTaskCount);
                        task.Run();
                    }
                }
            }

            /// <summary>
            /// The lock on tasks is re-entrant for the same thread, so calls made while already
            /// holding it, as from RunTask, do not block.
            /// </summary>
            public void OutputTaskInformation(string prefix)
            {
                string outputMessage = null;
                lock (tasks)
                {
                    outputMessage = string.Format(
                        "{4}.All task count:{0}, finished task count:{1}, running task count :{2}, Skip task count:{3}.",
                        AllTaskCount, FinishedTaskCount, RunningTaskCount, SkipTaskCount, prefix);
                }
                LogFactory.LogInstance.WriteProg(outputMessage);
            }

            int isTaskUnFinishedAndNoOutput = 0;
            /// <summary>
            /// True when every inserted task finished or was skipped and at least one was inserted;
            /// noTasks reports that none ever was. The flag logs the total once per entry into the
            /// finished state: the first finished check gives 0x10, which logs and becomes 0x11,
            /// later checks stay at 0x11 and do not log, and any unfinished check resets it to 0.
            /// </summary>
            public bool IsAllTaskIsFinished(out bool noTasks)
            {
                lock (tasks)
                {
                    bool retval = AllTaskCount == (FinishedTaskCount + SkipTaskCount) && AllTaskCount != 0;
                    if (retval)
                    {
                        isTaskUnFinishedAndNoOutput = isTaskUnFinishedAndNoOutput | 0x10;
                        if (isTaskUnFinishedAndNoOutput == 0x10)
                        {
                            LogInstance.WriteLog(LogLevel.Warning,
                                string.Format("{0}.Total task count: {1}", Name, AllTaskCount));
                            isTaskUnFinishedAndNoOutput = isTaskUnFinishedAndNoOutput | 0x01;
                        }
                    }
                    else
                    {
                        isTaskUnFinishedAndNoOutput = 0;
                    }
                    noTasks = AllTaskCount == 0;
                    return retval;
                }
            }

            public bool NoRunningTask()
            {
                lock (tasks)
                {
                    return RunningTaskCount == 0;
                }
            }
        }
    }
}
