/*
 * Backs up SharePoint list items by turning each item into database records and sending them to
 * the database access object in one batch. For document libraries, the item's file and file
 * versions are included, and any attachments are added too. DoForListItemCollection passes a whole
 * batch to SaveListItems. SaveListItems builds records through GetListItemEx and ConvertCSOMToArc,
 * then saves item settings, files and attachments in that order. DoForListItem handles a single
 * item and writes its folder, attachment and file contents through FileService, marking the item
 * failed when a content save reports an error. Both DbAccess and FileService are set once in the
 * constructor and shared by every call.
 */
namespace Pellara.Office365.SharePoint.Protect
{
    using Db;
    using DbModel;
    using Exchange.Util.Setting;
    using Microsoft.SharePoint.Client;
    using Model;
    using Network;
    using Network.Model;
    using Network.Utils;
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using Log;
    using Service;
    using Util;
    using Pellara.Office365.Util;

    /// <summary>
    /// Implements both the backup-specific and general list item service interfaces, so one
    /// instance can serve either kind of caller.
    /// </summary>
    public class DefaultArcListItemServiceForBackup : IArcListItemServiceForBackup, IArcListItemService
    {
        public readonly UriEx RootUri;
        public readonly string RootFolder;
        /// <summary>
        /// Each instance has its own converter, which GetListItemEx uses to build the base
        /// ArcListItem record before file and attachment data is added.
        /// </summary>
        private IDataConvertToDb DataConvertToDb = new DataConvertToDb();

        public DefaultArcListItemServiceForBackup(UriEx rootUrl, string rootFolder)
        {
            this.RootFolder = rootFolder;
            this.RootUri = rootUrl;
            // DbAccess comes from the shared pool instance, not from a new context, so records
            // saved here go through the same pool as other services.
            this.DbAccess = SharePointDbContextPool.Instance.GetDbAccess();
            // The file service is bound to the same root URL and folder as this service, and every
            // content write in DoForListItem goes through it.
            this.FileService = NetworkServiceFactory.NewArcListItemFileServiceForBackup(rootUrl, rootFolder);
        }

        public IArcListItemFileServiceForBackup FileService { get; private set; }

        public ISharePointDbAccessForBackup DbAccess { get; private set; }

        public virtual void DoForListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType,
            ITaskManager taskManager)
        {
            // SaveListItem has an empty body in this class, so nothing is written to the database
            // at this step unless a subclass overrides it.
            SaveListItem(parentWeb, parentList, listItem, parentListSelectType);
            // The task manager is assigned before any of the file service's save calls in this
            // method.
            this.FileService.TaskManager = taskManager;
            this.FileService.SaveListItemAsFolder(parentWeb, parentList, listItem, parentListSelectType);
            // Attachments are only fetched when the item reports them; the callback marks the
            // whole item failed in the database rather than one attachment.
            if (listItem.HasAttachments)
                this.FileService.SaveListItemAsAttachment(parentWeb, parentList, listItem, parentListSelectType, () =>
                {
                    this.DbAccess.SaveOrUpdateListItemFailed(parentWeb, parentList, listItem);
                });
            // File content is saved only for document libraries whose item has a file. The first
            // callback records the saved version items, and the second logs the item's relative
            // URL and version id before marking the item failed.
            if (parentList.IsDocument() && listItem.HasFile)
                this.FileService.SaveListItemAsFile(parentWeb, parentList, listItem, parentListSelectType, versionListItems =>
                {
                    this.DbAccess.SaveArcVersionListItems(versionListItems, parentWeb, parentList, listItem);
                }, (fileGuid, versionId) =>
                {
                    var itemEx = listItem as ArcListItemWithClientObject;
                    LogFactory.LogInstance.WriteError(string.Format("SaveOrUpdateListItemFileFailed, fileRelativeUrl:{0}, versionId:{1}",
                        (listItem as IArcListItemEx).RelativeUrl, versionId));
                    this.DbAccess.SaveOrUpdateListItemFailed(parentWeb, parentList, listItem);
                });
        }

        /// <summary>
        /// Returns whatever SaveListItems returns: an empty list when the batch saved, or the full
        /// input sequence when it failed.
        /// </summary>
        public IEnumerable<IArcListItem> DoForListItemCollection(IEnumerable<IArcListItem> allListItems, IArcWeb parentWeb, IArcList parentList,
            SelectType parentListSelectType, int startIndex, int count)
        {
            LogFactory.LogInstance.WriteProg($"Save List item start");
            var result = SaveListItems(allListItems, parentWeb, parentList, parentListSelectType);
            LogFactory.LogInstance.WriteProg($"Save List item end");
            return result;
        }

        public virtual void SaveListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType)
        {

        }

        /// <summary>
        /// Builds the database record for one item and sets its parent list PID. The out values
        /// stay null when the list isn't a document library, the item has no file, or it has no
        /// attachments. The item must be an ArcListItemWithClientObject whenever it has a file or
        /// attachments, because its CSOM client object is read directly.
        /// </summary>
        protected ArcListItem GetListItemEx(IArcListItem item, IArcList parentList, IArcWeb parentWeb,
            out List<ArcAttachment> arcAttachments,
            out ArcFile arcFile, out Dictionary<int, ArcFileVersion> fileVersions)
        {
            var result = DataConvertToDb.Convert(item) as ArcListItem;
            result.ParentListPId = parentList.PID;
            arcFile = null;
            arcAttachments = null;
            fileVersions = null;
            if (parentList.IsDocument() && item.HasFile)
            {
                var itemEx = item as ArcListItemWithClientObject;
                var itemCSOM = itemEx.ClientObject;
                // The ArcFile is converted first because each version conversion below receives it
                // as the fourth parent and copies its UniqueId and PID.
                arcFile = ConvertCSOMToArc(itemCSOM.File, parentWeb, parentList, item) as ArcFile;
                fileVersions = new Dictionary<int, ArcFileVersion>(itemCSOM.File.Versions.Count);
                foreach (var fileVersion in itemCSOM.File.Versions)
                {
                    var newFileVersion = ConvertCSOMToArc(fileVersion, parentWeb, parentList, item, arcFile) as ArcFileVersion;
                    // Versions are keyed by their version ID, so two versions with the same ID
                    // would make Add throw.
                    fileVersions.Add(newFileVersion.ID, newFileVersion);
                }
            }
            if (item.HasAttachments)
            {
                var itemEx = item as ArcListItemWithClientObject;
                var itemCSOM = itemEx.ClientObject;
                var attachmentIndex = 0;
                arcAttachments = new List<ArcAttachment>(itemCSOM.AttachmentFiles.Count);
                foreach (var itemAttachment in itemCSOM.AttachmentFiles)
                {
                    var newAttachment = ConvertCSOMToArc(itemAttachment, parentWeb, parentList, item) as ArcAttachment;
                    // OrderN records enumeration order, so three attachments get 0, 1 and 2.
                    newAttachment.OrderN = attachmentIndex++;
                    arcAttachments.Add(newAttachment);
                }
            }
            return result;
        }

        /// <summary>
        /// Converts every item first and saves in three bulk calls afterward, so a failure in any
        /// conversion or save sends the whole batch to the catch block.
        /// </summary>
        public IEnumerable<IArcListItem> SaveListItems(IEnumerable<IArcListItem> allListItems, IArcWeb parentWeb, IArcList parentList,
            SelectType parentListSelectType)
        {
            try
            {
                // Count() enumerates the input once just to size the list, and the foreach below
                // enumerates it again.
                var arcListItems = new List<ArcListItem>(allListItems.Count());
                var arcFiles = new Dictionary<int, ArcFile>();
                var arcFileVersions = new Dictionary<int, Dictionary<int, ArcFileVersion>>();
                var arcAttachments = new Dictionary<int, List<ArcAttachment>>();
                var dictListItems = new Dictionary<int, ArcListItem>();

                foreach (var listItem in allListItems)
                {
                    ArcFile arcFile=null;
                    Dictionary<int, ArcFileVersion> fileVersions = null;
                    List<ArcAttachment> attachments = null;
                    var itemDb = GetListItemEx(listItem, parentList, parentWeb, out attachments, out arcFile, out fileVersions);
                    arcListItems.Add(itemDb);
                    // A second item with the same converted Id makes Add throw, which fails the
                    // whole batch.
                    dictListItems.Add(itemDb.Id, itemDb);
                    if (arcFile != null)
                    {
                        arcFiles.Add(itemDb.Id, arcFile);
                        // An empty version dictionary is not stored, so SaveArcFiles sees only
                        // files that actually have versions.
                        if (fileVersions != null && fileVersions.Count > 0)
                        {
                            arcFileVersions.Add(itemDb.Id, fileVersions);
                        }
                    }
                    if(attachments!=null && attachments.Count>0)
                    {
                        // Attachments are keyed by the source item's Id, while files and versions
                        // are keyed by the converted record's Id.
                        arcAttachments.Add(listItem.Id, attachments);
                    }
                }
                // Settings are saved before files and attachments, and all three calls receive the
                // same per-list data built in the loop above.
                this.DbAccess.SaveArcListItemSettings(parentList, allListItems,arcListItems);
                this.DbAccess.SaveArcFiles(parentWeb, parentList, dictListItems, arcFiles, arcFileVersions);
                this.DbAccess.SaveArcAttachments(parentList, dictListItems, arcAttachments);
                // An empty result tells the caller that no item from this batch needs to be
                // treated as failed.
                return new List<IArcListItem>(0);
            }
            catch (Exception)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("Save [{0}]'s list [{1}][{2}]'s list items failed.",
                    parentWeb.Url, parentList.Title, parentList.Id));
                try
                {
                    // Every item in the batch is marked failed, including items that were
                    // converted without error.
                    foreach (var item in allListItems)
                        this.DbAccess.SaveOrUpdateListItemFailed(parentWeb, parentList, item);
                }
                catch (Exception)
                {
                    LogFactory.LogInstance.WriteError(string.Format("Save [{0}]'s list [{1}][{2}]'s failed list items failed.",
                        parentWeb.Url, parentList.Title, parentList.Id));
                    // If marking items failed also throws, the exception is rethrown, so the
                    // caller gets an exception instead of a list of failed items.
                    throw;
                }
                return allListItems;
            }
        }

        /// <summary>
        /// The parents must be given in the order web, list, list item, plus the already converted
        /// ArcFile at index 3 for a FileVersion. Objects that are not a File, FileVersion or
        /// Attachment produce null.
        /// </summary>
        public object ConvertCSOMToArc(object obj, params object[] parents)
        {
            // With the local server setting on, PageRenderType is stored as 0 and the path-based
            // and SiteId properties are never read.
            var isLocalServer = CloudConfig.Instance.SharePointLocalServer;
            var parentWeb = parents[0] as IArcWeb;
            var parentList = parents[1] as IArcList;
            var parentListItem = parents[2] as IArcListItem;
            if (obj is File)
            {
                var file = obj as File;
                var result = new ArcFile
                {
                    ListItemId = parentListItem.Id,
                    ListPId = parentList.PID,
                    LinkingUrl = file.LinkingUrl,
                    Level = (int)file.Level,
                    Length = file.Length,
                    IrmEnabled = file.IrmEnabled,
                    Exists = file.Exists,
                    ETag = file.ETag,
                    ListId = parentList.Id,
                    CustomizedPageStatus = (int)file.CustomizedPageStatus,
                    ContentTag = file.ContentTag,
                    MajorVersion = file.MajorVersion,
                    MinorVersion = file.MinorVersion,
                    Name = file.Name,
                    PageRenderType = (isLocalServer) ? 0 : (int)file.PageRenderType,
                    TimeCreated = file.TimeCreated,
                    TimeLastModified = file.TimeLastModified,
                    Title = file.Title,
                    UIVersion = file.UIVersion,
                    UIVersionLabel = file.UIVersionLabel,
                    UniqueId = file.UniqueId,
                    CheckOutType = (int)file.CheckOutType,
                    CheckInComment = file.CheckInComment
                };
                if (!isLocalServer)
                {
                    result.DecodedServerRelativePath = file.ServerRelativePath.DecodedUrl;
                    result.SiteId = file.SiteId;
                }
                return result;
            }
            else if (obj is FileVersion)
            {
                var file = parents[3] as ArcFile;
                var fileVersion = obj as FileVersion;
                var result = new ArcFileVersion
                {
                    ListId = parentList.Id,
                    ListItemId = parentListItem.Id,
                    ListPId = parentList.PID,
                    FileId = file.UniqueId,
                    FilePId = file.PID,
                    CheckInComment = fileVersion.CheckInComment,
                    Created = fileVersion.Created,
                    ID = fileVersion.ID,
                    IsCurrentVersion = fileVersion.IsCurrentVersion,
                    Length = fileVersion.Length,
                    Size = fileVersion.Size,
                    Url = fileVersion.Url,
                    VersionLabel = fileVersion.VersionLabel
                };
                // A failure to read the version's author only logs a warning, leaving CreatedById
                // unset; the version record is still returned.
                try
                {
                    result.CreatedById = fileVersion.CreatedBy.Id;
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteWarning(
                        $"cant set file [{file.ServerRelativeUrl}] version [{fileVersion.VersionLabel}]'s create by. {ex.Message}");
                }
                return result;
            }
            else if (obj is Attachment)
            {
                var attachment = obj as Attachment;
                var result = new ArcAttachment
                {
                    FileName = attachment.FileName,
                    ListId = parentList.Id,
                    ListItemId = parentListItem.Id,
                    ListPId = parentList.PID,
                    ServerRelativeUrl = attachment.ServerRelativeUrl
                };
                // On a local server, only FileName and ServerRelativeUrl are stored, and both
                // decoded path URLs stay unset.
                if (!isLocalServer)
                {
                    result.FileNameAsPathDecodeUrl = attachment.FileNameAsPath.DecodedUrl;
                    result.ServerRelativePathDecodeUrl = attachment.ServerRelativePath.DecodedUrl;
                }
                return result;
            }
            else
                return null;
        }

    }

}
