/*
 * Creates task managers that run work either on an Excutor or inline, depending on
 * CloudConfig.SharePointMultiThread when each manager is built. Every factory method returns an
 * EnumSiteForTreeTaskManager; they differ only in the name passed on and, for downloads, a maximum
 * thread count. In inline mode each InsertTask or InsertBatchTask call finishes the work before
 * returning, so Wait, ChangeThreadCount and SetFinishedWaitHandle have nothing left to wait on.
 */
using Pellara.Office365.Exchange.Util.Setting;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Pellara.Office365.SharePoint.Util
{
    public class TaskManagerFactory
    {
        public static ITaskManager NewEnumSiteTreeTaskManager(int maxThreadCount, string managerDescription = "")
        {
            return new EnumSiteForTreeTaskManager(maxThreadCount, "SiteTree");
        }

        public static ITaskManager NewEnumSiteTreeTaskManager(int maxThreadCount, string name, string managerDescription)
        {
            return new EnumSiteForTreeTaskManager(maxThreadCount, name);
        }

        #region v2API

        public static ITaskManager NewBackupSiteTaskManager(int maxThreadCount, string manageDescription = "")
        {
            return new EnumSiteForTreeTaskManager(maxThreadCount, "BackupSite");
        }

        public static ITaskManager NewDownloadTaskManager(int initThreadCount, int maxDownloadThreadCount, string manageDescription = "")
        {
            // Only this method passes a maximum thread count; the others leave it at the default
            // of 0.
            return new EnumSiteForTreeTaskManager(initThreadCount, "DownloadUpload", maxDownloadThreadCount);
        }

        #endregion
    }

    public class EnumSiteForTreeTaskManager : ITaskManager, IDisposable
    {
        public EnumSiteForTreeTaskManager(int initThreadCount, string name, int maxThreadCount = 0)
        {
            // The setting is read once per manager, so changing it affects only managers created
            // afterwards.
            if (CloudConfig.Instance.SharePointMultiThread)
            {
                this._excutor = new Excutor(initThreadCount, name, maxThreadCount);
            }
        }

        private readonly Excutor _excutor;

        public void Dispose()
        {
            if (this._excutor != null)
            {
                this._excutor.Dispose();
            }
        }

        #region ITaskManager Members

        public Pellara.Office365.Log.ILog LogInstance { get; set; }

        /// <summary>
        /// do action new created thread(in thread pool) for each item.
        /// </summary>
        /// <param name="items">items</param>
        /// <param name="doAction">do action with index</param>
        /// <param name="taskDescriptionFormat">Description for each task.No full path file name to do action will give to each thread</param>
        /// <param name="args">arguments for description format.</param>
        public void InsertBatchTask<T>(IEnumerable<T> items, TaskType taskType, Action<T, int> doAction, string taskDescriptionFormat, params object[] args)
        {
            int index = 0;
            foreach (T item in items)
            {
                // Without an executor, items run one at a time on the caller's thread in
                // enumeration order.
                if (_excutor != null)
                {
                    // Copying the index into a local gives each queued closure its own value,
                    // whereas capturing index itself would let every closure see its final count;
                    // three items get 0, 1 and 2.
                    int currentIndex = index++;
                    // Every task gets the same description, formatted from taskDescriptionFormat
                    // and args rather than from the item.
                    _excutor.InsertTask(() => doAction(item, currentIndex), taskType, string.Format(taskDescriptionFormat, args));
                }
                else
                {
                    doAction(item, index++);
                }
            }
        }

        /// <summary>
        /// do action
        /// </summary>
        /// <param name="doAction">do action</param>
        /// <param name="taskDescriptionFormat">Description for each task.No full path file name to do action will give to each thread</param>
        /// <param name="args">arguments for description format.</param>
        public void InsertTask(Action doAction, TaskType taskType, string taskDescriptionFormat, params object[] args)
        {
            // The description is logged before dispatch in both modes.
            Pellara.Office365.Log.LogFactory.LogInstance.WriteProg(string.Format(taskDescriptionFormat, args));
            if (_excutor != null)
            {
                _excutor.InsertTask(doAction, taskType, string.Format(taskDescriptionFormat, args));
            }
            else
            {
                doAction();
            }
        }

        public void Wait()
        {
            if (this._excutor != null)
            {
                // Blocks until the queued tasks finish; in inline mode it returns at once because
                // the work has already run.
                this._excutor.WaitTaskFinishedAndNotExist();
            }
        }

        public void SetFinishedWaitHandle(AutoResetEvent finishedEvent)
        {
            if (_excutor != null)
            {
                _excutor.SetFinishedEventAndIfFinishedThenQuit(finishedEvent);
            }
            else
            {
                // Inline work has already finished, so the event is signalled at once; a null
                // event is tolerated.
                finishedEvent?.Set();
            }
        }

        public void ChangeThreadCount()
        {
            if (_excutor != null)
            {
                _excutor.ChangeThreadCount();
            }
        }

        #endregion ITaskManager Members
    }
}
