using System;
using System.Threading;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Protect.Restore;
using Pellara.Office365.SharePoint.Util;

namespace Pellara.Office365.SharePoint.Protect
{
    /// <summary>
    /// The restore to SharePoint that the COM class runs: RestoreWorkFlow, which counts how each list ends
    /// (restored, restored in part, failed) and reports it. A list that fails does not stop the restore of the others;
    /// a cancel or an exception that ends the job does.
    /// </summary>
    public class RestoreWorkFlowEx : RestoreWorkFlow
    {
        /// <param name="userName">the account of the restore</param>
        /// <param name="password">its password, or the client id of the application for a certificate sign-in</param>
        /// <param name="rootFolder">the backup session the catalog and the files are read from</param>
        /// <param name="option">the conflict, version and new name options</param>
        /// <param name="selectedItems">what to restore</param>
        public RestoreWorkFlowEx(string userName, string password, string rootFolder, RestoreOption option, SelectedItemInUrlCollection selectedItems)
            : base(userName, password, rootFolder, option, selectedItems)
        {
        }

        /// <summary>
        /// Restore_Start runs before the work, and the finally block reports the counts even when
        /// base.Restore throws, for example on a cancel. In that case the counts cover only the
        /// lists reached so far.
        /// </summary>
        public override void Restore()
        {
            ProgressManager.Instance.Restore_Start();
            try
            {
                base.Restore();
            }
            finally
            {
                ProgressManager.Instance.RestoreListItems_RestoreListCount(this._RestoreListTotalCount.ToString());
                // Lists restored in part are reported together with failed ones in the third
                // figure. With total 5, restored 3, in part 1 and failed 1, this reports (5, 3,
                // 2).
                ProgressManager.Instance.Restore_End(this._RestoreListTotalCount, this._RestoreListSuccessCount, this._RestoreListFailedCount + this._RestoreListIncompleteCount);
                LogFactory.LogInstance.WriteInfo(string.Format("Restore lists: total {0}, restored {1}, restored in part {2}, failed {3}.",
                    this._RestoreListTotalCount, this._RestoreListSuccessCount, this._RestoreListIncompleteCount, this._RestoreListFailedCount));
            }
        }

        public override _RestoreListStatus RestoreEachList(RestoreListFromTree list)
        {
            // ParentWeb can be null. An empty url is then used in the progress and log text.
            string webUrl = list.ParentWeb == null ? string.Empty : list.ParentWeb.Url;
            _RestoreListStatus status;
            ProgressManager.Instance.RestoreEachList_Start(list.ListInDb.Title, webUrl);
            try
            {
                status = base.RestoreEachList(list);
            }
            catch (Exception ex)
            {
                // A cancel and an Office365ExistException end the whole job. Any other exception
                // marks only this list as failed, and the next list is still restored.
                if (ex is OperationCanceledException || ex is Office365ExistException)
                {
                    throw;
                }

                ProgressManager.Instance.RestoreEachList_Failed(list.ListInDb.Title, ex);
                LogFactory.LogInstance.WriteException(LogLevel.Error, string.Format("Restore list [{0}][{1}] of web [{2}] failed.", list.ListInDb.Title, list.ListInDb.Id, webUrl), ex, true, false);
                status = _RestoreListStatus.Failed;
            }

            switch (status)
            {
                case _RestoreListStatus.Success:
                    // Interlocked keeps the counts right if lists are restored on more than one
                    // thread.
                    Interlocked.Increment(ref this._RestoreListSuccessCount);
                    ProgressManager.Instance.RestoreEachList_End(list.ListInDb.Title, webUrl);
                    break;
                case _RestoreListStatus.Incomplete:
                    Interlocked.Increment(ref this._RestoreListIncompleteCount);
                    LogFactory.LogInstance.WriteWarning(string.Format("List [{0}] of web [{1}] is restored in part.", list.ListInDb.Title, webUrl));
                    ProgressManager.Instance.RestoreEachList_End(list.ListInDb.Title, webUrl);
                    break;
                // Every status other than Success and Incomplete counts as failed, including the
                // status set by the catch block above.
                default:
                    Interlocked.Increment(ref this._RestoreListFailedCount);
                    ProgressManager.Instance.RestoreList_Failed(list.ListInDb.Title);
                    break;
            }
            return status;
        }

        /// <summary>
        /// Whether a list was not restored, or restored in part.
        /// </summary>
        public bool IsHasListRestoreFailed()
        {
            return this._RestoreListFailedCount > 0 || this._RestoreListIncompleteCount > 0;
        }

        /// <summary>
        /// The status the COM class returns: 0 when every selected list was restored, -1 when a list failed or was restored in part.
        /// </summary>
        public int getJobStatus()
        {
            // A list restored in part also gives -1, the same as a failed list.
            return IsHasListRestoreFailed() ? -1 : 0;
        }
    }
}
