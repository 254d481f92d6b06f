/*
 * Runs incremental backup for single SharePoint list items. For each item it reads change reasons
 * from IncrementCache for the item, its list and its web, then deletes it from the database, backs
 * it up again, or skips it. A new backup first removes the item's old local files and database
 * rows, then passes the item to the base backup service, and for a renamed folder it moves the
 * local directory. Per-thread static state links the steps: ArcListServiceForIncrement supplies
 * OldListInDb and FolderUrl2ListItem, SaveListItem leaves RenameNewItem for DoForListItem, and a
 * lazily loaded folder table rebuilds old paths from parent ids. Init clears all of it.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network.Model;
using Pellara.Office365.SharePoint.Network.Utils;
using Pellara.Office365.SharePoint.Protect.Utils;
using Pellara.Office365.SharePoint.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pellara.Office365.SharePoint.Protect
{
    /// <summary>
    /// Pairs a folder row loaded from the database with its latest version, so that rebuilding an
    /// old path can pick up a folder rename made earlier in the same run. Id always comes from the
    /// old row, so the dictionary key stays the same after SetNewListItem.
    /// </summary>
    class ArcListItemChanges
    {
        ArcListItem OldListItem;
        ArcListItem NewListItem;

        public int Id
        {
            get { return OldListItem.Id; }
        }

        /// <summary>
        /// Until SetNewListItem is called, GetListItem returns this same old row.
        /// </summary>
        public ArcListItemChanges(ArcListItem oldListItem)
        {
            OldListItem = oldListItem;
            NewListItem = OldListItem;
        }

        public void SetNewListItem(ArcListItem newListItem)
        {
            NewListItem = newListItem;
        }

        public ArcListItem GetListItem()
        {
            return NewListItem;
        }
    }

    class ArcListItemServiceForIncrement : DefaultArcListItemServiceForBackup
    {
        /// <summary>
        /// Each thread has its own values; every field starts as null and Init nulls them again.
        /// </summary>
        [ThreadStatic]
        public static DbModel.ArcList OldListInDb = null;
        /// <summary>
        /// Folder rows of the current list keyed by item id, built by
        /// InitFolderListId2FolderListItem and updated when a folder is renamed.
        /// </summary>
        [ThreadStatic]
        static Dictionary<int, ArcListItemChanges> folderListItemId2FolderListItem = null;
        /// <summary>
        /// Item built by the latest SaveListItem call, read after the base call when a folder is
        /// renamed.
        /// </summary>
        [ThreadStatic]
        static ArcListItem RenameNewItem = null;
        /// <summary>
        /// Database row of the item being handled, as it was stored before this backup.
        /// </summary>
        [ThreadStatic]
        static ArcListItem OldListItem = null;
        /// <summary>
        /// Provided for increment backup for get the parent id of [list list item] or [library list item].
        /// </summary>
        [ThreadStatic]
        public static Dictionary<string, ArcListItemWithClientObject> FolderUrl2ListItem = null;

        /// <summary>
        /// Also clears ArcListServiceForIncrement.OldListInDb, so the next job starts with no list
        /// row, folder table or folder URL table left from a previous one.
        /// </summary>
        public void Init()
        {
            RenameNewItem = null;
            folderListItemId2FolderListItem = null;
            OldListItem = null;
            OldListInDb = null;
            FolderUrl2ListItem = null;
            ArcListServiceForIncrement.OldListInDb = null;
        }

        /// <summary>
        /// Only the first call after Init queries the database; later calls keep the existing
        /// table, so it holds the folders of the list passed on that first call.
        /// </summary>
        private void InitFolderListId2FolderListItem(Guid listId)
        {
            if (folderListItemId2FolderListItem == null)
            {
                IEnumerable<ArcListItem> folderItems = DbAccessForIncrement.QueryListItemByType(listId, (int)FileSystemType.Folder);
                folderListItemId2FolderListItem = folderItems.Select(m => new ArcListItemChanges(m)).ToList().Dic_ConvertToDictionary(m => m.Id);
            }
        }

        /// <summary>
        /// Rebuilds an item's stored path by following FolderPId up through the folder table until
        /// a row with FolderPId 0, whose FileDirUrl becomes the prefix. Example: file a.docx with
        /// FolderPId 5, and folder 5 named Docs with FolderPId 0 and FileDirUrl /sites/x/Shared,
        /// gives /sites/x/Shared/Docs/a.docx. Renamed folders add their new name through
        /// GetListItem. A parent id that is not in the table makes the indexer throw
        /// KeyNotFoundException.
        /// </summary>
        private string GetFileOrFolderUrlInDb(ArcListItem listItem, bool isRecuise = false)
        {
            string folderUrl;
            if (listItem.FolderPId != 0)
            {
                var parentFolder = folderListItemId2FolderListItem[listItem.FolderPId].GetListItem();
                folderUrl = GetFileOrFolderUrlInDb(parentFolder, true);
            }
            else folderUrl = listItem.FileDirUrl;

            return string.Format("{0}/{1}", folderUrl, listItem.FileName);
        }

        DataAccessForIncrement DbAccessForIncrement = new DataAccessForIncrement();
        public ArcListItemServiceForIncrement(Office365.Util.UriEx rootUrl, string rootFolder)
            : base(rootUrl, rootFolder)
        { }

        /// <summary>
        /// The folder table is loaded first because the path rebuilding below needs it.
        /// </summary>
        public override void DoForListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType, ITaskManager taskManager)
        {
            InitFolderListId2FolderListItem(parentList.Id);

            ChangeReason listItemReason;
            var listItemNeedDeal = IncrementCache.Instance.IsListItemNeedDeal(parentList, listItem, out listItemReason);
            ChangeReason listReason;
            var listNeedDeal = IncrementCache.Instance.IsListNeedDeal(parentList.Id, true, out listReason);
            ChangeReason webReason;
            var webNeedDeal = IncrementCache.Instance.IsWebNeedDeal(parentWeb.Id, parentWeb.Url, true, out webReason);

            Log.LogFactory.LogInstance.WriteProg(string.Format("[Inc][GetFlag] item [{0}][{1}] of list [{2}][{3}][{4}]. webreason:[{5}], listreason:[{6}], listitemReason:[{7}]", listItem.RelativeUrl, listItem.Id, parentList.Title, parentWeb.Url, parentList.Id, webReason, listReason, listItemReason));
            // The recycle-bin walk up the folders runs only when no other reason already forces a
            // backup.
            bool isFolderRestoreFromRB = false;
            if ((listItemNeedDeal || ChangeReasonUtil.IsAdd(listReason) || ChangeReasonUtil.IsAdd(webReason) || ChangeReasonUtil.IsIncompleted(listReason) || ChangeReasonUtil.IsIncompleted(webReason))==false)
            {
                isFolderRestoreFromRB = isFolderRestoreFromRecycleBin(parentList, listItem);
            }
            if (ChangeReasonUtil.IsFlag(listItemReason, ChangeReason.Delete))
            {
                Log.LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Deleted] item [{0}][{1}] of list [{2}][{3}][{4}] deleted start.", listItem.RelativeUrl, listItem.Id, parentList.Title, parentWeb.Url, parentList.Id));
                // This branch removes both the incomplete marker and the stored row; it does not
                // touch local files.
                DbAccessForIncrement.DeleteListItemInCompleted(parentList.Id, listItem.Id);
                DbAccessForIncrement.DeleteListItem(parentList.Id, OldListInDb.PID, listItem.Id);
                Log.LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Deleted] item [{0}][{1}] of list [{2}][{3}][{4}] deleted end.", listItem.RelativeUrl, listItem.Id, parentList.Title, parentWeb.Url, parentList.Id));
            }
            else if (
                (listItemNeedDeal || ChangeReasonUtil.IsAdd(listReason)) ||
                (ChangeReasonUtil.IsAdd(webReason)) ||
                isFolderRestoreFromRB ||
                (ChangeReasonUtil.IsIncompleted(webReason)) ||
                (ChangeReasonUtil.IsIncompleted(listReason)))
            {
                Log.LogFactory.LogInstance.WriteDebug(string.Format("[Inc][Backup] item [{0}][{1}] of list [{2}][{3}][{4}]. webreason:[{5}], listreason:[{6}], listitemReason:[{7}], isParentFolderRestore:[{8}].", listItem.RelativeUrl, listItem.Id, parentList.Title, parentWeb.Url, parentList.Id, webReason, listReason, listItemReason, isFolderRestoreFromRB));

                // Copies the stored list's parent ids onto the in-memory list and web before the
                // item is saved again.
                if (OldListInDb != null)
                {
                    parentList.PID = OldListInDb.PID;
                    parentWeb.PID = OldListInDb.ParentWebPId;
                }

                // Old files and rows are removed only when a stored row exists and no add,
                // incomplete or restore reason applies, so the base call writes a fresh copy over
                // nothing stale.
                OldListItem = DbAccessForIncrement.QueryListItem(parentList.Id, listItem.Id);
                if (OldListItem != null &&
                    !ChangeReasonUtil.IsAdd(listReason) &&
                    !ChangeReasonUtil.IsAdd(listItemReason) &&
                    !ChangeReasonUtil.IsAdd(webReason) &&
                    !ChangeReasonUtil.IsIncompleted(webReason) &&
                    !ChangeReasonUtil.IsIncompleted(listReason) &&
                    !isFolderRestoreFromRB)
                {
                    if (OldListItem.FileSystemObjectType == (int)FileSystemType.File)
                    {
                        // Each attachment path is built from its server-relative URL: slashes
                        // become backslashes, outer backslashes are trimmed, the result is
                        // appended to RootFolder, and the file name is joined to the parent
                        // directory of that path.
                        var oldAttachments = DbAccessForIncrement.QueryAttachments(OldListInDb.Id, OldListInDb.PID, listItem.Id);
                        if (oldAttachments.Count() > 0)
                        {
                            foreach (var attachment in oldAttachments)
                            {
                                var relativePath = attachment.ServerRelativeUrl.Replace('/', '\\').Trim(new char[] { '\\' });
                                var attachmentDir = string.Format("{0}{1}", RootFolder, relativePath);
                                attachmentDir = IOEx.GetParentDirectory(attachmentDir, true);
                                var attachmentPath = IOEx.PathCombine(attachmentDir, attachment.FileName);
                                IOEx.FileDelete(attachmentPath);
                            }
                        }
                        // Document libraries also keep the main file and its versions on disk;
                        // each version sits beside the file as VersionLabel_Name, for example
                        // 2.0_a.docx.
                        if (ClientObjectExtension.IsDocument(parentList))
                        {
                            var oldFiles = DbAccessForIncrement.QueryFiles(OldListInDb.Id, OldListInDb.PID, listItem.Id);
                            // An item may own at most one file; two or more stop the item with
                            // NotSupportedException.
                            if (oldFiles.Count() > 1)
                                throw new NotSupportedException("File must be less than 2.");
                            var oldVersions = DbAccessForIncrement.QueryFileVersions(OldListInDb.Id, OldListInDb.PID, listItem.Id);
                            foreach (var oldFile in oldFiles)
                            {
                                string fileDir;
                                // The path comes from the database chain rather than the live URL,
                                // because the item may have moved or been renamed since the last
                                // backup.
                                var fileUrl = GetFileOrFolderUrlInDb(OldListItem, false);
                                var filePath = ArcFileExtension.GetFileLocalPath(oldFile, fileUrl, RootFolder, out fileDir);
                                IOEx.FileDelete(filePath);
                                foreach (var version in oldVersions)
                                {
                                    filePath = IOEx.PathCombine(fileDir, string.Format("{0}_{1}", version.VersionLabel, oldFile.Name));
                                    IOEx.FileDelete(filePath);
                                }
                            }
                        }
                    }
                    // Runs for files and folders alike, after any local cleanup.
                    DbAccessForIncrement.DeleteListItem(parentList.Id, OldListInDb.PID, listItem.Id);
                }

                // Stale incomplete and file-incomplete markers are removed before the item is
                // backed up again.
                if (ChangeReasonUtil.IsIncompleted(listItemReason))
                    DbAccessForIncrement.DeleteListItemInCompleted(parentList.Id, listItem.Id);
                if (ChangeReasonUtil.IsFlag(listItemReason, ChangeReason.FileIncompleted))
                    DbAccessForIncrement.DeleteFileInComplete(parentList.Id, listItem.Id);
                // By the time the rename block below runs, SaveListItem must have set
                // RenameNewItem for this item.
                base.DoForListItem(parentWeb, parentList, listItem, parentListSelectType, taskManager);
                // Only a folder that was stored before is handled. Its local directory moves from
                // the path rebuilt from the database to the path of the new URL. Afterwards its
                // table entry takes RenameNewItem, so children handled later rebuild their old
                // paths under the new name, which matches the moved directory.
                if (ChangeReasonUtil.IsFlag(listItemReason, ChangeReason.Rename) && OldListItem != null &&
                    !ChangeReasonUtil.IsAdd(listReason) &&
                    !ChangeReasonUtil.IsAdd(webReason) &&
                    !ChangeReasonUtil.IsIncompleted(listReason) &&
                    !ChangeReasonUtil.IsIncompleted(webReason) &&
                    OldListItem.FileSystemObjectType == (int)FileSystemType.Folder)
                {
                    var newDir = listItem.RelativeUrl;
                    var oldDir = GetFileOrFolderUrlInDb(OldListItem, true);
                    var oldLocalDir = ArcFileExtension.GetFolderLocalPath(oldDir, RootFolder);
                    var newLocalDir = ArcFileExtension.GetFolderLocalPath(newDir, RootFolder);
                    // Paths that differ only in case count as the same directory, so no move is
                    // tried.
                    if (oldLocalDir.ToLower() != newLocalDir.ToLower())
                    {
                        try
                        {
                            // Folder will be not exist in local, we must ignore this error.
                            IOEx.DirectoryMove(oldLocalDir, newLocalDir);
                        }
                        catch (Exception)
                        {
                            Log.LogFactory.LogInstance.WriteWarning(string.Format("!!!MoveDirectory [{0}] to [{1}] failed, that is meaning there is no file in this folder in SPServer, so we do not create the folder in before backup job.", oldLocalDir, newLocalDir));
                        }
                    }
                    //folder Rename, changes
                    folderListItemId2FolderListItem[RenameNewItem.Id].SetNewListItem(RenameNewItem);
                }

                Log.LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Backup] item [{0}][{1}] of list [{2}][{3}][{4}] need backup end.", listItem.RelativeUrl, listItem.Id, parentList.Title, parentWeb.Url, parentList.Id));
            }
            else
            {
                Log.LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Skip] item [{0}][{1}] of list [{2}][{3}][{4}] skip. no changes.", listItem.RelativeUrl, listItem.Id, parentList.Title, parentWeb.Url, parentList.Id));
            }
        }

        /// <summary>
        /// Walks up the parent folders held in FolderUrl2ListItem and returns true as soon as an
        /// ancestor needs handling with the RestoreAdd flag. It returns false once a parent URL is
        /// not in the table. FolderUrl2ListItem must already have been filled by
        /// ArcListServiceForIncrement.LoadListItems. An item that is not an
        /// ArcListItemWithClientObject raises an exception.
        /// </summary>
        private bool isFolderRestoreFromRecycleBin(IArcList parentList, IArcListItem listItem)
        {
            ArcListItemWithClientObject clientObjectListItem = listItem as ArcListItemWithClientObject;
            if (clientObjectListItem == null)
                throw new Exception(string.Format("Can't convert list to listitemwithobject {0}.", listItem.GetType().FullName));
            ArcListItemWithClientObject parentFolder;
            if (FolderUrl2ListItem.TryGetValue(clientObjectListItem.RelativeDirUrl, out parentFolder))
            {
                ChangeReason parentFolderReason;
                var isFolderRestore = IncrementCache.Instance.IsListItemNeedDeal(parentList, parentFolder, out parentFolderReason);
                if ((isFolderRestore == true) && (ChangeReasonUtil.IsFlag(parentFolderReason, ChangeReason.RestoreAdd)))
                {
                    return true;
                }
                else
                {
                    return isFolderRestoreFromRecycleBin(parentList, parentFolder);
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Returns without writing when the list or web is new or incomplete. Otherwise it builds
        /// the item, keeps it in RenameNewItem for the rename step in DoForListItem, and saves the
        /// item, its file, versions and attachments.
        /// </summary>
        public override void SaveListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType)
        {
            ChangeReason listReason;
            var listNeedDeal = IncrementCache.Instance.IsListNeedDeal(parentList.Id, true, out listReason);
            ChangeReason webReason;
            var webNeedDeal = IncrementCache.Instance.IsWebNeedDeal(parentWeb.Id, parentWeb.Url, true, out webReason);

            if (ChangeReasonUtil.IsAdd(listReason) || 
                ChangeReasonUtil.IsAdd(webReason) || 
                ChangeReasonUtil.IsIncompleted(listReason) || 
                ChangeReasonUtil.IsIncompleted(webReason)
                )
                return;

            ArcFile file;
            Dictionary<int, ArcFileVersion> versions;
            List<ArcAttachment> attachments;
            var item = GetListItemEx(listItem, parentList, parentWeb, out attachments, out file, out versions);
            RenameNewItem = item;

            // FolderPId 0 marks an item directly under the list's root folder;
            // GetFileOrFolderUrlInDb uses that value to stop and take FileDirUrl.
            var parentPath = listItem.RelativeDirUrl;
            if (((ClientObjectBase<List>)parentList).ClientObject.RootFolder.ServerRelativeUrl == parentPath)//Library root folder 
                item.FolderPId = 0;
            else
                item.FolderPId = GetParentFolderId(parentPath);

            //save in sqlite all type item.
            DbAccessForIncrement.SaveListItemData(parentList, listItem, item);

            // The shared save methods take dictionaries keyed by item id, so each holds at most
            // this one item; a missing file, versions or attachments leaves its dictionary empty.
            var itemMetadatas = new Dictionary<int, ArcListItem>(1) { { item.Id, item } };

            var _files = new Dictionary<int, ArcFile>();
            if (file != null)
                _files.Add(item.Id, file);

            var _versions = new Dictionary<int, Dictionary<int, ArcFileVersion>>();
            if (versions != null)
            {
                _versions.Add(item.Id, versions);
            }

            var attachmentDict = new Dictionary<int, List<ArcAttachment>>();
            if (attachments != null)
            {
                attachmentDict.Add(item.Id, attachments);
            }
            DbAccess.SaveArcFiles(parentWeb, parentList, itemMetadatas, _files, _versions);
            DbAccess.SaveArcAttachments(parentList, itemMetadatas, attachmentDict);
        }

        /// <summary>
        /// Looks up the parent by URL in the folder table. An unknown URL logs a warning and
        /// returns 0, so the item is then stored as if it sat at the root.
        /// </summary>
        private int GetParentFolderId(string folderDir)
        {
            ArcListItemWithClientObject folder;
            if (FolderUrl2ListItem.TryGetValue(folderDir, out folder))
            {
                return folder.Id;
            }
            else
            {
                Log.LogFactory.LogInstance.WriteWarning(string.Format("Can't find [{0}] parent folder list item.", folderDir));
                return 0;
            }
        }
    }
}
