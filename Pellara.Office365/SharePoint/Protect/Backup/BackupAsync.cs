using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using System;
using System.Management;
using System.Threading;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    public class BackupAsync : BackupForChangeWithProgress
    {
        /// <summary>
        /// Created unsignalled; Backup gives it to the list task manager through
        /// SetFinishedWaitHandle and passes it to WaitJobFinished as the handle for the list phase.
        /// </summary>
        private AutoResetEvent _listTaskManagerFinishedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Created unsignalled; it is given to the download task manager only inside the
        /// WaitJobFinished callback, and DisposeSelf disposes it with the list event.
        /// </summary>
        private AutoResetEvent _downloadTaskManagerFinishedEvent = new AutoResetEvent(false);

        /// <summary>
        /// In automatic multi-thread mode this first overwrites the thread counts in the shared
        /// CloudConfig instance, and then builds both task managers from those settings.
        /// </summary>
        protected internal BackupAsync(string rootFolder, string userName, string password, string rootUrl, bool isFull, string tempCatalogPath)
            : base(rootFolder, userName, password, rootUrl, isFull, tempCatalogPath)
        {
            if (CloudConfig.Instance.SharePointThreadSettingType == ThreadSettingType.Auto && CloudConfig.Instance.SharePointMultiThread)
            {
                int totalThreadsCount = 0;
                // Adds up NumberOfCores for every processor that WMI returns, so a machine with
                // two 4-core processors gives 8.
                foreach (ManagementBaseObject item in new ManagementObjectSearcher("Select * from Win32_Processor").Get())
                {
                    totalThreadsCount += int.Parse(item["NumberOfCores"].ToString());
                }
                // Keeps at least one list thread, so a total of 0 still gives 1; downloads get
                // twice that, so 8 cores give 8 list threads and 16 download threads.
                int initialThreadCount = totalThreadsCount > 1 ? totalThreadsCount : 1;
                int downThreadCount = initialThreadCount * 2;
                // These writes change the global config, so any later read of these settings
                // returns the computed values.
                CloudConfig.Instance.SharepointListMaxThreadCount = initialThreadCount;
                CloudConfig.Instance.SharePointDownloadInitThreadCount = downThreadCount;
                CloudConfig.Instance.SharePointDownloadMaxThreadCount = downThreadCount;
                LogFactory.LogInstance.WriteInfo(String.Format("The cpu core is {0}, and will be use {1} thread to backup metadata and {2} thread to backup file.", totalThreadsCount,
                    CloudConfig.Instance.SharepointListMaxThreadCount, CloudConfig.Instance.SharePointDownloadMaxThreadCount));
            }
            // Created after the automatic sizing, so both managers receive the updated counts.
            _listTaskManager = TaskManagerFactory.NewBackupSiteTaskManager(CloudConfig.Instance.SharepointListMaxThreadCount, "");
            _downloadTaskManager = TaskManagerFactory.NewDownloadTaskManager(CloudConfig.Instance.SharePointDownloadInitThreadCount, CloudConfig.Instance.SharePointDownloadMaxThreadCount, "");
        }

        protected ITaskManager _listTaskManager { get; set; }

        protected ITaskManager _downloadTaskManager { get; set; }

        /// <summary>
        /// Runs the base traversal, which sends web and list work to the list task manager, then
        /// waits on both events. The callback writes the database, arms the download event, reports
        /// the file total and calls ChangeThreadCount. The finally block releases resources even if
        /// waiting throws.
        /// </summary>
        public override void Backup()
        {
            try
            {
                base.Backup();
                _listTaskManager.SetFinishedWaitHandle(_listTaskManagerFinishedEvent);
                ProgressManager.Instance.WaitJobFinished(_downloadTaskManagerFinishedEvent, _listTaskManagerFinishedEvent, () =>
                {
                    // Calls the base UpdateDb directly because the override here is empty, so the
                    // database is written only from this callback.
                    base.UpdateDb();
                    _downloadTaskManager.SetFinishedWaitHandle(_downloadTaskManagerFinishedEvent);
                    ProgressManager.Instance.SetDownloadFileTotalCount(_fileCount);
                    ProgressManager.Instance.FileDownloadPhaseStart();
                    _downloadTaskManager.ChangeThreadCount();
                });
                // An exit reason recorded by the exception handler is logged as a job failure once
                // the wait returns.
                if (ExceptionHandlerFactory.Instance.GetExistReason(out ExistReason reason))
                    ProgressManager.Instance.LogJobFailedWithExistReason(reason);
            }
            finally
            {
                DisposeSelf();
            }
        }

        /// <summary>
        /// Disposes the task managers before their events, since the managers hold those events as
        /// finish handles, and disposes the base last.
        /// </summary>
        public void DisposeSelf()
        {
            ((IDisposable)_listTaskManager).Dispose();
            ((IDisposable)_downloadTaskManager).Dispose();
            _listTaskManagerFinishedEvent.Dispose();
            _downloadTaskManagerFinishedEvent.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Left empty, so disposal of this object goes through DisposeSelf at the end of Backup.
        /// </summary>
        public override void Dispose() { }

        /// <summary>
        /// The empty override keeps the base traversal from writing the database before the list
        /// work ends.
        /// </summary>
        protected override void UpdateDb() { }

        protected override void DealEachWeb(ArcWebWithChange web)
        {
            // The base call runs inside the task and not here, so web processing is done on the
            // list task manager's threads.
            _listTaskManager.InsertTask(() => base.DealEachWeb(web), TaskType.List, "Deal web [{0}][{1}] in thread.", web.ClientObject.Url, web.ClientObject.Id);
        }

        protected override void DealEachList(ArcListWithChange list, string url, Guid webId)
        {
            // Sends list processing to the same list manager, tagged with the web URL, list title
            // and id for the log message.
            _listTaskManager.InsertTask(() => base.DealEachList(list, url, webId), TaskType.List, "Deal list [{0}][{1}][{2}] in thread", url, list.ClientObject.Title, list.ClientObject.Id);
        }

        protected override long DownloadAttachment(Guid webId, string webUrl, Guid listId, string listTitle, int listItemId, string listItemTitle, IArcAttachmentForDownloading attachmentForDownloading,
            ArcListItemIncomplete incompleted)
        {
            long actualFileLength = 0;
            // Wraps the base attachment download as a Download task; the lambda stores the base
            // result in the captured local, and that local is what this method returns.
            _downloadTaskManager.InsertTask(() => actualFileLength = base.DownloadAttachment(webId, webUrl, listId, listTitle, listItemId, listItemTitle, attachmentForDownloading, incompleted)
                , TaskType.Download, "Download attachment {0}", attachmentForDownloading.ServerUrl);
            return actualFileLength;
        }

        protected override long DownloadFileVersion(string webUrl, Guid webId, Guid listId, string listTitle, int listItemId, string listItemTitle, IArcFileVersionForDownloading fileDownloading,
            ArcListItemIncomplete incompleted)
        {
            long actualFileLength = 0;
            // Uses the same wrapping for a single file version, logging the server URL and version
            // label.
            _downloadTaskManager.InsertTask(() => actualFileLength = base.DownloadFileVersion(webUrl, webId, listId, listTitle, listItemId, listItemTitle, fileDownloading, incompleted)
                , TaskType.Download, "Download file {0} version {1}", fileDownloading.ServerUrl, fileDownloading.ServerVersionLable);
            return actualFileLength;
        }

        protected override long DownloadLasterFileVersion(string webUrl, Guid webId, Guid listId, string listTitle, int listItemId, string listItemTitle,
            IArcFileVersionForDownloading latestFile, ArcListItemIncomplete incompleted)
        {
            long actualFileLength = 0;
            // Uses the same wrapping for the latest version of a file.
            _downloadTaskManager.InsertTask(() => actualFileLength = base.DownloadLasterFileVersion(webUrl, webId, listId, listTitle, listItemId, listItemTitle, latestFile, incompleted)
                , TaskType.Download, "Download file {0} latest version ", latestFile.ServerUrl);
            return actualFileLength;
        }
    }
}
