/*
 * Collects progress events from a SharePoint backup and restore job, writes them to the log, and
 * turns selected ones into ProgressParam messages for one callback supplied at start-up. Only one
 * thread may call that callback directly: EnqueueQueue hands messages from other threads to a
 * queue and signals an event, and the thread running WaitJobFinished empties that queue until both
 * the list task and the download task report that they are done. A single instance lives in the
 * static Instance field, created by InitProgressManager, while static counters for finished lists,
 * downloaded files and transferred bytes are shared by the whole job and reset together. A nested
 * tracker follows the files of each list item so that each download result can be folded into a
 * per-item completion status.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Manager;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Pellara.Office365.SharePoint.Util
{
    /// <summary>
    /// Its constructor is private, so InitProgressManager is the only way an instance is made. The
    /// public methods fall into three groups: ones that only write to the log, ones that also send
    /// a progress message through EnqueueQueue, and file-download ones that also update
    /// ListItemFileProgressManager.
    /// </summary>
    public class ProgressManager : IDisposable
    {
        /// <summary>
        /// EnqueueQueue sets this each time a worker thread queues a message. As an AutoResetEvent,
        /// several Set calls made before one wait collapse into a single wake-up, so
        /// WaitJobFinished empties the whole queue on every wake.
        /// </summary>
        private readonly AutoResetEvent _eventForCom = new AutoResetEvent(false);
        /// <summary>
        /// Wait set for WaitJobFinished: slot 0 is the message event, slot 1 the list-finished
        /// event and slot 2 the download-finished event. The slot order decides which index WaitAny
        /// reports and which branch handles it.
        /// </summary>
        private AutoResetEvent[] _eventWaiting = new AutoResetEvent[3];
        /// <summary>
        /// Guards comParamQueue between the worker threads that enqueue and the waiting thread that
        /// dequeues.
        /// </summary>
        private LockObject _comEventLock = new LockObject();
        /// <summary>
        /// Remembers which of the two finish events has fired, so that WaitJobFinished returns only
        /// after both.
        /// </summary>
        private JobFinished _isJobFinished = new JobFinished();
        private ILog m_Log;
        /// <summary>
        /// Static lock used when Instance is created or cleared and when the static counters are
        /// reset.
        /// </summary>
        private static LockObject _lock = new LockObject();
        /// <summary>
        /// Number of lists finished so far, counting successes and failures. Both ListEnumEnd and
        /// ListEnumFailed raise it with Interlocked, so list workers running in parallel do not
        /// lose counts.
        /// </summary>
        private static int _BackupListCurrentCount = 0;
        /// <summary>
        /// Number of files the download phase expects. SetDownloadFileTotalCount sets it, and in
        /// this class it is read only for the "[index/total]" log lines.
        /// </summary>
        public static int _DownloadFileTotalCount = 0;
        /// <summary>
        /// Number of files downloaded successfully so far. FileDownloadFailed does not raise it.
        /// </summary>
        private static int _DownloadFileCurrentCount = 0;
        /// <summary>
        /// Sum of fileLength over successful downloads, read through GetTotalFileTransferDataSize.
        /// </summary>
        private static long m_TotalFileTransferDataSize = 0;
        /// <summary>
        /// Receives every message. It runs on the main thread, either at once or when
        /// WaitJobFinished empties the queue.
        /// </summary>
        Action<ProgressParam> m_action;
        /// <summary>
        /// Managed thread id of the one thread allowed to call m_action directly. Messages from any
        /// other thread are delivered only when WaitJobFinished empties the queue.
        /// </summary>
        private int MainThreadId;
        /// <summary>
        /// List total stored by SiteCollectionSetListTotalCount and used as the denominator in the
        /// ListEnum log lines. It stays 0 until that method runs.
        /// </summary>
        private int _listCount;

        /// <summary>
        /// Returns the byte total that FileDownloadSuccess adds to. CatalogCopySuccess reports
        /// sizes to the consumer but does not add them here.
        /// </summary>
        public static long GetTotalFileTransferDataSize()
        {
            return m_TotalFileTransferDataSize;
        }

        /// <summary>
        /// Clears the singleton and all static counters under _lock, so the next batch starts from
        /// zero and the next InitProgressManager call builds a fresh instance. It does not dispose
        /// the previous instance and leaves ListItemFileProgressManager.Instance as it is.
        /// </summary>
        public static void CleanupBatchValues()
        {
            lock (_lock)
            {
                if (Instance != null)
                {
                    Instance = null;
                }
                _BackupListCurrentCount = 0;
                _DownloadFileCurrentCount = 0;
                _DownloadFileTotalCount = 0;
                m_TotalFileTransferDataSize = 0;
            }
        }

        /// <summary>
        /// Creates the singleton with double-checked locking. The outer null test skips the lock
        /// once an instance exists, and the inner test stops two racing callers from both creating
        /// one. A call made while Instance is set is ignored, so the first caller's action and
        /// thread id stay in effect. It also registers a reset action that clears the same statics
        /// as CleanupBatchValues and, in addition, swaps in an empty per-item file tracker.
        /// </summary>
        public static void InitProgressManager(Action<ProgressParam> actLogAction, int mainThreadId)
        {
            if (Instance == null)
            {
                lock (_lock)
                {
                    if (Instance == null)
                    {
                        // The closure refers only to statics and not to the instance made below,
                        // so it acts on whatever is current at the time it runs.
                        InitDisposeStaticObject.RegisterDisposeObjectAction(() =>
                        {
                            ProgressManager.Instance = null;
                            ProgressManager._BackupListCurrentCount = 0;
                            ProgressManager._DownloadFileCurrentCount = 0;
                            ProgressManager._DownloadFileTotalCount = 0;
                            ProgressManager.m_TotalFileTransferDataSize = 0;

                            // A fresh tracker drops every list item still waiting for downloads.
                            // Without it, keys left over from a previous job would make
                            // SetListItemFileCount throw on Dictionary.Add when the same item is
                            // registered again.
                            ListItemFileProgressManager.Instance = new ListItemFileProgressManager();
                        });
                        Instance = new ProgressManager(actLogAction, mainThreadId);
                        DisposeManager.RegisterInstance(Instance);
                    }
                }
            }
        }

        /// <summary>
        /// Public and writable. InitProgressManager sets it, and CleanupBatchValues, Dispose and
        /// the registered reset action set it back to null, so it can be null between batches.
        /// </summary>
        public static ProgressManager Instance = null;

        /// <summary>
        /// Releases the wait handles and clears the shared statics. After WaitJobFinished has run,
        /// slot 0 of _eventWaiting is _eventForCom itself and slots 1 and 2 hold the caller's
        /// events, so those caller-supplied events are disposed here as well. Disposing
        /// _eventForCom a second time is harmless for a WaitHandle. The queue, flag holder and lock
        /// are set to null, so no method that queues or waits may run on this object afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_eventForCom != null)
            {
                _eventForCom.Dispose();
            }

            if (null != _eventWaiting)
            {
                for (int i = 0; i < _eventWaiting.Length; i++)
                {
                    if (_eventWaiting[i] != null)
                    {
                        _eventWaiting[i].Dispose();
                    }
                }
            }

            if (comParamQueue != null)
            {
                comParamQueue = null;
            }

            if (_isJobFinished != null)
            {
                _isJobFinished = null;
            }

            if (_comEventLock != null)
            {
                _comEventLock = null;
            }

            if (Instance != null)
            {
                Instance = null;
            }

            _BackupListCurrentCount = 0;
            _DownloadFileCurrentCount = 0;
            _DownloadFileTotalCount = 0;
            m_TotalFileTransferDataSize = 0;
        }

        /// <summary>
        /// Main-thread loop that delivers queued messages and blocks until both background tasks
        /// have finished. Both event arguments must be non-null, because WaitHandle.WaitAny rejects
        /// null entries. listBackupFinished runs each time the list event fires, before the finish
        /// bookkeeping.
        /// </summary>
        public void WaitJobFinished(AutoResetEvent downloadTaskManagerFinishedEvent, AutoResetEvent listTaskManagerFinishedEvent, Action listBackupFinished)
        {
            _eventWaiting[0] = _eventForCom;
            _eventWaiting[1] = listTaskManagerFinishedEvent;
            _eventWaiting[2] = downloadTaskManagerFinishedEvent;
            while (true)
            {
                // The one-second timeout only returns control to the loop, which then waits again.
                // When several events are set at once, WaitAny reports the lowest index, so
                // pending messages in slot 0 are handled before a finish event is.
                int eventOrder = WaitHandle.WaitAny(_eventWaiting, 1000);
                if (WaitHandle.WaitTimeout == eventOrder)
                {
                    continue;
                }
                if (0 == eventOrder)
                {
                    // Empties the whole queue, since one signal may stand for many enqueued
                    // messages. Dequeuing shares _comEventLock with EnqueueQueue because Queue<T>
                    // is not thread-safe. m_action also runs inside that lock, so a worker trying
                    // to enqueue waits while the callback is working.
                    using (_comEventLock.LockWhile(() =>
                    {
                        while (comParamQueue.Count > 0)
                        {
                            if (m_action != null)
                            {
                                m_action(comParamQueue.Dequeue());
                            }
                        }
                    }))
                    { }
                    continue;
                }
                // Trace: if the download event fired first, SetDownloadFinished returned false and
                // the loop went on. Now SetListFinished sees the download flag set and returns
                // true, so the method returns. When the events come in the other order, the
                // download branch is the one that returns.
                if (1 == eventOrder)
                {
                    listBackupFinished();
                    if (_isJobFinished.SetListFinished())
                    {
                        return;
                    }
                    continue;
                }
                if (2 == eventOrder)
                {
                    if (_isJobFinished.SetDownloadFinished())
                    {
                        return;
                    }
                    continue;
                }
                // Reached only if WaitAny returns something other than the timeout value or an
                // index from 0 to 2. Apart from the two returns above, this is the loop's only way
                // out.
                break;
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Two-flag latch. Each setter marks its own side and reports whether the other side is
        /// already marked. Both steps happen inside one lock, so only the later of the two marks
        /// gets true.
        /// </summary>
        private class JobFinished
        {
            private bool _isListFinished;
            private bool _isDownloadFinished;
            private readonly LockObject _obj = new LockObject();

            public bool SetListFinished()
            {
                lock (_obj)
                {
                    _isListFinished = true;
                    return _isDownloadFinished;
                }
            }

            public bool SetDownloadFinished()
            {
                lock (_obj)
                {
                    _isDownloadFinished = true;
                    return _isListFinished;
                }
            }
        }

        /// <summary>
        /// Messages from worker threads waiting for delivery. EnqueueQueue fills it, and in this
        /// class only WaitJobFinished empties it.
        /// </summary>
        private Queue<ProgressParam> comParamQueue = new Queue<ProgressParam>();

        /// <summary>
        /// The single path by which every message reaches m_action. It overwrites m_topic with the
        /// job-command topic, so the null topic each caller sets never reaches the consumer. On the
        /// main thread the callback runs at once, in call order. On any other thread the message is
        /// queued, _eventForCom is set, and delivery waits for WaitJobFinished.
        /// </summary>
        private void EnqueueQueue(ProgressParam progressParam)
        {
            progressParam.m_topic = SPConstants.Topic_JobCommand;
            //write log into the queue that waiting for showing log , and need a event and raise the thread of doing activity log
            if (MainThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                if (m_action != null)
                {
                    m_action(progressParam);
                }
            }
            else
            {
                using (_comEventLock.LockWhile(() =>
                 {
                     comParamQueue.Enqueue(progressParam);
                     _eventForCom.Set();
                 }))
                { }
            }
        }

        /// <summary>
        /// Reached only through InitProgressManager. It fetches the logger from LogFactory once,
        /// for all later log writes.
        /// </summary>
        private ProgressManager(Action<ProgressParam> action, int mainThreadId)
        {
            m_Log = LogFactory.LogInstance;
            m_action = action;
            MainThreadId = mainThreadId;
        }

        #region general
        /// <summary>
        /// Logs the start and sends the begin-list-count key with no value.
        /// </summary>
        public void SiteCollectionStart(UriEx uri)
        {
            m_Log.WriteInfo(string.Format("SiteCollection Start uri:{0}", uri));
            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BeginCalcListCount,
                m_value = null
            };

            EnqueueQueue(progressParam);

        }



        /// <summary>
        /// Tells the consumer that site backup has ended. The message carries no counts.
        /// </summary>
        public void BackupSiteEnd()
        {
            m_Log.WriteInfo(string.Format("SharePoint Site Backup End"));
            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BackupSitesEnd,
                m_value = null
            };

            EnqueueQueue(progressParam);
        }



        /// <summary>
        /// Only logs. None of the counts is sent to the consumer.
        /// </summary>
        public void SiteCollectionEnd(UriEx uri, int backupListTotalCount, int backupListSuccessCount, int backupListFailedCount)
        {
            string msg = string.Format("SiteCollection End, uri:{0}, backupListTotalCount:{1}, backupListSuccessCount:{2}, backupListFailedCount:{3}",
                uri, backupListTotalCount, backupListSuccessCount, backupListFailedCount);
            m_Log.WriteInfo(msg);
        }

        /// <summary>
        /// Sends the failure under the failed-site warning key as tab-separated
        /// "uri&lt;TAB&gt;message". For example, an exception whose message is "Timeout" gives
        /// "&lt;uri&gt;\tTimeout". The message goes out before the info and error log lines are
        /// written.
        /// </summary>
        public void SiteCollectionFailed(UriEx uri, int backupListTotalCount, int backupListSuccessCount, int backupListFailedCount, Exception e)
        {
            string msg = string.Format("SiteCollection Failed, uri:{0}, backupListTotalCount:{1}, backupListSuccessCount:{2}, backupListFailedCount:{3}",
                 uri, backupListTotalCount, backupListSuccessCount, backupListFailedCount);
            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_FailedToBackupSite,
                m_value = string.Format("{0}\t{1}", uri, e.Message)
            };
            EnqueueQueue(progressParam);
            m_Log.WriteInfo(msg);
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }

        /// <summary>
        /// The build and filter steps below are written to the log only, and no progress message is
        /// sent for them.
        /// </summary>
        public void SiteCollectionBuildTreeStart(UriEx uri)
        {
            m_Log.WriteInfo(string.Format("SiteCollectionBuildTree Start uri:{0}", uri));
        }

        public void SiteCollectionBuildTreeEnd(UriEx uri, int totalTreeItemCount)
        {
            m_Log.WriteInfo(string.Format("SiteCollectionBuildTree End uri:{0} , count:{1}", uri, totalTreeItemCount));
        }

        public void SiteCollectionFilterTreeStart(UriEx uri, int selectedItemsCount)
        {
            m_Log.WriteInfo(string.Format("SiteCollectionFilterTree Start uri:{0} , selectedItemsCount:{1}", uri, selectedItemsCount));
        }

        public void SiteCollectionFilterTreeEnd(UriEx uri, int selectedItemsCount)
        {
            m_Log.WriteInfo(string.Format("SiteCollectionFilterTree End uri:{0} , selectedItemsCount:{1}", uri, selectedItemsCount));
        }


        /// <summary>
        /// Sends three messages in a fixed order: the current total list count, the backup-list
        /// marker with no value, and the same count again under the backup-list-total key. It then
        /// stores the count for the ListEnum log lines. For example, listCount 12 sends the values
        /// "12", null and "12".
        /// </summary>
        public void SiteCollectionSetListTotalCount(UriEx uri, int listCount)
        {
            m_Log.WriteInfo(string.Format("SiteCollectionSetListTotalCount uri:{0} , listCount:{1}", uri, listCount));
            var totalCountParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_CurrentTotalListCount,
                m_value = listCount.ToString()
            };
            EnqueueQueue(totalCountParam);

            var currentCountParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BackupList,
                m_value = null
            };
            EnqueueQueue(currentCountParam);

            var listCountParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BackupListTotalCount,
                m_value = listCount.ToString()
            };
            EnqueueQueue(listCountParam);

            _listCount = listCount;
        }
        #endregion

        #region file download
        /// <summary>
        /// Marks the start of the download phase for the consumer. The message carries no value.
        /// </summary>
        public void FileDownloadPhaseStart()
        {
            m_Log.WriteInfo(string.Format("FileDownloadPhaseStart"));

            var totalCountParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_DownloadFile,
                m_value = null
            };
            EnqueueQueue(totalCountParam);
        }

        /// <summary>
        /// Interlocked.Exchange stores the total so that readers using CompareExchange see either
        /// the whole old value or the whole new one. The same number is then sent to the consumer
        /// as text.
        /// </summary>
        public void SetDownloadFileTotalCount(int fileTotalCount)
        {
            Interlocked.Exchange(ref _DownloadFileTotalCount, fileTotalCount);


            var totalCountParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_DownloadFileTotalCount,
                m_value = fileTotalCount.ToString()
            };
            EnqueueQueue(totalCountParam);
        }

        /// <summary>
        /// Tracks file downloads for each list item, keyed by "listId_listItemId" text. Each entry
        /// has its own lock object, so updates for different items do not block each other, while
        /// the two dictionaries are guarded by locking _listLock. An entry exists from
        /// SetListItemFileCount until FileDownloadEnd returns a status carrying the Complete bits.
        /// </summary>
        private class ListItemFileProgressManager
        {
            private Dictionary<string/*List_ListItem*/, Object> _listLock = new Dictionary<string, Object>();
            private Dictionary<string/*List_ListItem*/, FileProgress> _listItemFileProgress = new Dictionary<string, FileProgress>();
            /// <summary>
            /// For example, item 7 of a list gives "&lt;listId&gt;_7". The Guid's fixed text form
            /// keeps the keys of different lists apart.
            /// </summary>
            private string GetKey(Guid listId, int listItemId)
            {
                return string.Format("{0}_{1}", listId, listItemId);
            }
            /// <summary>
            /// Registers how many files an item declares. An item with zero files gets no entry, so
            /// later VerifyListItemFileCount calls return early for it, and FileDownloadEnd must
            /// not be called for it, because its dictionary indexer would throw
            /// KeyNotFoundException. Registering the same key again before it completes throws
            /// ArgumentException from Dictionary.Add.
            /// </summary>
            public void SetListItemFileCount(Guid listId, int listItemId, int fileCount)
            {
                // No files associated with ListItem
                if (fileCount == 0)
                {
                    return;
                }
                string key = GetKey(listId, listItemId);

                lock (_listLock)
                {
                    var temp = new Object();
                    _listLock.Add(key, temp);
                    FileProgress listFileProgress = new FileProgress();
                    listFileProgress.SetFileTotaCount(fileCount);

                    _listItemFileProgress.Add(key, listFileProgress);
                }
            }
            /// <summary>
            /// Adds the files actually found to the item's confirmed count, and does nothing for an
            /// unregistered key. The dictionary lock is held only for the lookup. The count itself
            /// is updated under the item's own lock, the same lock FileDownloadEnd uses.
            /// </summary>
            public void VerifyListItemFileCount(Guid listId, int listItemId, int fileCount, bool isEnd)
            {
                Object lockobj = null;
                string key = GetKey(listId, listItemId);
                FileProgress listFileProgress = null;
                lock (_listLock)
                {
                    //DO not need add 
                    if (!_listLock.TryGetValue(key, out lockobj))
                    {
                        return;
                    }
                    listFileProgress = _listItemFileProgress[GetKey(listId, listItemId)];
                }
                lock (lockobj)
                {
                    listFileProgress.AddFileActualCount(fileCount, isEnd);
                }
            }
            /// <summary>
            /// Records one finished file for an item, whether it succeeded, failed or was skipped,
            /// and returns the resulting status. The key must be registered, or the indexer throws
            /// KeyNotFoundException.
            /// </summary>
            public CompleteStatus FileDownloadEnd(Guid listId, int listItemId, bool isSuccess, bool isSkip)
            {
                Object lockobj;
                string key = GetKey(listId, listItemId);
                FileProgress listFileProgress;
                CompleteStatus cStatus;
                lock (_listLock)
                {
                    lockobj = _listLock[key];
                    listFileProgress = _listItemFileProgress[key];
                }

                lock (lockobj)
                {
                    cStatus = listFileProgress.FileComplete(1, isSuccess, isSkip);
                }
                // When the status includes every bit of CompleteStatus.Complete, the entry is
                // removed in a second lock section. That makes this the last call allowed for the
                // key until it is registered again.
                if ((cStatus & CompleteStatus.Complete) == CompleteStatus.Complete)
                {
                    lock (_listLock)
                    {
                        _listLock.Remove(key);
                        _listItemFileProgress.Remove(key);
                    }
                }

                return cStatus;
            }
            /// <summary>
            /// Static tracker shared by all ProgressManager methods. The reset action registered in
            /// InitProgressManager replaces it with an empty one.
            /// </summary>
            public static ListItemFileProgressManager Instance = new ListItemFileProgressManager();

            /// <summary>
            /// Counts for one item. FileTotalCount is the declared count, FileActualTotalCount the
            /// count confirmed through AddFileActualCount, and Progress the number of files
            /// reported as finished. Callers hold the item's lock around every method.
            /// </summary>
            private class FileProgress
            {
                public int FileTotalCount
                {
                    get;
                    private set;
                }

                public int FileActualTotalCount
                {
                    get;
                    private set;
                }
                private int Progress
                {
                    get;
                    set;
                }
                private bool IsSuccess
                {
                    get;
                    set;
                }
                private bool IsSkip
                {
                    get;
                    set;
                }
                /// <summary>
                /// An item starts as successful and not skipped, so an item that receives only
                /// successes completes as CompleteSuccess.
                /// </summary>
                public FileProgress()
                {
                    IsSuccess = true;
                    IsSkip = false;
                    FileTotalCount = 0;
                    FileActualTotalCount = 0;
                    Progress = 0;
                }
                public void SetFileTotaCount(int totalCount)
                {
                    FileTotalCount = totalCount;
                }
                /// <summary>
                /// Returns true only on the call marked as the end, and only when the confirmed
                /// total matches the declared one. For example, with 4 declared, the calls (2,
                /// false) and then (2, true) return false and then true.
                /// </summary>
                public bool AddFileActualCount(int fileCount, bool end)
                {
                    FileActualTotalCount += fileCount;

                    return (end && (FileTotalCount == FileActualTotalCount));
                }
                /// <summary>
                /// Adds the finished count and records a skip or a failure. A skip sets IsSkip but
                /// leaves IsSuccess as it was, and neither flag ever goes back. For example, with 3
                /// confirmed, the calls success, skip, success make the third call return
                /// CompleteSuccessWithSkip; had one of them failed, CompleteFailed. Until the count
                /// matches, the result is None.
                /// </summary>
                public CompleteStatus FileComplete(int downloading, bool isSuccess, bool isSkip)
                {
                    Progress += downloading;
                    if (isSkip)
                    {
                        IsSkip = true;
                    }
                    else if (!isSuccess)
                    {
                        IsSuccess = false;
                    }
                    // Compares against the confirmed count, not the declared FileTotalCount, so
                    // completion follows the files actually found. While the confirmed count is
                    // still 0, a Progress of 1 or more never matches it.
                    if (Progress == FileActualTotalCount)
                    {
                        if (IsSkip)
                        {
                            if (IsSuccess)
                            {
                                return CompleteStatus.CompleteSuccessWithSkip;
                            }
                            else
                            {
                                return CompleteStatus.CompleteFailed;
                            }
                        }
                        else
                        {
                            if (IsSuccess)
                            {
                                return CompleteStatus.CompleteSuccess;
                            }
                            else
                            {
                                return CompleteStatus.CompleteFailed;
                            }
                        }

                    }
                    return CompleteStatus.None;
                }
            }
        }

        /// <summary>
        /// Forwards to the shared tracker. A fileCount of 0 creates no entry for the item.
        /// </summary>
        public void ListItemFileDownloadingStart(Guid listId, int listItemId, int fileCount)
        {
            ListItemFileProgressManager.Instance.SetListItemFileCount(listId, listItemId, fileCount);
        }
        /// <summary>
        /// Forwards to the shared tracker so that the item's confirmed file count grows.
        /// </summary>
        public void VerifyListItemFileCount(Guid listId, int listItemId, int fileCount, bool isEnd)
        {
            ListItemFileProgressManager.Instance.VerifyListItemFileCount(listId, listItemId, fileCount, isEnd);
        }

        /// <summary>
        /// CompareExchange with 0 and 0 is an atomic read: it writes 0 only when the value is
        /// already 0, so the total never changes. index is whatever the caller passes, 0 by
        /// default.
        /// </summary>
        public void FileDownloadStart(string fileName, int index = 0)
        {
            int count = Interlocked.CompareExchange(ref _DownloadFileTotalCount, 0, 0);
            m_Log.WriteInfo(string.Format("FileDownload [{0}/{1}] Start, {2}", index, count, fileName));
        }

        /// <param name="fileLength">the size of original FILE from Office 365</param>
        /// <param name="fileSize">the size of file stream in memory</param>
        public CompleteStatus FileDownloadSuccess(Guid listId, int listItemId, string fileName, string versionLabel, long fileLength, int fileSize, int index = 0)
        {
            // Logs, raises the success counter, sends the new count and this file's fileLength as
            // two messages, adds fileLength to the byte total, and then closes the file in the
            // item tracker. The size message carries this one file's length, not the running sum.
            // For example, the third success of 2048 bytes sends "3" and "2048".
            var totalFileCount = Interlocked.CompareExchange(ref _DownloadFileTotalCount, 0, 0);

            m_Log.WriteInfo(string.Format("FileDownload [{0}/{1}] Success, FileName:{2}, Version:{3}, FileLength:{4}, FileSize:{5}",
                index, totalFileCount, fileName, versionLabel, fileLength, fileSize));

            // Increment returns the new value, so two threads finishing at the same time get
            // different numbers, such as 4 and 5, for their messages.
            var downloadCurCount = Interlocked.Increment(ref _DownloadFileCurrentCount);
            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_DownloadFileCurrentCount,
                m_value = downloadCurCount.ToString()
            };
            EnqueueQueue(progressParam);
            var sizeParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_TransferDataSize,
                m_value = fileLength.ToString()
            };
            EnqueueQueue(sizeParam);

            Interlocked.Add(ref m_TotalFileTransferDataSize, fileLength);
            // The item must have been registered through ListItemFileDownloadingStart with a
            // non-zero count.
            CompleteStatus rtn = ListItemFileProgressManager.Instance.FileDownloadEnd(listId, listItemId, true, false);

            // for test , we will cancel the task when 5 files have already been downloaded
            if (CloudConfig.Instance.EnableCanceleJob && downloadCurCount > 5)
            {
                ExceptionHandlerFactory.Instance.CancelTask();
            }
            return rtn;
        }

        /// <summary>
        /// Reports the copied bytes to the consumer only. m_TotalFileTransferDataSize and the file
        /// counters stay unchanged.
        /// </summary>
        public void CatalogCopySuccess(long fileLength)
        {

            var sizeParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_TransferDataSize,
                m_value = fileLength.ToString()
            };
            EnqueueQueue(sizeParam);

        }


        /// <summary>
        /// The log wording tells a cancellation apart from other failures, and e must be non-null
        /// because e.Message is read in both branches. A file-not-found error counts as a skip, so
        /// the item can still complete as success-with-skip. Every failure is recorded in
        /// FailedInformation, and the success counter is not raised.
        /// </summary>
        public CompleteStatus FileDownloadFailed(Guid webId, string webUrl, Guid listId, string listTitle, int listItemId, string listItemDisplayName, string fileUrl, string fileName, string version, Exception e, int index = 0)
        {
            int fileTotalCount = Interlocked.CompareExchange(ref _DownloadFileTotalCount, 0, 0);
            if (e is OperationCanceledException)
            {
                m_Log.WriteInfo(string.Format("FileDownload [{0}/{1}] Canceled, FileName:{2}, errorMsg:{3}",
                    index, fileTotalCount, fileName, e.Message));
            }
            else
            {
                m_Log.WriteInfo(string.Format("FileDownload [{0}/{1}] Failed, FileName:{2}, errorMsg:{3}",
                    index, fileTotalCount, fileName, e.Message));
            }

            bool isSkip = ExceptionHandlerFactory.Instance.IsFileNotFound(e);


            // for list item files
            FailedInformation.Instance.AddFailedListItemFile(webId, webUrl, listId, listTitle, listItemId, listItemDisplayName, fileUrl, fileName, version, e);
            return ListItemFileProgressManager.Instance.FileDownloadEnd(listId, listItemId, false, isSkip);
        }

        #endregion

        #region library
        /// <summary>
        /// Only logs. The web count is not sent to the consumer.
        /// </summary>
        public void SiteCollectionSetSiteTotalCount(UriEx uri, int webCount)
        {
            m_Log.WriteInfo(string.Format("SiteCollectionSetSiteTotalCount uri:{0} , webCount:{1}", uri, webCount));
        }

        /// <summary>
        /// Only logs. parentWeb is not used here.
        /// </summary>
        public void SiteStart(UriEx uri, IArcWeb parentWeb)
        {
            m_Log.WriteInfo(string.Format("Site Start, uri:{0}", uri));
        }
        public void SiteEnd(UriEx uri, IArcWeb parentWeb, IArcWeb currentWeb)
        {
            string msg = string.Format("Site End, uri:{0}", uri);
            m_Log.WriteInfo(msg);
        }
        /// <summary>
        /// Sends "uri&lt;TAB&gt;message" as a failed-site warning and logs the error. A failed-web
        /// entry is added only when currentWeb and its Title are known; otherwise a log line says
        /// that no entry was added.
        /// </summary>
        public void SiteFailed(UriEx uri, IArcWeb parentWeb, IArcWeb currentWeb, Exception e)
        {
            string msg = string.Format("Site Failed, uri:{0}", uri);
            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_FailedToBackupSite,
                m_value = string.Format("{0}\t{1}", uri, e.Message)
            };
            EnqueueQueue(progressParam);
            m_Log.WriteInfo(msg);
            m_Log.WriteException(LogLevel.Error, msg, e, true);


            if (currentWeb != null && currentWeb.Title != null)
            {
                // for site
                FailedInformation.Instance.AddFailedWeb(uri, currentWeb.Id, currentWeb.Title, e.Message);
            }
            else
            {
                m_Log.WriteInfo(string.Format("currentWeb is null, failed to add the failed information entry for site uri {0}", uri));
            }
        }
        /// <summary>
        /// Sends "uri&lt;TAB&gt;webId" as a skipped-web warning, so currentWeb must be non-null.
        /// </summary>
        public void WebSkipped(UriEx uri, IArcWeb currentWeb)
        {
            m_Log.WriteInfo(string.Format("Web Skipped, uri:{0}", uri));
            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_SkippedToBackupWeb,
                m_value = string.Format("{0}\t{1}", uri, currentWeb.Id)
            };
            EnqueueQueue(progressParam);
        }
        #endregion

        #region list

        /// <summary>
        /// The log line puts the title before the web URL through the format indexes. The message
        /// value is "title&lt;TAB&gt;webUrl&lt;TAB&gt;listId".
        /// </summary>
        public void ListSkipped(string listTitle, IArcWeb parentWeb, IArcList currentList)
        {
            m_Log.WriteInfo(string.Format("List [{1}] Skipped web:{0}", parentWeb.Url, listTitle));

            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_SkippedToBackupList,
                m_value = string.Format("{0}\t{1}\t{2}", listTitle, parentWeb.Url, currentList.Id)
            };
            EnqueueQueue(progressParam);
        }

        /// <summary>
        /// The last field is built in two steps: the web id is appended to the format text, and
        /// string.Format then fills {0} with the job id. For example, job 42 gives
        /// "SP365_Backup_42_Skipped_files_&lt;webId&gt;". A Guid's default text has no braces, so
        /// it does not disturb the format. The message value is
        /// "count&lt;TAB&gt;uri&lt;TAB&gt;name".
        /// </summary>
        public void FilesSkipped(UriEx uri, Guid WebId, long skipped_count)
        {
            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_SkippedFilesInBackupWeb,
                m_value = string.Format("{0}\t{1}\t{2}", skipped_count, uri, string.Format("SP365_Backup_{0}_Skipped_files_" + WebId, ThreadData.JobId))
            };
            EnqueueQueue(progressParam);
        }

        /// <summary>
        /// The load, do and enumerate steps below are written to the log only, unless a method also
        /// builds a ProgressParam.
        /// </summary>
        public void SiteLoadStart(UriEx uri)
        {
            m_Log.WriteInfo(string.Format("SiteLoad Start uri:{0}", uri));
        }
        public void SiteLoadEnd(UriEx uri, IArcWeb web)
        {
            string msg = string.Format("SiteLoad End, uri:{0}", uri);
            m_Log.WriteInfo(msg);
        }
        public void SiteLoadFailed(UriEx uri, IArcWeb web, Exception e)
        {
            string msg = string.Format("SiteLoad Failed, uri:{0}", uri);
            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_FailedToBackupSite,
                m_value = string.Format("{0}\t{1}", uri, e.Message)
            };
            EnqueueQueue(progressParam);
            m_Log.WriteInfo(msg);
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }

        public void SiteDoStart(IArcWeb web, bool isRootWeb, SelectType selectType)
        {
            m_Log.WriteInfo(string.Format("SiteDo Start web.Url:{0} , isRootWeb:{1}", web.Url, isRootWeb));
        }
        public void SiteDoEnd(IArcWeb web, bool isRootWeb, SelectType selectType)
        {
            string msg = string.Format("SiteDo End, web.Url:{0} , isRootWeb:{1}", web.Url, isRootWeb);
            m_Log.WriteInfo(msg);
        }

        public void SiteDoFailed(IArcWeb web, bool isRootWeb, SelectType selectType, Exception e)
        {
            string msg = string.Format("SiteDo Failed, web.Url:{0} , isRootWeb:{1}", web.Url, isRootWeb);
            m_Log.WriteInfo(msg);
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }


        public void EnumSubWebsFailed(IArcWeb web, IArcWeb parentWeb, Exception e)
        {
            string msg = string.Format("EnumSubWebs Failed, web.Url:{0}", web.Url);
            m_Log.WriteInfo(msg);
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }


        public void SiteLoadSubWebsStart(UriEx uri, IArcWeb parentWeb, SelectType selectType)
        {
            m_Log.WriteInfo(string.Format("SiteLoadSubWebs Start site:{0} , parentSite:{1}", uri, parentWeb.Url));
        }

        /// <summary>
        /// Logs each sub web URL. A null sequence is allowed and simply skipped.
        /// </summary>
        public void SiteLoadSubWebsEnd(UriEx uri, IArcWeb parentWeb, SelectType selectType, IEnumerable<IArcWeb> subWebs)
        {
            string msg = string.Format("SiteLoadSubWebs End, site:{0} , parentSite:{1}", uri, parentWeb.Url);
            m_Log.WriteInfo(msg);
            if (subWebs != null)
            {
                foreach (var subWeb in subWebs)
                {
                    m_Log.WriteInfo(string.Format("Sub webs:{0}", subWeb.Url));
                }
            }
        }

        /// <summary>
        /// Besides logging the sub webs, it sends "uri&lt;TAB&gt;message" as a failed-site warning.
        /// </summary>
        public void SiteLoadSubWebsFailed(UriEx uri, IArcWeb parentWeb, SelectType selectType, IEnumerable<IArcWeb> subWebs, Exception e)
        {
            string msg = string.Format("SiteLoadSubWebs Failed, site:{0} , parentSite:{1}", uri, parentWeb.Url);
            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_FailedToBackupSite,
                m_value = string.Format("{0}\t{1}", uri, e.Message)
            };
            EnqueueQueue(progressParam);
            m_Log.WriteInfo(msg);
            if (subWebs != null)
            {
                foreach (var subWeb in subWebs)
                {
                    m_Log.WriteInfo(string.Format("Sub webs:{0}", subWeb.Url));
                }
            }
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }

        public void SiteLoadSubListsStart(UriEx uri, IArcWeb parentWeb, SelectType selectType)
        {
            m_Log.WriteInfo(string.Format("SiteLoadSubLists Start uri:{0} , parentWeb:{1}", uri, parentWeb.Url));
        }

        /// <summary>
        /// Logs each sub list with its base template. A null sequence is allowed.
        /// </summary>
        public void SiteLoadSubListsEnd(UriEx uri, IArcWeb parentWeb, SelectType selectType, IEnumerable<IArcList> subLists)
        {
            string msg = string.Format("SiteLoadSubLists End, uri:{0} , parentWeb:{1}", uri, parentWeb.Url);
            m_Log.WriteInfo(msg);
            if (subLists != null)
            {
                foreach (var list in subLists)
                {
                    m_Log.WriteInfo(string.Format("Sub lists:{0}, listType:{1}", list.Title, list.BaseTemplate));
                }
            }
        }

        public void SiteLoadSubListsFailed(UriEx uri, IArcWeb parentWeb, SelectType selectType, IEnumerable<IArcList> subLists, Exception e)
        {

            string msg = string.Format("SiteLoadSubLists Failed, uri:{0} , parentWeb:{1}", uri, parentWeb.Url);
            m_Log.WriteInfo(msg);
            if (subLists != null)
            {
                foreach (var list in subLists)
                {
                    m_Log.WriteInfo(string.Format("Sub lists:{0}", list.Title));
                }
            }
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }

        /// <summary>
        /// This overload only logs. The string overload adds the "[index/_listCount]" prefix.
        /// </summary>
        public void ListEnumStart(IArcWeb web, IArcList list, int listIndex = 0)
        {
            m_Log.WriteInfo(string.Format("ListEnum Start web:{0} , list:{1}", web.Url, list.Title));
        }


        /// <summary>
        /// Counts the list as finished and sends the running count. For example, with _listCount
        /// 12, the fifth list to finish sends "5". The number follows the order in which lists
        /// finish, not listIndex.
        /// </summary>
        public void ListEnumEnd(string webUrl, string listTitle, int listTemplate, int listIndex = 0)
        {
            string msg = string.Format("ListEnum [{0}/{1}] End, web:{2} , list:{3} , BaseTemplate:{4}", listIndex, _listCount, webUrl, listTitle, listTemplate);
            m_Log.WriteInfo(msg);

            var curCount = Interlocked.Increment(ref _BackupListCurrentCount);
            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BackupListCurrentCount,
                m_value = curCount.ToString()
            };
            EnqueueQueue(progressParam);
        }

        public void ListEnumStart(string webUrl, string listTitle, int listIndex = 0)
        {
            m_Log.WriteInfo(string.Format("ListEnum [{0}/{1}] Start web:{2} , list:{3}", listIndex, _listCount, webUrl, listTitle));
        }

        /// <summary>
        /// Passes the URL, title and base template on to the string overload.
        /// </summary>
        public void ListEnumEnd(IArcWeb web, IArcList list, int listIndex = 0)
        {
            ListEnumEnd(web.Url, list.Title, list.BaseTemplate);
        }
        /// <summary>
        /// Passes the web and list ids on to the string overload, which records the failure.
        /// </summary>
        public void ListEnumFailed(IArcWeb web, IArcList list, Exception e, int listIndex = 0)
        {
            ListEnumFailed(web.Url, web.Id, list.Id, list.Title, e);
        }

        /// <summary>
        /// A failed list still counts as finished, so the current count can reach the total. It
        /// then sends "title&lt;TAB&gt;message" as a failed-list warning, logs the error, and
        /// records the list in FailedInformation.
        /// </summary>
        public void ListEnumFailed(string webUrl, Guid webId, Guid listId, string listTitle, Exception e, int listIndex = 0)
        {
            string msg = string.Format("ListEnum [{0}/{1}] Failed, web:{2} , list:{3}",
                listIndex, _listCount, webUrl, listTitle);
            m_Log.WriteInfo(msg);

            var curCount = Interlocked.Increment(ref _BackupListCurrentCount);
            var progressCurParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BackupListCurrentCount,
                m_value = curCount.ToString()
            };

            EnqueueQueue(progressCurParam);

            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_FailedToBackupList,
                m_value = string.Format("{0}\t{1}", listTitle, e.Message)
            };
            EnqueueQueue(progressParam);
            m_Log.WriteException(LogLevel.Error, msg, e, true);

            // for list
            FailedInformation.Instance.AddFailedList(webId, webUrl, listId, listTitle, e);
        }


        /// <summary>
        /// Only records the item in FailedInformation. It writes no log and sends no message.
        /// </summary>
        public void ListItemForFileFailed(Guid webId, string webUrl, Guid listId, string listTitle, int listItemId, string displayName, Exception e)
        {
            // for list item
            FailedInformation.Instance.AddFailedListItem(webId, webUrl, listId, listTitle, listItemId, displayName, e);

        }

        public void WebListsStart(IArcWeb web)
        {
            m_Log.WriteInfo(string.Format("WebLists Start web:{0}", web.Url));
        }
        public void WebListsEnd(IArcWeb web)
        {
            string msg = string.Format("WebLists End, web:{0}", web.Url);
            m_Log.WriteInfo(msg);
        }
        public void WebListsFailed(IArcWeb web, Exception e)
        {
            string msg = string.Format("WebLists Failed, web:{0}", web.Url);
            m_Log.WriteInfo(msg);
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }

        #endregion

        #region listItem

        public void ListDoStart(IArcWeb web, IArcList list)
        {
            m_Log.WriteInfo(string.Format("ListDo Start web:{0} , list:{1}", web.Url, list.Title));
        }

        public void ListDoEnd(IArcWeb web, IArcList list)
        {
            string msg = string.Format("ListDo End, web:{0} , list:{1}", web.Url, list.Title);
            m_Log.WriteInfo(msg);
        }



        /// <summary>
        /// Sends "title (webUrl)&lt;TAB&gt;message" as a failed-list warning, then logs.
        /// </summary>
        public void ListDoFailed(IArcWeb web, IArcList list, Exception e)
        {
            string msg = string.Format("ListDo Failed, web:{0} , list:{1}", web.Url, list.Title);
            m_Log.WriteInfo(msg);
            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Warning_FailedToBackupList,
                m_value = string.Format("{0} ({1})\t{2}", list.Title, web.Url, e.Message)
            };
            EnqueueQueue(progressParam);
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }

        public void ListItemCollectionDoStart(IEnumerable<IArcListItem> listItems, IArcWeb web, IArcList list, SelectType parentListSelectType, int startIndex, int count)
        {
            m_Log.WriteInfo(string.Format("ListItemCollectionDo Start web:{0} , list:{1} , startIndex:{2} , count:{3}", web.Url, list.Title, startIndex, count));
        }

        public void ListItemCollectionDoEnd(IEnumerable<IArcListItem> listItems, IArcWeb web, IArcList list)
        {
            string msg = string.Format("ListItemCollectionDo End web:{0} , list:{1}", web.Url, list.Title);
            m_Log.WriteInfo(msg);
        }

        public void ListItemCollectionDoFailed(IEnumerable<IArcListItem> listItems, IArcWeb web, IArcList list, Exception e)
        {
            string msg = string.Format("ListItemCollectionDo Failed, web:{0} , list:{1}", web.Url, list.Title);
            m_Log.WriteInfo(msg);
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }


        public void ListItemsLoadStart(IArcWeb web, IArcList list)
        {
            m_Log.WriteInfo(string.Format("ListItemsLoad Start web:{0} , list:{1}", web.Url, list.Title));
        }

        /// <summary>
        /// Count() walks the whole sequence, so listItems must be non-null.
        /// </summary>
        public void ListItemsLoadEnd(IArcWeb web, IArcList list, IEnumerable<IArcListItem> listItems)
        {
            string msg = string.Format("ListItemsLoad End, web:{0} , list:{1}, ItemsCount:{2}", web.Url, list.Title, listItems.Count());
            m_Log.WriteInfo(msg);
        }
        public void ListItemsLoadFailed(IArcWeb web, IArcList list, IEnumerable<IArcListItem> listItems, Exception e)
        {
            string msg = string.Format("ListItemsLoad Failed web:{0} , list:{1}", web.Url, list.Title);
            m_Log.WriteInfo(msg);
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }

        /// <summary>
        /// listItem must implement IArcListItemEx, or the cast throws InvalidCastException.
        /// </summary>
        public void ListItemDoStart(IArcWeb web, IArcList list, IArcListItem listItem, SelectType parentListSelectType)
        {
            m_Log.WriteInfo(string.Format("ListItemDo Start web:{0} , list:{1} , listitem:{2}", web.Url, list.Title, ((IArcListItemEx)listItem).RelativeUrl));
        }



        public void ListItemDoEnd(IArcWeb web, IArcList list, IArcListItem listItem)
        {
            string msg = string.Format("ListItemDo End, web:{0} , list:{1} , listitem:{2}", web.Url, list.Title, ((IArcListItemEx)listItem).RelativeUrl);
            m_Log.WriteInfo(msg);
        }



        /// <summary>
        /// A cancellation writes a warning log instead of sending a message, so cancelled items do
        /// not show as failed to the consumer. Other failures send "relativeUrl&lt;TAB&gt;message".
        /// Both paths then write the info and error log lines.
        /// </summary>
        public void ListItemDoFailed(IArcWeb web, IArcList list, IArcListItem listItem, Exception e)
        {
            string msg = string.Format("ListItemDo Failed, web:{0} , list:{1} , listitem:{2}", web.Url, list.Title, ((IArcListItemEx)listItem).RelativeUrl);
            if (e is OperationCanceledException)
            {
                m_Log.WriteWarning(string.Format("ListItemDo Canceled, web:{0} , list:{1} , listitem:{2}", web.Url, list.Title, ((IArcListItemEx)listItem).RelativeUrl));
            }
            else
            {
                var progressParam = new ProgressParam()
                {
                    m_topic = null,
                    m_key = SPConstants.TopicKey_Warning_FailedToBackupListItem,
                    m_value = string.Format("{0}\t{1}", ((IArcListItemEx)listItem).RelativeUrl, e.Message)
                };
                EnqueueQueue(progressParam);
            }
            m_Log.WriteInfo(msg);
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }
        #endregion

        #region selected
        /// <summary>
        /// Unselected webs and lists are only logged.
        /// </summary>
        public void WebUnSelect(IArcWeb web, SelectType selectType)
        {
            m_Log.WriteInfo(string.Format("WebUnSelect web:{0}", web.Url));
        }

        public void ListUnSelect(IArcWeb web, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            m_Log.WriteInfo(string.Format("ListUnSelect web:{0} , list:{1}", web.Url, list.Title));
        }
        #endregion

        #region restore



        /// <summary>
        /// Sends the count under the restore total key, the same key
        /// RestoreListItems_RestoreListCount uses.
        /// </summary>
        public void Restore_SetRestoredTotalListCount(UriEx uri, int listCount)
        {
            m_Log.WriteInfo(string.Format("Restore_SetRestoredTotalListCount uri:{0} , listCount:{1}", uri, listCount));

            var totalCountParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_RestoreTotalListItemCount,
                m_value = listCount.ToString()
            };
            EnqueueQueue(totalCountParam);
        }

        /// <summary>
        /// The restore steps below only log, except those that build a ProgressParam.
        /// </summary>
        public void Restore_ListStart(IArcList list)
        {
            m_Log.WriteInfo(string.Format("Restore_ListStart, list title: {0}", list.Title));
        }

        public void Restore_ListEnd(IArcList list)
        {
            m_Log.WriteInfo(string.Format("Restore_ListEnd, list title: {0}", list.Title));
        }

        public void Restore_ListFailed(IArcList list, Exception e)
        {
            string msg = string.Format("Restore_ListFailed, list title: {0}", list.Title);
            m_Log.WriteInfo(msg);
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }

        public void Restore_InitListsEnd(int count)
        {
            m_Log.WriteInfo(string.Format("Restore_InitListsEnd, count: {0}", count));
        }

        public void Restore_InitListsStart()
        {
            m_Log.WriteInfo(string.Format("Restore_InitListsStart,"));
        }

        public void Restore_Start()
        {
            m_Log.WriteInfo(string.Format("Restore_Start"));
        }

        public void Restore_End(int restoreListTotalCount, int restoreListSuccessCount, int restoreListFailedCount)
        {
            m_Log.WriteInfo(string.Format("Restore_End, restoreListTotalCount:{0}, restoreListSuccessCount:{1}, restoreListFailedCount:{2}",
            restoreListTotalCount, restoreListSuccessCount, restoreListFailedCount));
        }

        public void RestoreEachList_Start(string listTitle, string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreEachList_Start, listTitle:{0}, web:{1}", listTitle, webUrl));
        }

        public void RestoreEachList_End(string listTitle, string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreEachList_End, listTitle:{0}, web:{1}", listTitle, webUrl));
        }
        public void RestoreEachList_Failed(string listTitle, Exception e)
        {
            string msg = string.Format("RestoreEachList_Failed, listTitle:{0}", listTitle);
            m_Log.WriteInfo(msg);
            if (e != null)
            {
                m_Log.WriteException(LogLevel.Error, msg, e, true);
            }
        }

        public void RestoreWeb_Start(string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreWeb_Start, webUrl:{0}", webUrl));
        }

        public void RestoreWeb_End(string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreWeb_End, webUrl:{0}", webUrl));
        }

        public void RestoreList_Start(string listTitle, string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreList_Start, listTitle:{0}, web:{1}", listTitle, webUrl));
        }

        /// <summary>
        /// Maps the list type to a restore-skip warning key. Any type not listed throws
        /// NotSupportedException before a message is queued. The message value is
        /// "title&lt;TAB&gt;webUrl".
        /// </summary>
        public void RestoreListSkip(string listTitle, string webUrl, ListType listType)
        {
            string key = "";
            switch (listType)
            {
                case ListType.AssertList:
                    key = SPConstants.TopicKey_Warning_RestoreListSkipByAssertList;
                    break;
                case ListType.ApplicationList:
                    key = SPConstants.TopicKey_Warning_RestoreListSkipByApplicationList;
                    break;
                case ListType.SystemList:
                    key = SPConstants.TopicKey_Warning_RestoreListSkipBySystemList;
                    break;
                default:
                    throw new NotSupportedException(string.Format("Not support this list type {0}.", listType));
            }

            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = key,
                m_value = string.Format("{0}\t{1}", listTitle, webUrl)
            };
            EnqueueQueue(progressParam);
        }

        public void RestoreList_End(string listTitle, string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreList_End, listTitle:{0}, web:{1}", listTitle, webUrl));
        }
        public void RestoreList_Failed(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreList_Failed, listTitle:{0}", listTitle));
        }

        public void RestoreListItems_Start(string listTitle, string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreListItems_Start, listTitle:{0}, webUrl:{1}", listTitle, webUrl));
        }

        public void RestoreListItems_End(string listTitle, string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreListItems_End, listTitle:{0}, webUrl:{1}", listTitle, webUrl));
        }


        /// <summary>
        /// Uses the same key as Restore_SetRestoredTotalListCount. ToString on a string returns the
        /// same text.
        /// </summary>
        public void RestoreListItems_RestoreListCount(string totalListCount)
        {
            m_Log.WriteInfo(string.Format("RestoreListItems_TotalItemCount, totalListCount:{0}", totalListCount));
            var totalCountParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_RestoreTotalListItemCount,
                m_value = totalListCount.ToString()
            };
            EnqueueQueue(totalCountParam);
        }


        public void CreateList_Start(string listTitle)
        {
            m_Log.WriteInfo(string.Format("CreateList_Start, listTitle:{0}", listTitle));
        }

        public void CreateList_End(string listTitle)
        {
            m_Log.WriteInfo(string.Format("CreateList_End, listTitle:{0}", listTitle));
        }

        public void RestoreListMetaData_Start(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListMetaData_Start, listTitle:{0}", listTitle));
        }

        public void RestoreListMetaData_End(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListMetaData_End, listTitle:{0}", listTitle));
        }






        public void RestoreListContentTypes_Start(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListContentTypes_Start, listTitle:{0}", listTitle));
        }

        public void RestoreListContentTypes_End(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListContentTypes_End, listTitle:{0}", listTitle));
        }




        public void RestoreListFields_Start(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListFields_Start, listTitle:{0}", listTitle));
        }

        public void RestoreListFields_End(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListFields_End, listTitle:{0}", listTitle));
        }





        public void RestoreListRoleAssignments_Start(object listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListRoleAssignments_Start, listTitle:{0}", listTitle));
        }

        public void RestoreListRoleAssignments_End(object listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListRoleAssignments_End, listTitle:{0}", listTitle));
        }




        public void RestoreListViews_Start(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListViews_Start, listTitle:{0}", listTitle));
        }

        public void RestoreListViews_End(string listTitle)
        {
            m_Log.WriteInfo(string.Format("RestoreListViews_End, listTitle:{0}", listTitle));
        }



        public void RestoreSite_Start(string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreSite_Start, webUrl:{0}", webUrl));
        }

        public void RestoreSite_End(string webUrl)
        {
            m_Log.WriteInfo(string.Format("RestoreSite_End, webUrl:{0}", webUrl));
        }

        /// <summary>
        /// Logs the list, the server-relative URL and the local path and name of the file.
        /// </summary>
        public void RestoreOneFile_Start(string listTitle, string fileServerRelativeUrl, string localFilePath, string localFileName)
        {
            m_Log.WriteInfo(string.Format("RestoreOneFile_Start, listTitle:{0}, fileServerRelativeUrl:{1}, localFilePath:{2}, localFileName:{3}", listTitle, fileServerRelativeUrl, localFilePath, localFileName));
        }

        // success
        public void RestoreOneFile_End(string listTitle, string fileServerRelativeUrl, string localFilePath, string localFileName)
        {
            m_Log.WriteInfo(string.Format("RestoreOneFile_End, listTitle:{0}, fileServerRelativeUrl:{1}, localFilePath:{2}, localFileName:{3}", listTitle, fileServerRelativeUrl, localFilePath, localFileName));
        }

        // failed
        public void RestoreOneFile_Failed(string listTitle, string fileServerRelativeUrl, string localFilePath, string localFileName, string version)
        {
            // Sends "fileServerRelativeUrl<TAB>version" as a restore-file error. The version goes
            // into the message but not into the log line.
            m_Log.WriteInfo(string.Format("RestoreOneFile_Failed, listTitle:{0}, fileServerRelativeUrl:{1}, localFilePath:{2}, localFileName:{3}", listTitle, fileServerRelativeUrl, localFilePath, localFileName));

            var progressParam = new ProgressParam()
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_Error_RestoreFileFailed,
                m_value = string.Format("{0}\t{1}", fileServerRelativeUrl, version)
            };
            EnqueueQueue(progressParam);
        }


        #endregion

        /// <summary>
        /// Sends the cancelled key with an empty value. It checks nothing and returns nothing.
        /// </summary>
        public void IsJobCanceled()
        {
            {
                var progressParam = new ProgressParam()
                {
                    m_topic = null,
                    m_key = SPConstants.TopicKey_Cancelled,
                    m_value = string.Empty
                };
                EnqueueQueue(progressParam);
            }
        }

        /// <summary>
        /// Maps an exit reason to an error key. Only these three reasons send a message; any other
        /// reason does nothing. m_value is left unset.
        /// </summary>
        public void LogJobFailedWithExistReason(ExistReason reason)
        {
            switch (reason)
            {
                case ExistReason.Dismount:
                    {
                        var progressParam = new ProgressParam()
                        {
                            m_topic = null,
                            m_key = SPConstants.TopicKey_Error_DiskDismount
                        };
                        EnqueueQueue(progressParam);
                        break;
                    }

                case ExistReason.DiskFull:
                    {
                        var progressParam = new ProgressParam()
                        {
                            m_topic = null,
                            m_key = SPConstants.TopicKey_Error_DiskFull
                        };
                        EnqueueQueue(progressParam);
                        break;
                    }
                case ExistReason.UnknownRestoreError:
                    {
                        var progressParam = new ProgressParam()
                        {
                            m_topic = null,
                            m_key = SPConstants.TopicKey_Error_JobRunExecption
                        };
                        EnqueueQueue(progressParam);
                        break;
                    }
            }
        }

        /// <summary>
        /// Forwards a prepared message id and its arguments joined by tabs, so the arguments "a"
        /// and "b" give "a\tb". A null message is ignored.
        /// </summary>
        public void WriteActivityLog(MessageInfo message)
        {
            if (null != message)
            {
                var progressParam = new ProgressParam()
                {
                    m_topic = null,
                    m_key = message.MessageId,
                    m_value = string.Join("\t", message.MessageArgs)
                };
                EnqueueQueue(progressParam);
            }
        }
    }

}
