/*
 * Backs up a SharePoint list item's attachments or file content by queueing download tasks on
 * TaskManager: one per attachment, or one per file version plus one for the current file. Each
 * task gets a client context from SharePointContextPool for the parent web's URL. It reloads what
 * it needs in that context and passes the download to FileUploadAndDownloadService along with
 * RootFolder. TaskManager must be assigned before either save method runs, because both use it
 * directly. Failures inside the file-download tasks are reported to ProgressManager and to the
 * caller's callback instead of escaping the task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.SharePoint.Service;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint.Network.Model;
using Pellara.Office365.SharePoint.Network.Utils.File;
using Pellara.Office365.Util;

namespace Pellara.Office365.SharePoint.Network
{
    /// <summary>
    /// Built with the site root and backup folder; TaskManager has to be assigned separately after
    /// construction.
    /// </summary>
    class DefaultArcListItemFileServiceForBackup : IArcListItemFileServiceForBackup
    {
        /// <summary>
        /// Site root that selects the SharePointContextPool instance; every query in this class
        /// goes through that instance.
        /// </summary>
        public readonly UriEx RootUri;
        internal DefaultArcListItemFileServiceForBackup(UriEx rootUri, string rootFolder)
        {
            RootUri = rootUri;
            RootFolder = rootFolder;
        }

        #region IArcListItemFileService Members

        /// <summary>
        /// Queue that runs the download work; both save methods need it to be set.
        /// </summary>
        public ITaskManager TaskManager { get; set; }
        /// <summary>
        /// Destination folder for every download; queued tasks read it when they run, so a later
        /// change affects tasks that have not started yet.
        /// </summary>
        public string RootFolder { get; set; }

        /// <summary>
        /// Queues one download task per attachment already held on the item's client object; no
        /// server request is made here, so the attachments are whatever was loaded with the item.
        /// </summary>
        public void SaveListItemAsAttachment(IArcWeb parentWeb, IArcList parentList, IArcListItem arcListItem, SelectType parentListSelectType, Action actionForFailed)
        {
            ListItem m = (arcListItem as ArcListItemWithClientObject).ClientObject;
            foreach (var attachment in m.AttachmentFiles)
            {
                // Each iteration captures its own attachment, so every queued task downloads a
                // different file even though the tasks run later.
                TaskManager.InsertTask(() =>
                {
                    SharePointContextPool.GetInstance(RootUri).ExecuteQuery(parentWeb.Url, (context) => {
                        FileUploadAndDownloadService.DownloadFile_Attachment(context, attachment, RootFolder);
                    }, "Save [{0}][{1}] List Item [{2}]'s Attachments [{3}]", parentWeb.Url, parentList.Title, arcListItem.Id, attachment.FileName);
                }
                    , TaskType.Download, "Save [{0}][{1}] List Item [{2}]'s Attachments [{3}]", parentWeb.Url, parentList.Title, arcListItem.Id, attachment.FileName);
            }
        }

        /// <summary>
        /// Loads the item's file metadata on the calling thread, then queues one task per
        /// historical version and one for the current version. Each task reloads the item in its
        /// own context before downloading. saveVersionListItems is called after all tasks have been
        /// queued.
        /// </summary>
        public void SaveListItemAsFile(IArcWeb parentWeb, IArcList parentList, IArcListItem arcListItem, SelectType parentListSelectType, Action<IEnumerable<IArcVersionListItem>> saveVersionListItems, Action<Guid, int> actionForFailed)
        {   
            ListItem listItem=null;
            ArcListItemWithClientObject itemWithClientObject = arcListItem as ArcListItemWithClientObject;
            // The listItem loaded here supplies the version list, the file name used in task
            // descriptions, and the file UniqueId reported when a task fails.
            SharePointContextPool.GetInstance(RootUri).ExecuteQuery(parentWeb.Url, (context) => {
                ClientContext cctx = context;
                ListItem m = itemWithClientObject.ClientObject;
                List list = cctx.Web.Lists.GetById(parentList.Id);
                listItem = list.GetItemById(arcListItem.Id);
                cctx.Load(listItem, LoadQueryExpression.expression_listItemForFileBaseInfo);
                cctx.ExecuteQuery();
            }, "Load item for Downloading [{0}][{1}] List Item [{2}]'s Files", parentWeb.Url, parentList.Title, arcListItem.Id);
            // Capacity matches the number of versions loaded above.
            List<IArcVersionListItem> result = new List<IArcVersionListItem>(listItem.File.Versions.Count);
            
            ///downalod all versions
            foreach (var version in listItem.File.Versions)
            {
                // version is captured per iteration, so each task targets a single version label.
                TaskManager.InsertTask(() =>
                {
                    ListItem listItemForVersion = null;
                    try
                    {
                        // The item is loaded again inside the task's context because the objects
                        // from the first load are tied to that earlier context.
                        SharePointContextPool.GetInstance(RootUri).ExecuteQuery(parentWeb.Url, (context) => {
                            SharePointContextPool.ExecuteQuery(context, (cxt) => {
                                ListItem m = itemWithClientObject.ClientObject;
                                List list = cxt.Web.Lists.GetById(parentList.Id);
                                listItemForVersion = list.GetItemById(arcListItem.Id);
                                cxt.Load(listItemForVersion, LoadQueryExpression.expression_listItemForFile);
                                cxt.ExecuteQuery();
                            }, "Load item for Downloading [{0}][{1}] List Item [{2}]'s Files for versions", parentWeb.Url, parentList.Title, arcListItem.Id);
                            // Versions are matched by VersionLabel because the captured version
                            // comes from the earlier load; if the label is no longer present,
                            // nothing is downloaded and no failure is reported.
                            FileVersion fileVersion = listItemForVersion.File.Versions.Where(m => m.VersionLabel == version.VersionLabel).FirstOrDefault();
                            if (fileVersion != null)
                            {
                                FileUploadAndDownloadService.DownloadFile_OneVersion(context, fileVersion, listItemForVersion, RootFolder, parentList,parentWeb);
                            }
                        }, "Downloading [{0}][{1}] List Item [{2}]'s Files", parentWeb.Url, parentList.Title, arcListItem.Id);
                    }
                    catch (Exception ex)
                    {
                        // The message joins the relative URL and the label; for example,
                        // /Docs/a.txt with version 1.0 gives [/Docs/a.txt],version:1.0.
                        ProgressManager.Instance.FileDownloadFailed(string.Format("[{0}],version:{1}", itemWithClientObject.RelativeUrl, version.VersionLabel), ex);
                        // Reports the UniqueId from the first load together with the ID of the
                        // version that failed.
                        actionForFailed(listItem.File.UniqueId, version.ID);
                    }
                }, TaskType.Download, "Download [{0}][{1}] List Item [{2}] file [{3}]'s version [{4}]", parentWeb.Url, parentList.Title, (arcListItem as IArcListItemEx).RelativeUrl, listItem.File.Name, version.VersionLabel);
            }

            ///download latest version
            TaskManager.InsertTask(() =>
            {
                // Current-version task: it reloads the item the same way as the version tasks but
                // downloads the current file without matching a label.
                ListItem listItemForLatestVersion = null;
                try
                {
                    SharePointContextPool.GetInstance(RootUri).ExecuteQuery(parentWeb.Url, (context) => {
                        SharePointContextPool.ExecuteQuery(context, (cxt) => {
                            ListItem m = itemWithClientObject.ClientObject;
                            List list = cxt.Web.Lists.GetById(parentList.Id);
                            listItemForLatestVersion = list.GetItemById(arcListItem.Id);
                            cxt.Load(listItemForLatestVersion, LoadQueryExpression.expression_listItemForFile);
                            cxt.ExecuteQuery();
                        }, "Load item for Downloading [{0}][{1}] List Item [{2}]'s Files lastestVersion", parentWeb.Url, parentList.Title, arcListItem.Id);
                        FileUploadAndDownloadService.DownloadFile_LatestVersion(context, listItemForLatestVersion, RootFolder, parentList, parentWeb);
                    }, "Downloading [{0}][{1}] List Item [{2}]'s Files Latest version", parentWeb.Url, parentList.Title, arcListItem.Id);
                }
                catch (Exception ex)
                {
                    ProgressManager.Instance.FileDownloadFailed(itemWithClientObject.RelativeUrl, ex);
                    // Passes -1 as the version ID when the current-version download fails.
                    actionForFailed(listItem.File.UniqueId, -1);
                }
            }, TaskType.Download, "Download [{0}][{1}] List Item [{2}] file [{3}]'s latest version", parentWeb.Url, parentList.Title, arcListItem.Id, listItem.File.Name);


            // Runs once every version task and the latest-version task have been handed to
            // TaskManager.
            saveVersionListItems(result);
        }

        /// <summary>
        /// Does nothing: no download is queued for folder items.
        /// </summary>
        public void SaveListItemAsFolder(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType)
        {
        }

        /// <summary>
        /// No-op in this backup service; actionForFailed is never invoked.
        /// </summary>
        public void DeleteListItemAsAttachment(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType, Action actionForFailed)
        {
        }

        /// <summary>
        /// No-op as well; nothing is deleted and the callback is not called.
        /// </summary>
        public void DeleteListItemAsFile(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType, Action<Guid, int> actionForFailed)
        {
        }

        #endregion
    }
}
