using Pellara.Office365.Concurrent;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Statistics;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Pellara.Office365.Exchange.EwsApi.Extension
{
    public class ItemToStorageHandler
    {
        /// <summary>
        /// A double-checked lazy singleton. The registered dispose action clears it, so the next
        /// access builds a fresh handler with new semaphores.
        /// </summary>
        private static ItemToStorageHandler _instance = null;
        private static object _lockerInstance = new object();
        public static ItemToStorageHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockerInstance)
                    {
                        if (_instance == null)
                        {
                            _instance = new ItemToStorageHandler();
                            InitDisposeStaticObject.RegisterDisposeObjectAction(() => { _instance = null; });
                        }
                    }
                }
                return _instance;
            }
        }

        private ItemToStorageHandler() { }

        private Queue<StorageItem> _storageItemTasks = new Queue<StorageItem>();
        private object _lockerstorageItemTasks = new object();
        private static int max_item_in_queue_count = CloudConfig.Instance.IOWriterQueueCount;
        
        /// <summary>
        /// A bounded producer/consumer. mEmptySemaphore counts free slots and starts full;
        /// mFullSemaphore counts queued entries and starts at 0. The queue never holds more than
        /// IOWriterQueueCount entries, the exit marker included.
        /// </summary>
        private Semaphore mFullSemaphore = new Semaphore(0, max_item_in_queue_count);
        private Semaphore mEmptySemaphore = new Semaphore(max_item_in_queue_count, max_item_in_queue_count);
        private Thread _workerThread;
        private int _workerThreadId;

        public void StartWork()
        {
            // The buffer pool is filled before the writer thread starts and before any producer
            // can ask for a buffer.
            BufferManager.Init();
            _workerThread = new Thread(ThreadProc);
            _workerThread.Name = "WriteDataThread";
            _workerThreadId = _workerThread.ManagedThreadId;
            LogFactory.LogInstance.WriteInfo(string.Format("[ITSH] ItemToStorageHandler work thread created:{0}.", _workerThreadId));
            _workerThread.Start();
        }

        public void StopWork()
        {
            LogFactory.LogInstance.WriteInfo(string.Format("[ITSH] ItemToStorageHandler work thread {0} begin exit...", this._workerThreadId));
            // The exit marker queues behind any pending items, so those are written first. The
            // semaphores are disposed only after Join, once the thread no longer waits on them.
            AddNullStorageItem();
            _workerThread.Join();
            mFullSemaphore.Dispose();
            mEmptySemaphore.Dispose();
            LogFactory.LogInstance.WriteInfo(string.Format("[ITSH] ItemToStorageHandler work thread {0} complete exit...", this._workerThreadId));
        }

        public class StorageItem
        {
            public string CallingThreadId { get; set; }
            public IItemDataSync ItemData { get; set; }
            public MyBuffer Content { get; set; }
            public IExportItemsOper Writer { get; set; }
            public int SequenceId { get; set; }
        }

        /// <summary>
        /// Blocks while the queue is full. The wait is timed under "WaitWriteIO" and logged when it
        /// exceeds IOWriterWaitThreshold milliseconds. The writer thread hands the buffer back to
        /// BufferManager after a successful write.
        /// </summary>
        public void AddStorageItem(IExportItemsOper writer, IItemDataSync itemData, MyBuffer content, string callingThreadId, int sequenceId)
        {
            using (StopWatchTimerForIO.Timing("WaitWriteIO"))
            {
                DateTime begin = DateTime.Now;
                mEmptySemaphore.WaitOne();
                DateTime end = DateTime.Now;
                TimeSpan ts = end - begin;
                if (ts.TotalMilliseconds > CloudConfig.Instance.IOWriterWaitThreshold)
                    LogFactory.LogInstance.WriteDebug(string.Format("[ITSH] wait write item [{0}][{1}] start at {2}, end at {3}, cost {4}ms"
                        , itemData.Id, itemData.DisplayName, begin, end, ts.TotalMilliseconds));
            }

            lock (_lockerstorageItemTasks)
            {
                StorageItem si = new StorageItem();
                si.Writer = writer;
                si.ItemData = itemData;
                si.Content = content;
                si.CallingThreadId = callingThreadId;
                si.SequenceId = sequenceId;

                _storageItemTasks.Enqueue(si);
                LogFactory.LogInstance.WriteDebug(string.Format("[ITSH] new item to queue with [{0}] items -- sequenceId:{1}, bufId:{2}, bufCapacity:{3}."
                    , _storageItemTasks.Count, sequenceId, content.BufId, content.Capacity));
            }
            // Released after the enqueue, so the writer never wakes to find the entry missing.
            mFullSemaphore.Release();
        }

        private void AddNullStorageItem()
        {
            // The marker also takes a slot, so StopWork waits while the queue is full.
            mEmptySemaphore.WaitOne();
            lock (_lockerstorageItemTasks)
            {
                StorageItem si = new StorageItem();
                // A null Content together with CallingThreadId "-1" tells the writer thread to
                // exit.
                si.CallingThreadId = "-1"; ;
                si.SequenceId = 0;

                _storageItemTasks.Enqueue(si);
            }
            mFullSemaphore.Release();
        }

        public void ThreadProc()
        {
            int _threadId = Thread.CurrentThread.ManagedThreadId;
            while (true)
            {
                mFullSemaphore.WaitOne();
                StorageItem singleItem = null;
                lock (_lockerstorageItemTasks)
                {
                    if (_storageItemTasks.Count > 0)
                    {
                        singleItem = _storageItemTasks.Dequeue();
                        // The marker is tested before Content is read, because the marker has no
                        // Content.
                        if (singleItem.Content == null && singleItem.CallingThreadId == "-1")
                        {
                            LogFactory.LogInstance.WriteDebug(string.Format("[ITSH] ItemHandlerThread {0}, should exit.", _threadId));
                            return;
                        }
                        // Carries the producer's id onto this thread for the write that follows.
                        ThreadData.ParentThreadId = singleItem.CallingThreadId;
                        LogFactory.LogInstance.WriteDebug(string.Format("[ITSH] handle item from queue with [{0}] items left, item -- sequenceId:{1}, bufId:{2}, bufCapacity:{3}, contentSize:{4}, itemID:{5}."
                            , _storageItemTasks.Count, singleItem.SequenceId, singleItem.Content.BufId, singleItem.Content.Capacity, singleItem.Content.Length, singleItem.ItemData.ItemId));
                    }
                }
                // The slot is freed before the write, so producers can keep queuing while this
                // item is saved. The semaphores bound queued entries, not buffers in use.
                mEmptySemaphore.Release();
                // Empty buffers are skipped, so WriteStart and WriteComplete are not called for
                // them.
                if (singleItem.Content.Length > 0) { SaveItemToStorage(singleItem); }
            }
        }

        /// <summary>
        /// WriteComplete runs whether or not the write succeeded. Exceptions are logged and not
        /// rethrown, so the writer thread keeps running.
        /// </summary>
        private void SaveItemToStorage(StorageItem singleItem)
        {
            try
            {
                singleItem.Writer.WriteStart(singleItem.ItemData);
                singleItem.Writer.WriteBufferToStorage(singleItem.ItemData, singleItem.Content.Buffer, singleItem.Content.Length);
                BufferManager.Free(singleItem.Content);
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteException(LogLevel.ERROR, "Write item error", ex, true, false);
            }
            finally
            {
                try
                {
                    singleItem.Writer.WriteComplete(singleItem.ItemData);
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "Write item completed error", ex, true, false);
                }
            }
        }
    }
}
