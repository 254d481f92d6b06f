/*
 * Disposable task queue: insert single actions or per-item batch actions (each given the item and
 * an int), tagged by TaskType and a formatted description, then call Wait.
 */
using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Pellara.Office365.SharePoint.Util
{
    public interface ITaskManager : IDisposable
    {
        void InsertTask(Action doAction, TaskType taskType, string taskDescriptionFormat, params object[] args);

        void InsertBatchTask<T>(IEnumerable<T> items, TaskType taskType, Action<T, int> doAction, string taskDescriptionFormat, params object[] args);

        void Wait();

        void SetFinishedWaitHandle(AutoResetEvent finishedEvent);

        ILog LogInstance { get; set; }

        void ChangeThreadCount();
    }
}
