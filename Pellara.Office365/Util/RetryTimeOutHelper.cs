/*
 * Runs an action with retries and an optional per-attempt timeout. DoAction does all the work
 * inside the private constructor, so the action has either finished or thrown before DoAction
 * returns, and the returned object's Dispose does nothing. Each attempt is wrapped in OneTaskBase,
 * which runs inline, or in OneTaskThreadInPool, which runs on a thread-pool thread and stops
 * waiting after the timeout; a CloudConfig flag read on every attempt picks between them. Attempt
 * count, timeout and pause come from a RetryTimeOutParamBuilder, defaulting to a shared instance.
 */
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.ThreadEx;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pellara.Office365.Util
{
    public class RetryTimeOutHelper : IDisposable 
    {
        /// <summary>
        /// A null builder falls back to the shared Default. If the final attempt fails, an
        /// Exception is thrown that wraps that attempt's exception.
        /// </summary>
        public static IDisposable DoAction(
            Action actionToDo,
            string description,
            RetryTimeOutParamBuilder retryTimeOutParamters = null)
        {
            return new RetryTimeOutHelper(actionToDo, description,
                retryTimeOutParamters == null ? RetryTimeOutParamBuilder.Default : retryTimeOutParamters);
        }

        public void Dispose()
        {
        }

        private RetryTimeOutHelper(Action action, string description, RetryTimeOutParamBuilder retryTimeOutParamters)
        {
            //Sometimes sharepoint may call a winrm one invoke-command command,  not a actually query, in this case, we need add retry logic.
            int retryCount = retryTimeOutParamters.RetryCount;
            // Counts attempts from one, and RetryCount is the total number of attempts. RetryCount
            // 3 gives attempts 1, 2 and 3 and throws after the third fails; RetryCount 0 or 1
            // gives a single attempt.
            int retriedCount = 1;
            while (true)
            {
                // A fresh task per attempt, so an earlier attempt's LastException never carries
                // over.
                OneTaskBase task = null;

                if (CloudConfig.Instance.UseAnotherThreadForTimeOut)
                    task = new OneTaskThreadInPool(action, retryTimeOutParamters.TimeOutInSeconds*1000, description);
                else
                    task = new OneTaskBase(action, retryTimeOutParamters.TimeOutInSeconds*1000, description);

                task.Run();

                if (task.IsSuccess)
                {
                    if (retriedCount > 1)
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("{0} is successful after {1} retry.", description, retriedCount));
                    }
                    break;
                }
                else
                {
                    // Logs every failure together with what comes next: another attempt while
                    // retriedCount is below RetryCount, otherwise the throw.
                    LogFactory.LogInstance.WriteWarning(
                            string.Format(
                                "{0} is failed in {3}th retry. {1}. details:{2}.",
                                description,
                                retriedCount < retryCount
                                    ? string.Format("will start {0}th retry.", retriedCount + 1)
                                    : string.Format("will throw exception after {0} retry.", retriedCount),
                                string.Format("Message:{0}, StackTrace:{1}", task.LastException.Message,
                                    task.LastException.StackTrace), retriedCount));
                    if (retriedCount < retryCount)
                    {
                        if (retryTimeOutParamters.SleepSecondBeforeRetry > 0)
                            Thread.Sleep(retryTimeOutParamters.SleepSecondBeforeRetry*1000);

                        // Adds a random 30 to 1999 ms pause after the configured sleep; with
                        // SleepSecondBeforeRetry 5, the next attempt starts about 5.03 to 7
                        // seconds later.
                        System.Threading.Thread.Sleep(_random.Next(30, 2000));
                        retriedCount++;
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteWarning(
                            string.Format(
                                "{0} is failed after {1} retry.", description, retryCount));

                        throw new Exception(string.Format("can not complete [{0}].", description), task.LastException);
                    }
                }
            }
        }

        public static  Random _random = new Random();

        /// <summary>
        /// Runs the action on the calling thread. The stored timeout is not applied here, so an
        /// attempt lasts as long as the action does; success means no exception was caught.
        /// </summary>
        private class OneTaskBase
        {
            public OneTaskBase(Action action, int timeOutInMs, string description)
            {
                Description = description;
                TimeOutInMs = timeOutInMs;
                _action = action;
            }

            public bool IsSuccess
            {
                get { return LastException == null; }
            }

            public string Description { get; private set; }
            public int TimeOutInMs { get; private set; }

            /// <summary>
            /// Guards LastException and the finished event between the waiting thread and the
            /// worker in the subclasses.
            /// </summary>
            protected object _obj = new object();
            protected Action _action;
            public Exception LastException = null;

            public virtual void Run()
            {
                try
                {
                    _action.Invoke();
                }
                catch (Exception ex)
                {
                    LastException = ex;
                }
            }
        }

        /// <summary>
        /// Runs the action on a thread-pool thread and waits on an AutoResetEvent. The event is
        /// borrowed from AutoResetEventPool in the constructor and handed back at the end of Run,
        /// so each instance can run only once.
        /// </summary>
        private class OneTaskThreadInPool : OneTaskBase
        {
            AutoResetEvent _finishedEvent;

            public override void Run()
            {
                WaitCallback waitCallback = (o) =>
                {
                    // An existing thread name is left alone, so a pool thread keeps the first
                    // description it was given.
                    if (Thread.CurrentThread.Name == null)
                        Thread.CurrentThread.Name = Description;
                    Exception taskEx = null;
                    try
                    {
                        _action.Invoke();
                    }
                    catch (Exception e)
                    {
                        taskEx = e;
                    }

                    // A worker that finishes after the waiter has timed out sees _finishedEvent as
                    // null here and skips Set, so an event already handed back to the pool is
                    // never signalled. Its exception is also ignored, because LastException
                    // already holds the TimeoutException.
                    lock (_obj)
                    {
                        if (taskEx != null)
                        {
                            if (LastException == null)
                                LastException = taskEx;
                        }

                        if (_finishedEvent != null)
                            _finishedEvent.Set();
                    }
                };

                ThreadPool.QueueUserWorkItem(waitCallback);

                Boolean finished = false;
                int totalTime = 0;
                while (true)
                {
                    // Polls in 300 ms slices and checks the limit before adding to the total, so
                    // TimeOutInMs 1000 waits five slices, about 1500 ms, before giving up.
                    finished = _finishedEvent.WaitOne(300);

                    if (finished)
                        break;

                    if (totalTime > TimeOutInMs)
                        break;

                    totalTime += 300;
                }

                // An unfinished attempt counts as a TimeoutException even if the worker completes
                // a moment later; the action is not stopped and keeps running on its pool thread.
                lock (_obj)
                {
                    if (!finished)
                    {
                        if (LastException == null)
                        {
                            LastException = new TimeoutException();
                        }
                    }
                    AutoResetEventPool.Instance.GiveAutoResetEventBack(_finishedEvent);
                    _finishedEvent = null;
                }
            }

            public OneTaskThreadInPool(Action action, int timeOutInMs, string description) : base(action, timeOutInMs, description)
            {
                _finishedEvent = AutoResetEventPool.Instance.LoanAutoResetEvent();
            }
        }

        /// <summary>
        /// Task-based variant of the same timed wait. Its loop stops at the limit, so TimeOutInMs
        /// 1000 waits four 300 ms slices, about 1200 ms.
        /// </summary>
        private class OneTaskAction : OneTaskBase
        {
            public int TaskId;

            private Task _task;


            public  OneTaskAction(Action action, int timeOutInMs, string description) : base (action, timeOutInMs,description)
            {
            }

            public  override void Run()
            {
                Action action = () =>
                {
                    if (Thread.CurrentThread.Name == null)
                        Thread.CurrentThread.Name = Description;
                    Exception taskEx = null;
                    try
                    {
                        _action.Invoke();
                    }
                    catch (Exception e)
                    {
                        taskEx = e;
                    }

                    lock (_obj)
                    {
                        if (taskEx != null)
                        {
                            if (LastException == null)
                                LastException = taskEx;
                        }
                    }
                };

                var finished = false;
                _task = Task.Run(action);
                TaskId = _task.Id;
                int totalTime = 0;
                while (totalTime < TimeOutInMs && !finished)
                    {
                        finished = _task.Wait(300);
                        totalTime += 300;
                    }

                lock (_obj)
                {
                    if (!finished)
                    {
                        if (LastException == null)
                        {
                            LastException = new TimeoutException();
                        }
                    }
                }
            }

            /// <summary>
            /// True when no task was started or the started task has completed.
            /// </summary>
            public bool CanDispose()
            {
                if (_task != null)
                    return _task.IsCompleted;

                return true;
            }

            
            /// <summary>
            /// Disposes a finished task; if the task is still running, it throws
            /// InvalidOperationException instead.
            /// </summary>
            public void Dispose()
            {
                if (_task != null && CanDispose())
                {
                    _task.Dispose();
                    _task = null;
                }
                else if (_task != null)
                {
                    throw new InvalidOperationException("can dispose the object.");
                }
            }
        }
    }

    /// <summary>
    /// Reads the SharePoint retry count, request timeout and retry sleep from CloudConfig when
    /// constructed; the properties can be changed afterwards.
    /// </summary>
    public class RetryTimeOutParamBuilder
    {
        public RetryTimeOutParamBuilder()
        {
            RetryCount = CloudConfig.Instance.SharePointRetryMaxCount;
            TimeOutInSeconds = CloudConfig.Instance.SharePointNormalRequestTimeOutInSecond;
            SleepSecondBeforeRetry = CloudConfig.Instance.SharePointRequestRetrySecond;
        }
        public int RetryCount { get; set; }
        public int TimeOutInSeconds { get; set; }

        public int SleepSecondBeforeRetry { get; set; }
        /// <summary>
        /// Built once when the class is initialised, so it keeps the CloudConfig values of that
        /// moment, and any change to it affects every DoAction call that passes null.
        /// </summary>
        public static RetryTimeOutParamBuilder Default = new RetryTimeOutParamBuilder();
    }

}
