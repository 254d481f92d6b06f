/*
 * Runs actions on a background worker thread when SharePoint multithreading is configured, and
 * inline otherwise. Instance lazily creates a shared worker; its thread wakes on an insert, a
 * release or a one-second timeout and calls TaskManager.RunTask. When every task is finished and a
 * finished event was given, the worker clears the shared instance, signals that event and ends, so
 * later inserts create a new worker.
 */
using System.Threading;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;

namespace Pellara.Office365.Concurrent
{
	public class Excutor
	{
		private static object _instanceObj = new object();
		private static Excutor _instance = null;

		public static readonly int ThreadCount =
			CloudConfig.Instance.SharepointEnumSiteForTreeThreadCount;

		private readonly AutoResetEvent _insertEvent = new AutoResetEvent(false);
		private readonly AutoResetEvent _releaseEvent = new AutoResetEvent(false);
		private AutoResetEvent _threadRunning = new AutoResetEvent(false);

		private Thread _thread;
		private AutoResetEvent AllTaskFinishedEvent;

		private AutoResetEvent[] _events;

		public IExecuteTask InsertTask(System.Action action)
		{
			if (CloudConfig.Instance.SharePointMultiThread)
			{
				return InsertTask(action, TaskType.Normal, "");
			}
			else
			{
				action();
				return null;
			}
		}

		public IExecuteTask InsertTask(System.Action action, TaskType taskType, string taskName)
		{
			if (!CloudConfig.Instance.SharePointMultiThread)
			{
				action();
				return null;
			}

			// Makes the first insert wait until the worker thread has entered its loop; the event
			// is then dropped so later inserts skip the wait.
			if (_threadRunning != null)
			{
				_threadRunning.WaitOne();
				_threadRunning.Dispose();
				_threadRunning = null;
			}

			ExecuteTask task = null;
			using (_instanceObj.LockWhile(() =>
			{
				// a worker that has stopped is no more the instance: the task goes to the one that runs now
				if (_instance == this)
				{
					task = TaskManager.Instance().InsertTask(action, taskType, taskName, _releaseEvent);
					_insertEvent.Set();
				}
			}))
			{ }
			// A null task means this worker has already stopped, so the action is retried on the
			// current instance.
			return task ?? Instance().InsertTask(action, taskType, taskName);
		}

		/// <summary>
		/// With multithreading off, tasks already ran inline, so the event is signalled at once.
		/// </summary>
		public void SetAllTaskFinishedEvent(AutoResetEvent finishedEvent)
		{
			if (CloudConfig.Instance.SharePointMultiThread)
			{
				this.AllTaskFinishedEvent = finishedEvent;
			}
			else
			{
				finishedEvent.Set();
			}
		}
        
		public static Excutor Instance()
		{
			if (_instance == null)
			{
				using (_instanceObj.LockWhile(() =>
				{
					if (_instance == null)
					{
						_instance = new Excutor();
					}
				}))
				{ }
			}
			return _instance;
		}

		private Excutor()
		{
			if (!CloudConfig.Instance.SharePointMultiThread)
			{
				return;
			}
			_events = new AutoResetEvent[]
			{
				_insertEvent,
				_releaseEvent
			};
			this._thread = new Thread(ThreadPool);
			this._thread.Name = "ExecutorThreadPool";
			this._thread.Start();

		}

		private void ThreadPool()
		{
			while (true)
			{
				if (_threadRunning != null)
				{
					_threadRunning.Set();
				}
				// The timeout lets the loop recheck completion and run tasks even without a
				// signal.
				WaitHandle.WaitAny(_events, 1000);
                
				// Without a finished event, the loop never ends.
				if (TaskManager.Instance().isAllTaskIsFinished() && AllTaskFinishedEvent != null)
				{
					bool stopped = false;
					using (_instanceObj.LockWhile(() =>
					{
						// a task inserted since the check keeps the worker running
						stopped = TaskManager.Instance().isAllTaskIsFinished();
						if (stopped)
						{
							// Cleared under the same lock InsertTask uses, so no insert can reach
							// this worker after it stops.
							_instance = null;
						}
					}))
					{ }
					if (stopped)
					{
						break;
					}
				}
				TaskManager.Instance().RunTask();
			}
			AllTaskFinishedEvent.Set();
			this._insertEvent.Dispose();
			this._releaseEvent.Dispose();
		}
	}
}
