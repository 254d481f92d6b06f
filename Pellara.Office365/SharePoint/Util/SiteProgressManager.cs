/*
 * Reports SharePoint site backup progress and job failures to a callback supplied once at
 * start-up. InitProgressManager creates the single Instance under a lock. Each reporting method
 * builds a ProgressParam key and value, which EnqueueQueue stamps with Topic_JobCommand and passes
 * straight to the callback on the calling thread. Site name and counts live in static fields that
 * the setters write and BackupSiteStart reads, so they must be set before that call.
 */
using System;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Manager;

namespace Pellara.Office365.SharePoint.Util
{
    public class SiteProgressManager : IDisposable
    {
        /// <summary>
        /// Guards only the creation of Instance.
        /// </summary>
        private static LockObject _lock = new LockObject();

        private ILog m_Log;
        private Action<ProgressParam> m_action = null;
        public static Int32 _sitesTotalCount = 0;
        public static Int32 _currentSiteCount = 0;
        public static string _currentSiteName = "";

        /// <summary>
        /// Null until InitProgressManager runs, and null again after Dispose or the registered
        /// reset.
        /// </summary>
        public static SiteProgressManager Instance = null;
        private int MainThreadId = 0;

        /// <summary>
        /// Double-checked: the outer test skips the lock once an instance exists, and the inner
        /// test stops two racing threads from both creating one. Later calls keep the first
        /// callback and ignore their arguments.
        /// </summary>
        public static void InitProgressManager(Action<ProgressParam> actLogAction, int mainThreadId)
        {
            if (Instance == null)
            {
                lock (_lock)
                {
                    if (Instance == null)
                    {
                        // The reset action clears the instance and all three static progress
                        // fields, whereas Dispose clears only Instance, so the counts and name
                        // survive Dispose.
                        InitDisposeStaticObject.RegisterDisposeObjectAction(() =>
                        {
                            Instance = null;
                            _sitesTotalCount = 0;
                            _currentSiteCount = 0;
                            _currentSiteName = "";
                        });

                        Instance = new SiteProgressManager(actLogAction, mainThreadId);
                        DisposeManager.RegisterInstance(Instance);
                    }
                }
            }
        }

        public void Dispose()
        {
            Instance = null;
        }

        #region production

        /// <summary>
        /// Only DiskDismount, DiskFull and RunException send a message; any other reason sends
        /// nothing.
        /// </summary>
        public void LogJobFailedWithExistReason(ExistReason reason)
        {
            switch (reason)
            {
                case ExistReason.DiskDismount:
                    {
                        var progressParam = new ProgressParam
                        {
                            m_topic = null,
                            m_key = SPConstants.TopicKey_Error_DiskDismount
                        };

                        EnqueueQueue(progressParam);
                        break;
                    }
                case ExistReason.DiskFull:
                    {
                        var progressParam = new ProgressParam
                        {
                            m_topic = null,
                            m_key = SPConstants.TopicKey_Error_DiskFull
                        };

                        EnqueueQueue(progressParam);
                        break;
                    }
                case ExistReason.RunException:
                    {
                        var progressParam = new ProgressParam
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
        /// Sends the copied length as a decimal string under TopicKey_TransferDataSize.
        /// </summary>
        public void CatalogCopySuccess(long fileLength)
        {
            var progressParam = new ProgressParam
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_TransferDataSize,
                m_value = fileLength.ToString()
            };

            EnqueueQueue(progressParam);

        }

        #endregion


        private SiteProgressManager(Action<ProgressParam> action, int mainThreadId)
        {
            m_Log = LogFactory.LogInstance;
            m_action = action;
            MainThreadId = mainThreadId;
        }

        /// <summary>
        /// Nothing is queued: the callback runs synchronously on the caller's thread, and with a
        /// null callback the message is dropped.
        /// </summary>
        private void EnqueueQueue(ProgressParam progressParam)
        {
            // Overwrites any topic the caller set, so every message from this class goes out under
            // Topic_JobCommand.
            progressParam.m_topic = SPConstants.Topic_JobCommand;

            if (m_action != null)
            {
                m_action(progressParam);
            }
        }

        public void BeginCalcSitesCount()
        {
            var progressParam = new ProgressParam
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BeginCalcSitesCount,
                m_value = null
            };
            EnqueueQueue(progressParam);
        }

        public void BackupSiteStart()
        {
            // Name, current count and total are joined by tabs, e.g. "Finance\t3\t10" for site 3
            // of 10 named Finance.
            var progressParam = new ProgressParam
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BackupSitesStart,
                m_value = string.Format("{0}\t{1}\t{2}", _currentSiteName, _currentSiteCount, _sitesTotalCount)
            };
            EnqueueQueue(progressParam);
        }

        public void BackupSiteEnd()
        {
            m_Log.WriteInfo(string.Format("SharePoint Site Backup End"));
            var progressParam = new ProgressParam
            {
                m_topic = null,
                m_key = SPConstants.TopicKey_BackupSitesEnd,
                m_value = null
            };
            EnqueueQueue(progressParam);
        }

        /// <summary>
        /// The setters and getters touch the static fields directly, so they act the same through
        /// any reference to the class.
        /// </summary>
        public void SetSitesTotalCount(int count)
        {
            _sitesTotalCount = count;
        }

        public int GetSitesTotalCount()
        {
            return _sitesTotalCount;
        }

        public void SetCurrentSiteCount(int count)
        {
            _currentSiteCount = count;
        }

        public int GetCurrentSiteCount()
        {
            return _currentSiteCount;
        }

        public void SetCurrentSiteName(string siteName)
        {
            _currentSiteName = siteName;
        }

        public string GetCurrentSiteName()
        {
            return _currentSiteName;
        }
    }

}
