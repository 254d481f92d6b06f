using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Util.Tree;
using Pellara.Office365.Util;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    /// <summary>
    /// The change backup that reports its progress (site, lists, file downloads) to the ProgressManager and goes on
    /// when a web, a list or a file fails: the failure is reported and the object is written to its incomplete table,
    /// so that the next backup takes it again.
    /// </summary>
    public class BackupForChangeWithProgress : BackupForChange
    {
        /// <summary>
        /// The files (file versions and attachments) to download so far.
        /// </summary>
        protected int _fileCount;

        /// <summary>
        /// These counters change only through Interlocked, since lists and downloads can run on
        /// several threads at once. _listTotalCount is set in InitValidWebsAndLists and read when
        /// Backup reports its end or failure.
        /// </summary>
        private int _listTotalCount;
        private int _listIndex;
        private int _listSuccessCount;
        private int _listFailedCount;
        private int _webFailedCount;
        private int _fileFailedCount;
        private int _fileIndex;
        /// <summary>
        /// Stays 0 until the first list item with files is registered. Interlocked.Exchange then
        /// sets it to 1, so FileDownloadPhaseStart runs at most once.
        /// </summary>
        private int _downloadPhaseStarted;
        /// <summary>
        /// This is the root folder. DownloadFileVersion looks for already downloaded versions under
        /// it by their LocalFilePath.
        /// </summary>
        private readonly string _sessionFolder;

        protected internal BackupForChangeWithProgress(string rootFolder, string userName, string password, string rootUrl, bool isFull, string tempCatalogPath)
            : base(rootFolder, userName, password, rootUrl, isFull, tempCatalogPath)
        {
            this._sessionFolder = rootFolder;
        }

        public override void Backup()
        {
            // The start is reported before base.Backup, so a failure in base.Backup still pairs
            // with SiteCollectionFailed.
            ProgressManager.Instance.SiteCollectionStart(this._rootUrl);
            try
            {
                base.Backup();
                ProgressManager.Instance.SiteCollectionEnd(this._rootUrl, this._listTotalCount, this._listSuccessCount, this._listFailedCount);
            }
            catch (Exception ex)
            {
                // The list counts reached so far are reported. A bare throw keeps the original
                // stack trace for the caller.
                ProgressManager.Instance.SiteCollectionFailed(this._rootUrl, this._listTotalCount, this._listSuccessCount, this._listFailedCount, ex);
                throw;
            }
        }

        public override BackupResult GetBackupResult()
        {
            // Any failed web, list or file gives CompletedWithWarning. This is checked before, and
            // instead of, the base result. Files missing on the server are not counted (see
            // DownloadFailed).
            if (this._webFailedCount > 0 || this._listFailedCount > 0 || this._fileFailedCount > 0)
                return BackupResult.CompletedWithWarning;

            return base.GetBackupResult();
        }

        protected override void InitValidWebsAndLists(SharePointTreeWithSelect sharePointTreeWithSelect)
        {
            base.InitValidWebsAndLists(sharePointTreeWithSelect);

            // the same choice as the base class makes
            HashSet<Guid> webs = new HashSet<Guid>();
            HashSet<Guid> lists = new HashSet<Guid>();
            // Any node that is not an IArcWeb is taken as a list whose parent node holds its web.
            // Because the ids go into HashSets, an id met twice is counted once.
            sharePointTreeWithSelect.DFS((node, level) =>
            {
                if (node.Data.ClientObject is IArcWeb)
                {
                    IArcWeb arcWeb = node.Data.ClientObject as IArcWeb;
                    if (IsWebInvalid(arcWeb, node.Data.SelectType))
                        return false;

                    webs.Add(arcWeb.Id);
                    return true;
                }

                IArcList arcList = node.Data.ClientObject as IArcList;
                IArcWeb parentWeb = node.ParentNode.Data.ClientObject as IArcWeb;
                if (!IsListInvalid(arcList, parentWeb, node.Data.SelectType))
                    lists.Add(arcList.Id);
                return false;
            });

            // The list total is kept so Backup can report it against the success and failure
            // counts.
            this._listTotalCount = lists.Count;
            ProgressManager.Instance.SiteCollectionSetListTotalCount(this._rootUrl, lists.Count);
            ProgressManager.Instance.SiteCollectionSetSiteTotalCount(this._rootUrl, webs.Count);
        }

        protected override void DealEachWeb(ArcWebWithChange web)
        {
            UriEx webUrl = web.ClientObject.Url;
            ProgressManager.Instance.SiteStart(webUrl, null);
            // The filter below does not catch stopping exceptions (cancel or exit). A stopped job
            // is therefore never recorded as a failed web, and the stop still ends the backup.
            try
            {
                base.DealEachWeb(web);
                ProgressManager.Instance.SiteEnd(webUrl, null, null);
            }
            catch (Exception ex) when (!IsJobStopping(ex))
            {
                // Any other failure is recorded and swallowed, so the backup goes on with the next
                // web.
                Interlocked.Increment(ref this._webFailedCount);
                ProgressManager.Instance.SiteFailed(webUrl, null, null, ex);
                FailedInformation.Instance.AddFailedWeb(webUrl, web.ClientObject.Id, web.ClientObject.Title, ex.Message);

                ArcWebIncomplete webIncomplete = new ArcWebIncomplete()
                {
                    WebId = web.ClientObject.Id,
                    WebPId = web.ClientObject.PID,
                    SiteUrl = web.ClientObject.Url
                };
                webIncomplete.SetChangeHistory(NewChangeHistory(web.ChangeReason));
                // A failure to save the incomplete record is only logged. It cannot replace the
                // original failure or stop the backup.
                SaveIncomplete(() => this._dbAccessForBackupChange.UpdateWebIncompleted(webIncomplete), "web", web.ClientObject.Url);
            }
        }

        protected override void DealEachList(ArcListWithChange list, string url, Guid webId)
        {
            // Indexes start at 1 and are unique across threads. The same index goes to the start
            // report and to the end or failure report.
            int listIndex = Interlocked.Increment(ref this._listIndex);
            ProgressManager.Instance.ListEnumStart(url, list.ClientObject.Title, listIndex);
            try
            {
                base.DealEachList(list, url, webId);
                // The list counts as a success only after base returns, so a list that throws is
                // counted as failed and never as both.
                Interlocked.Increment(ref this._listSuccessCount);
                ProgressManager.Instance.ListEnumEnd(url, list.ClientObject.Title, list.ClientObject.BaseTemplate, listIndex);
            }
            catch (Exception ex) when (!IsJobStopping(ex))
            {
                Interlocked.Increment(ref this._listFailedCount);
                ProgressManager.Instance.ListEnumFailed(url, webId, list.ClientObject.Id, list.ClientObject.Title, ex, listIndex);

                ArcListIncomplete listIncomplete = new ArcListIncomplete()
                {
                    ListId = list.ClientObject.Id,
                    ListPId = list.ClientObject.PID,
                    WebId = webId
                };
                listIncomplete.SetChangeHistory(NewChangeHistory(list.ChangeReason));
                SaveIncomplete(() => this._dbAccessForBackupChange.UpdateListIncompleted(webId, listIncomplete), "list", list.ClientObject.Title);
            }
        }

        /// <summary>
        /// Registers a list item's files with the ProgressManager before base downloads them. When
        /// SharePointTestDownloadFile is off, or the item has no files, nothing is registered and
        /// only base runs.
        /// </summary>
        protected override void DealEachListItemForFile(string url, Guid webId, string listTitle, Guid listId, int listItemId, IArcListFileCollections fileCollection)
        {
            int fileCount = fileCollection.GetTotalFileCount();
            if (CloudConfig.Instance.SharePointTestDownloadFile && fileCount > 0)
            {
                // The total is a running sum across threads. For example, items with 3 and then 2
                // files report totals of 3, then 5.
                int totalCount = Interlocked.Add(ref this._fileCount, fileCount);
                ProgressManager.Instance.SetDownloadFileTotalCount(totalCount);

                // the multithread backup starts the download phase itself, when its lists are done
                if (!CloudConfig.Instance.SharePointMultiThread && Interlocked.Exchange(ref this._downloadPhaseStarted, 1) == 0)
                    ProgressManager.Instance.FileDownloadPhaseStart();

                // every download of the list item ends in FileDownloadSuccess or FileDownloadFailed, which count against these
                try
                {
                    ProgressManager.Instance.ListItemFileDownloadingStart(listId, listItemId, fileCount);
                }
                catch (ArgumentException ex)
                {
                    // An item that is already registered throws ArgumentException. Only a warning
                    // is logged; the count is still verified and the files still download.
                    LogFactory.LogInstance.WriteWarning(string.Format("The files of list [{0}] item [{1}] are already being downloaded: {2}", listTitle, listItemId, ex.Message));
                }
                ProgressManager.Instance.VerifyListItemFileCount(listId, listItemId, fileCount, true);
            }

            base.DealEachListItemForFile(url, webId, listTitle, listId, listItemId, fileCollection);
        }

        protected override long DownloadAttachment(Guid webId, string webUrl, Guid listId, string listTitle, int listItemId, string listItemTitle, IArcAttachmentForDownloading attachmentForDownloading, ArcListItemIncomplete incompleted)
        {
            return TrackDownload(() => base.DownloadAttachment(webId, webUrl, listId, listTitle, listItemId, listItemTitle, attachmentForDownloading, incompleted),
                webId, webUrl, listId, listTitle, listItemId, listItemTitle, attachmentForDownloading.ServerUrl, attachmentForDownloading.ServerFileName, string.Empty, incompleted);
        }

        protected override long DownloadFileVersion(string webUrl, Guid webId, Guid listId, string listTitle, int listItemId, string listItemTitle, IArcFileVersionForDownloading fileDownloading, ArcListItemIncomplete incompleted)
        {
            // the versions of a changed file are all planned again, but a version never changes: one already in the session is kept
            bool inSession = IOEx.FileExist(IOEx.PathCombine(this._sessionFolder, fileDownloading.LocalFilePath));
            // A version already in the session reports success with length 0. The existence check
            // runs before FileDownloadStart, not inside the tracked call.
            return TrackDownload(() => inSession ? 0 : base.DownloadFileVersion(webUrl, webId, listId, listTitle, listItemId, listItemTitle, fileDownloading, incompleted),
                webId, webUrl, listId, listTitle, listItemId, listItemTitle, fileDownloading.ServerUrl, fileDownloading.ServerFileName, fileDownloading.ServerVersionLable, incompleted);
        }

        protected override long DownloadLasterFileVersion(string webUrl, Guid webId, Guid listId, string listTitle, int listItemId, string listItemTitle, IArcFileVersionForDownloading latestFile, ArcListItemIncomplete incompleted)
        {
            return TrackDownload(() => base.DownloadLasterFileVersion(webUrl, webId, listId, listTitle, listItemId, listItemTitle, latestFile, incompleted),
                webId, webUrl, listId, listTitle, listItemId, listItemTitle, latestFile.ServerUrl, latestFile.ServerFileName, latestFile.ServerVersionLable, incompleted);
        }

        /// <summary>
        /// runs one download between its start and its success or failure report; a failed download is recorded and gives 0.
        /// </summary>
        private long TrackDownload(Func<long> download, Guid webId, string webUrl, Guid listId, string listTitle, int listItemId, string listItemTitle, string fileUrl, string fileName, string version, ArcListItemIncomplete incompleted)
        {
            // Download indexes are 1-based and shared by file versions, latest versions and
            // attachments.
            int index = Interlocked.Increment(ref this._fileIndex);
            ProgressManager.Instance.FileDownloadStart(fileName, index);
            try
            {
                long length = download();
                ProgressManager.Instance.FileDownloadSuccess(listId, listItemId, fileName, version, length, ToFileSize(length), index);
                return length;
            }
            catch (Exception ex) when (!IsJobStopping(ex))
            {
                // Returning 0 lets the caller add no bytes and go on to the next file. Stopping
                // exceptions skip this catch, so they get no failure report.
                DownloadFailed(webId, webUrl, listId, listTitle, listItemId, listItemTitle, fileUrl, fileName, version, ex, index, incompleted);
                return 0;
            }
        }

        private void DownloadFailed(Guid webId, string webUrl, Guid listId, string listTitle, int listItemId, string listItemTitle, string fileUrl, string fileName, string version, Exception ex, int index, ArcListItemIncomplete incompleted)
        {
            // The failure is reported even for a missing file. Only the failure count and the
            // incomplete record below depend on the kind of failure.
            ProgressManager.Instance.FileDownloadFailed(webId, webUrl, listId, listTitle, listItemId, listItemTitle, fileUrl, fileName, version, ex, index);

            // a file that is no more on the server is skipped; any other failure takes the list item again next time
            if (ExceptionHandlerFactory.Instance.IsFileNotFound(ex))
                return;

            // Only failures other than file-not-found turn the result into CompletedWithWarning.
            Interlocked.Increment(ref this._fileFailedCount);
            if (incompleted == null)
            {
                // When the caller passes no record, a new one is made for this item as Update,
                // since nothing marks the item as new.
                incompleted = new ArcListItemIncomplete() { ListItemId = listItemId };
                incompleted.SetChangeHistory(NewChangeHistory(ChangeReason.Update));
            }
            // When the caller passed a record, these ids are set on that same object.
            incompleted.ListId = listId;
            incompleted.WebId = webId;
            SaveIncomplete(() => this._dbAccessForBackupChange.UpdateListItemIncompleted(listId, incompleted), "list item", string.Format("{0}/{1}", listTitle, listItemId));
        }

        private static List<ChangeDetail> NewChangeHistory(ChangeReason reason)
        {
            // Insert wins over any other flag. Insert|Update gives Insert; Update or NoChange
            // gives Update.
            ChangeReason changeReason = reason.HasFlag(ChangeReason.Insert) ? ChangeReason.Insert : ChangeReason.Update;
            return new List<ChangeDetail>(1) { new ChangeDetail(changeReason, DateTime.Now) };
        }

        private static void SaveIncomplete(Action save, string objectType, string name)
        {
            try
            {
                save();
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("Can not mark the {0} [{1}] as incomplete: {2}", objectType, name, ex.Message));
            }
        }

        private static int ToFileSize(long length)
        {
            // Clamps to int.MaxValue. A file of 3,221,225,472 bytes is reported as 2,147,483,647,
            // while the long length returned by TrackDownload is unchanged.
            return length > int.MaxValue ? int.MaxValue : (int)length;
        }

        private static bool IsJobStopping(Exception ex)
        {
            // Cancellation and exit exceptions always count as stopping. Any other exception
            // counts as stopping once the cancel flag is set or GetExistReason returns true, so
            // failures during a stop are never recorded.
            if (ex is OperationCanceledException || ex is Office365ExistException)
                return true;

            ExistReason existReason;
            return ExceptionHandlerFactory.Instance.GetCanceledFlag() || ExceptionHandlerFactory.Instance.GetExistReason(out existReason);
        }
    }
}
