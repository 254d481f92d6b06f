/*
 * Holds the process-wide queues of wrapped actions, grouped by TaskType, and the counters the
 * dispatcher uses to start them and to detect completion. InsertTask wraps an action in an
 * unstarted Task that retries it up to three times, releases the thread's SharePoint context,
 * updates the counters under the lock on the tasks dictionary and signals the given event. RunTask
 * is called by the Excutor dispatcher thread and starts queued tasks until ThreadCount run at
 * once, taking Normal tasks before Download ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Context;

namespace Pellara.Office365.Concurrent
{
	internal class TaskManager
	{
		private static TaskManager _instance = new TaskManager();

		/// <summary>
		/// Counts every task ever added. Waiting tasks are derived from it together with the
		/// finished and running counts, and all three change only under lock(tasks).
		/// </summary>
		private int AllTaskCount;
		private int RunningTaskCount = 0;
		private int FinishedTaskCount = 0;
		/// <summary>
		/// Bit flags: 0x10 means all tasks have been seen finished and 0x01 means the total has
		/// been logged. It is reset to 0 whenever work is outstanding, so the total is logged once
		/// per completed batch.
		/// </summary>
		private int isTaskUnFinishedAndNoOutput;

		public static TaskManager Instance()
		{
			return _instance;
		}

		private Dictionary<TaskType, Queue<ExecuteTask>> tasks = new Dictionary<TaskType, Queue<ExecuteTask>>();

		public ExecuteTask InsertTask(System.Action action, TaskType taskType, string taskName, 
			AutoResetEvent finishedEvent)
		{
			ExecuteTask executeTask = new ExecuteTask(taskType, taskName);
			Task newTask = new Task(() =>
			{
				try
				{
					// Trace: the first failure sleeps 1500 ms, the second sleeps 3000 ms, and the
					// third raises retryCount to 4 and stops without sleeping, so the action runs
					// at most three times.
					int retryCount = 1;
					while (true)
					{
						try
						{
							action();
							executeTask.TaskResult = ExecuteResult.Success;
							if (retryCount != 1)
							{
								LogFactory.LogInstance.WriteLog(LogLevel.INFO, "task retry successfully.");
							}
							break;
						}
						catch (Exception ex)
						{
							// Every failed attempt records its exception. A later success sets
							// Success but leaves the earlier exception in TaskException.
							executeTask.SetException(ex);

							int sleepTime = retryCount * 1500;
							Office365Exception.CatchOffice365Exception(ex,
								$"Execute task {taskName} failed. will sleep {sleepTime}ms, retry:{retryCount}",
								RetryStatus.NonRetriable);

							retryCount++;

							if (retryCount > 3)
							{
								LogFactory.LogInstance.WriteLog(LogLevel.INFO, "task excute error");
								break;
							}

							Thread.Sleep(sleepTime);
						}
					}
				}
				catch (Exception ex)
				{
					executeTask.SetException(ex);
					Office365Exception.CatchOffice365Exception(ex,
						$"Execute task {taskName} failed.",
						RetryStatus.NonRetriable);
				}
				finally
				{
					// The finally block runs on every exit path, so the counters and the release
					// event are always updated, even when the outer catch fires.
					SharePointClientContextPool.Instance.ReleaseSharePointClientContextWhenThreadFinished();
					lock (tasks)
					{
						FinishedTaskCount++;
						RunningTaskCount--;
					}
					// This is Excutor's release event, which wakes the dispatcher to start the
					// next waiting task.
					finishedEvent.Set();
				}
			}
				);
			executeTask.Task = newTask;
			// The task is queued unstarted; nothing runs until RunTask calls Run on it.
			AddExecuteTask(executeTask);
			return executeTask;
		}

		private void AddExecuteTask(ExecuteTask executeTask)
		{
			lock(tasks)
			{
				Queue<ExecuteTask> executeTasks;
				if (!tasks.TryGetValue(executeTask.TaskType, out executeTasks))
				{
					executeTasks = new Queue<ExecuteTask>();
					tasks.Add(executeTask.TaskType, executeTasks);
				}
				executeTasks.Enqueue(executeTask);
				AllTaskCount++;
			}
		}

		private int GetWaitingTaskCount()
		{
			// Example: 10 added, 6 finished and 2 running leaves 2 waiting.
			return AllTaskCount - FinishedTaskCount - RunningTaskCount;
		}


		private ExecuteTask GetRunningTask()
		{
			Queue<ExecuteTask> executeTasks;
			// The Normal queue is fully drained before any Download task is taken.
			if (tasks.TryGetValue(TaskType.Normal, out executeTasks)
				&& executeTasks.Count > 0)
			{
				return executeTasks.Dequeue();
			}
			else if (tasks.TryGetValue(TaskType.Download, out executeTasks)
				&& executeTasks.Count > 0)
			{
				return executeTasks.Dequeue();
			}
			return null;
		}

		public void RunTask()
		{
			List<Task> taskList = new List<Task>(Excutor.ThreadCount);
			lock(tasks)
			{
				// Free slots: with ThreadCount 4 and 1 running, up to 3 tasks start. If running
				// already meets the limit, the loop does not run.
				int taskCount = Excutor.ThreadCount - RunningTaskCount;
				for (int i = 0; i < taskCount; i++ )
				{
					// Every queued task was counted on insert, so stopping when nothing is waiting
					// keeps GetRunningTask from returning null here.
					if (GetWaitingTaskCount() <= 0)
					{
						break;
					}
					ExecuteTask tmp = GetRunningTask();
					// The count rises before Start, and the task's finally block needs the same
					// lock. So a task that ends at once can only decrement the count after this
					// loop releases the lock.
					RunningTaskCount++;
					LogFactory.LogInstance.WriteLog(LogLevel.PROGRESS, "Progress", "will run {0}/{1} task.", FinishedTaskCount + RunningTaskCount, AllTaskCount);
					tmp.Run();
				}
			}
		}

		public bool isAllTaskIsFinished()
		{
			lock(tasks)
			{
				// The AllTaskCount check keeps an empty manager from reporting finished before
				// anything has been inserted.
				bool result = (AllTaskCount == FinishedTaskCount) && (AllTaskCount != 0);
				if(result)
				{
					isTaskUnFinishedAndNoOutput |= 0x10;
					if (isTaskUnFinishedAndNoOutput == 0x10)
					{
						LogFactory.LogInstance.WriteLog(LogLevel.DEBUG, string.Format("Total task count: {0}", AllTaskCount));
						isTaskUnFinishedAndNoOutput |= 0x01;
					}
				}
				else
				{
					isTaskUnFinishedAndNoOutput = 0;
				}
				return result;
			}
		}
	}

	public class ExecuteTask : IExecuteTaskEx
	{
		public Task Task { get; set; }
		public TaskType TaskType { get; set; }
		public string TaskName { get; set; }
		public Exception TaskException { get; set; }
		public ExecuteResult TaskResult { get; set; }

		/// <summary>
		/// The default task is Normal with an empty name; a Task must still be assigned before Run.
		/// </summary>
		public ExecuteTask()
		{
			this.TaskType = TaskType.Normal;
			this.TaskName = "";
		}

		public ExecuteTask(TaskType taskType, string taskName)
		{
			this.TaskType = taskType;
			this.TaskName = taskName;
		}

		public void Run()
		{
			if (Task == null)
			{
				// Run needs the wrapped Task assigned first; Task.Start itself throws if the task
				// was already started.
				throw new ArgumentException("Please set task first.");
			}
			Task.Start();
		}

		public void SetException(Exception e)
		{
			this.TaskException = e;
			// Any recorded exception marks the task Failed until a later success overwrites the
			// result.
			this.TaskResult = ExecuteResult.Failed;
		}
	}
}
