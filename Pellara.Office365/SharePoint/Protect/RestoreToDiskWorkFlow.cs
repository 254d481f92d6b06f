/*
 * Restores archived SharePoint files from a local backup session folder to a new folder on disk.
 * Restore opens the session's catalog access and then runs RestoreFile in two phases. First, each
 * selected URL is expanded through webs, lists, folders and items into source and destination path
 * pairs. File versions are filtered by the version option, and attachments are renamed by item
 * display name. Second, the pairs are logged and copied one by one. The per-list caches and the
 * pair list are instance state filled during the first phase and read by the second.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Protect.Restore;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Xml;

namespace Pellara.Office365.SharePoint.Protect
{
    public class RestoreToDiskWorkFlow
    {
        /// <summary>
        /// One planned copy: the archived file path in the session and the path it is written to
        /// under the destination folder.
        /// </summary>
        public class CopyFileInfo
        {
            public string m_From;
            public string m_To;
            public string m_strVersion;
        }
        
        public static string m_strDBFileName = "Catalog.sqlite";
        /// <summary>
        /// Cache of list id, then file PID, then that file's archived versions. It is filled one
        /// whole list at a time by GetFileVersions and is never cleared while the object lives.
        /// </summary>
        private Dictionary<Guid, Dictionary<long, List<ArcFileVersion>>> _fileVersionCache = new Dictionary<Guid, Dictionary<long, List<ArcFileVersion>>>();
        /// <summary>
        /// Cache of list id, then item id, then folder item. GetListItem fills it per list, and it
        /// is used to walk up a folder chain when building paths.
        /// </summary>
        private Dictionary<Guid, Dictionary<int, ArcListItem>> _folderIdToFolderItem = new Dictionary<Guid, Dictionary<int, ArcListItem>>();

    #region fields
    public string m_LocalSession;
        public string m_LocalDestFolder;

        // restore items
        public RestoreOption m_RestoreOption;
        public SelectedItemInUrlCollection m_SelectItems;

        private ISharePointDbAccessForRestore DbAccess { get; set; } 

        /// <summary>
        /// Set when a copy returns -1. The copy loop keeps going, and nothing in this class resets
        /// the flag, so callers read it after RestoreFile to detect partial failure.
        /// </summary>
        public bool isHasErrorWhenCopyFile = false;    // 是否出现过失败的文件

        #endregion
        /// <summary>
        /// Planned copies in discovery order. AddToRestoreFilesList keeps out exact From/To
        /// duplicates, which happen when a selection overlaps, for example a list and an item
        /// inside it.
        /// </summary>
        public List<CopyFileInfo> m_listRestoreFilesFromTo = new List<CopyFileInfo>();
        /// <summary>
        /// Distinct ids of lists touched by the selection; only its count is reported to progress
        /// at the end.
        /// </summary>
        public List<Guid> m_RestoreListGuid = new List<Guid>();

        public RestoreToDiskWorkFlow(string localSession, string localDestFolder, RestoreOption restoreOption, SelectedItemInUrlCollection selectItems)
        {
            // Trailing backslashes are trimmed because later paths append a URL that starts with a
            // slash, so "C:\s\" plus "/sites" becomes "C:\s\sites" and not a doubled separator.
            m_LocalSession = localSession.TrimEnd('\\');
            // Each run writes under its own "Restore_" subfolder stamped to the second, so two
            // runs started in the same second share a folder.
            m_LocalDestFolder = localDestFolder + "\\Restore_" + DateTime.Now.ToString("yyyyMMddHHmmss");
            m_RestoreOption = restoreOption;
            m_SelectItems = selectItems;
        }


        // 打印需要恢复的附件的信息
        private void LogRestoreFiles()
        {
            LogFactory.LogInstance.WriteInfo("Need restore below files:");
            LogFactory.LogInstance.WriteInfo("******");
            foreach (var item in this.m_listRestoreFilesFromTo)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("src:{0}, dest:{1}", item.m_From, item.m_To));
            }
            LogFactory.LogInstance.WriteInfo("******");
        }


        public void Restore()
        {
            LogFactory.LogInstance.WriteInfo(string.Format("Restore start"));
            // DbAccess must exist before RestoreFile runs; every lookup in the collection phase
            // goes through it. RestoreFile is public but relies on this assignment.
            DbAccess = new ISharePointDbAccessForRestore(m_LocalSession);

            RestoreFile();

            LogFactory.LogInstance.WriteInfo(string.Format("Restore end"));
        }




        public void RestoreFile()
        {
            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format("RestoreFile start"));


                // Phase one only collects paths; nothing is copied until every selected item has
                // been expanded, so the full plan is logged first.
                foreach (var item in m_SelectItems)
                {
                    // Cancellation is checked before every selected item and again before every
                    // copy, so a cancel takes effect between units of work.
                    ProgressManager.Instance.IsJobCanceled();
                    ExceptionHandlerFactory.Instance.IsCanceled();

                    TypeAndPID item_url_backup = item.GetUrl_RB();

                    // The selection type picks the depth. None means a whole web, recursed through
                    // sub-webs. List means every file and attachment in the list. Folder, item and
                    // attachment are resolved from the single item. Any other type adds nothing.
                    if(item_url_backup.Type == SPItemType.None)
                    {
                        GetFilesInWeb(item_url_backup.Pid);
                    }
                    else if(item_url_backup.Type == SPItemType.List)
                    {
                        GetFilesInList(item_url_backup.ListId, item_url_backup.Pid);
                    }
                    else if(item_url_backup.Type == SPItemType.Folder
                            || item_url_backup.Type == SPItemType.Item
                            || item_url_backup.Type == SPItemType.Attachment)
                    {
                        GetFileInItem(item_url_backup.ListId, item_url_backup.Pid);
                    }
                    
                }

                LogRestoreFiles();

                foreach (var copyFileInfo in this.m_listRestoreFilesFromTo)
                {
                    ProgressManager.Instance.IsJobCanceled();
                    ExceptionHandlerFactory.Instance.IsCanceled();

                    // Destination directories are created on demand per file, because the tree
                    // under the timestamped folder does not exist yet.
                    string strDir = IOEx.GetParentDirectory(copyFileInfo.m_To, true);
                    if (!IOEx.DirectoryExist(strDir))
                    {
                        IOEx.CreateDirectory(strDir);
                    }

                    LogFactory.LogInstance.WriteInfo(string.Format("Copy file start, {0}", copyFileInfo.m_From));
                    var size = IOEx.FileCopy(copyFileInfo.m_From, copyFileInfo.m_To, false);
                    // A failed copy is recorded and skipped instead of thrown, so one unreadable
                    // file does not stop the rest of the restore.
                    if (size == -1)
                    {
                        this.isHasErrorWhenCopyFile = true;
                    }
                    LogFactory.LogInstance.WriteInfo(string.Format("Copy file end, {0}", copyFileInfo.m_From));
                }

                LogFactory.LogInstance.WriteInfo(string.Format("RestoreFile end"));

                ProgressManager.Instance.RestoreListItems_RestoreListCount(this.m_RestoreListGuid.Count().ToString());
            }
            catch (Exception ex)
            {
                // Cancellation passes through without being logged as an error; every other
                // exception is logged and then rethrown unchanged.
                if (ex is OperationCanceledException)
                {
                    throw;
                }

                LogFactory.LogInstance.WriteException(LogLevel.Chief, "RestoreFile Error!!!", ex, true, false);
                throw;
            }
        }


        /// <summary>
        /// Depth-first: all sub-webs are walked before this web's own lists, so files from nested
        /// webs are planned first.
        /// </summary>
        private void GetFilesInWeb(long webPid)
        {
            IEnumerable<ArcWeb> arcWebs = this.DbAccess.GetSubWebs(webPid);
            foreach (ArcWeb arcWeb in arcWebs)
            {
                GetFilesInWeb(arcWeb.PID);
            }

            IEnumerable<ArcList> arcLists = this.DbAccess.GetSubLists(webPid);
            foreach (ArcList arcList in arcLists)
            {
                GetFilesInList(arcList.Id, arcList.PID);
            }
        }


        private void GetFilesInList(Guid listId, long listPid)
        {
            // Only items of file type are taken. Their archived files are loaded once for the
            // whole list and matched to each item by ListItemId.
            IEnumerable<ArcListItem> arcListItems = this.DbAccess.GetListItemsWhichIsFile(listId, listPid, (int)FileSystemObjectType.File);
            IEnumerable<ArcFile> arcFiles = this.DbAccess.GetArcFilesByListPid(listId, listPid);
            foreach (ArcListItem listItem in arcListItems)
            {
                IEnumerable<ArcFile> files = arcFiles.Where(m => m.ListItemId == listItem.Id);
                foreach (var file in files)
                {
                    AddFileInfo_For_FileWithVersion(file, listItem);
                }
            }


            // Attachments are gathered for the whole list independently of the file items above.
            IEnumerable<ArcAttachment> attachments = this.DbAccess.GetListItemAttachments(listId, listPid);
            foreach (var attachment in attachments)
            {
                AddFileInfo_For_Attachment(attachment);
            }

            if(!m_RestoreListGuid.Contains(listId))
            {
                m_RestoreListGuid.Add(listId);
            }
        }


        /// <summary>
        /// The lookup returns at most one item; wrapping it in an array and dropping null turns
        /// "not found" into an empty loop.
        /// </summary>
        private void GetFileInItem(Guid listId, long listItemPid)
        {
            IEnumerable<ArcListItem> listItems = new[] { this.DbAccess.GetListItemsByItemPid(listId, listItemPid) }.Where(m => m != null);
            foreach (var listItem in listItems)
            {
                if (listItem.FileSystemObjectType == (int)FileSystemObjectType.Folder)
                {
                    // For a folder, each archived file under it is added with the folder item, not
                    // its own item. AddFileInfo_For_FileWithVersion then uses the folder's FileUrl
                    // as the directory for all of them.
                    IEnumerable<ArcListItem> ArcListItemsInFolder = this.DbAccess.GetArcListItemsInFolderByFileUrl(listItem.ParentListId, listItem);
                    foreach (var ArcListItemInFolder in ArcListItemsInFolder)
                    {
                        IEnumerable<ArcFile> arcFiles = this.DbAccess.GetArcFileByListPidAndListItemId(listItem.ParentListId, ArcListItemInFolder.ParentListPId, ArcListItemInFolder.Id);
                        foreach (var arcFile in arcFiles)
                        {
                            AddFileInfo_For_FileWithVersion(arcFile, listItem);
                        }
                    }
                }
                else if (listItem.FileSystemObjectType == (int)FileSystemObjectType.File)
                {
                    IEnumerable<ArcFile> arcFiles = this.DbAccess.GetArcFileByListPidAndListItemId(listItem.ParentListId, listItem.ParentListPId, listItem.Id);
                    foreach (var arcFile in arcFiles)
                    {
                        AddFileInfo_For_FileWithVersion(arcFile, listItem);
                    }

                    IEnumerable<ArcAttachment> attachments = this.DbAccess.GetListItemAttachmentsByListPidAndListItemId(listItem.ParentListId, listItem.ParentListPId, listItem.Id);
                    foreach (var attachment in attachments)
                    {
                        AddFileInfo_For_Attachment(attachment);
                    }
                }
            }

            if (!m_RestoreListGuid.Contains(listId))
            {
                m_RestoreListGuid.Add(listId);
            }

        }


        /// <summary>
        /// The first request for a list loads all of that list's versions and groups them by
        /// FilePId, so later files in the same list cost no query. A file with no stored versions
        /// gets an empty list. The cached list itself is returned, so callers must not modify it.
        /// </summary>
        private IEnumerable<ArcFileVersion> GetFileVersions(Guid listId, long filePid)
        {
            Dictionary<long, List<ArcFileVersion>> versions;
            if (!_fileVersionCache.TryGetValue(listId, out versions))
            {
                versions = new Dictionary<long, List<ArcFileVersion>>();
                IEnumerable<ArcFileVersion> versionsOfList = this.DbAccess.GetFileVersionsOfList(listId);
               
                List<ArcFileVersion> versionsOfFile;
                foreach (ArcFileVersion version in versionsOfList)
                {
                    if (!versions.TryGetValue(version.FilePId, out versionsOfFile))
                    {
                        versionsOfFile = new List<ArcFileVersion>(8);
                        versions.Add(version.FilePId, versionsOfFile);
                    }

                    versionsOfFile.Add(version);
                }

                _fileVersionCache.Add(listId, versions);
            }

            List<ArcFileVersion> results;
            if (!versions.TryGetValue(filePid, out results))
            {
                return new List<ArcFileVersion>(0);
            }

            return results;
        }


        /// <summary>
        /// Looks up a folder item by id, loading all folders of the list on first use. The indexer
        /// throws KeyNotFoundException when the id is not a folder in that list.
        /// </summary>
        private ArcListItem GetListItem(Guid listId, int listItemId)
        {
            Dictionary<int, ArcListItem> folderCache;

            if (!_folderIdToFolderItem.TryGetValue(listId, out folderCache))
            {
                IEnumerable<ArcListItem> folderItems = this.DbAccess.GetArcListItemByType(listId, (int)FileSystemObjectType.Folder);
                folderCache = CollectionUtil.Dic_ConvertToDictionary(folderItems, m => m.Id);
                _folderIdToFolderItem.Add(listId, folderCache);
            }


            return folderCache[listItemId];
        }


        /// <summary>
        /// An item at the list root uses its stored FileDirUrl. Otherwise its directory is the full
        /// URL of its parent folder, which is rebuilt recursively.
        /// </summary>
        protected string GetListItemDirUrl(ArcListItem listItemInDb)
        {
            if (listItemInDb.FolderPId == 0)
                return listItemInDb.FileDirUrl;

            return GetListItemFileUrl(GetListItem(listItemInDb.ParentListId, listItemInDb.FolderPId));
        }


        /// <summary>
        /// Builds the URL by walking FolderPId up to a root-level item. For example, "a.docx" in
        /// folder "Sub" whose FileDirUrl is "/sites/x/Docs" gives "/sites/x/Docs/Sub/a.docx".
        /// </summary>
        protected string GetListItemFileUrl(ArcListItem listItemInDb)
        {
            string dir;

            if (listItemInDb.FolderPId == 0)
            {
                dir = listItemInDb.FileDirUrl;
            }
            else
            {
                ArcListItem curFolderItem = GetListItem(listItemInDb.ParentListId, listItemInDb.FolderPId);
                dir = GetListItemFileUrl(curFolderItem);
            }

            return String.Format("{0}/{1}", dir, listItemInDb.FileName);
        }


        /// <summary>
        /// Builds three candidate sets for one archived file: every stored version plus the current
        /// one, the current one only, and the highest whole-number version. Only the set chosen by
        /// VersionOption is queued. An option matching none of the three branches queues nothing.
        /// </summary>
        private void AddFileInfo_For_FileWithVersion(ArcFile arcFile, ArcListItem arcListItem)
        {
            string fileDir;
            if (arcListItem.FileSystemObjectType == (int)FileSystemObjectType.Folder)
            {
                fileDir = arcListItem.FileUrl;
            }
            else
            {
                fileDir = GetListItemDirUrl(arcListItem);
            }


            CopyFileInfo copyFileInfo = new CopyFileInfo();

            string fileName;
            
            string versionStr;

            const double DInValid = -1;

            List<double> AllVersions = new List<double>();
            double dLatestMajorVersion = DInValid;
            double dTmpVersion = DInValid;

            List<CopyFileInfo> Need_Copy_Files_All_Version = new List<CopyFileInfo>();
            List<CopyFileInfo> Need_Copy_Files_Latest = new List<CopyFileInfo>();
            List<CopyFileInfo> Need_Copy_Files_LatestMajor = new List<CopyFileInfo>();

            // Stored history versions come from the version table; the current version is added
            // separately after the loop from UIVersionLabel.
            IEnumerable<ArcFileVersion> versionsInDb = GetFileVersions(arcFile.ListId, arcFile.PID);
            foreach (var file in versionsInDb)
            {
                fileName = arcFile.Name;
                versionStr = file.VersionLabel;
                copyFileInfo = GetCopyFileInfo(fileDir, fileName, versionStr);
                Need_Copy_Files_All_Version.Add(copyFileInfo);

                // XmlConvert parses with the invariant culture, so labels such as "1.5" parse the
                // same on every machine locale. A label that is not a number throws
                // FormatException and aborts the whole restore.
                dTmpVersion = XmlConvert.ToDouble(versionStr);
                AllVersions.Add(dTmpVersion);
            }

            fileName = arcFile.Name;
            versionStr = arcFile.UIVersionLabel;
            copyFileInfo = GetCopyFileInfo(fileDir, fileName, versionStr);
            Need_Copy_Files_All_Version.Add(copyFileInfo);
            Need_Copy_Files_Latest.Add(copyFileInfo);

            dTmpVersion = XmlConvert.ToDouble(versionStr);
            AllVersions.Add(dTmpVersion);

            // Example: stored versions 1.0, 1.1 and 2.0 with current 2.1 give a latest major of 2,
            // which is formatted as "2.0". If only minor versions exist, such as 0.1 and 0.2, the
            // result is -1 and LatestMajor queues nothing for this file.
            dLatestMajorVersion = GetLatestMajorVersion(AllVersions);

            if (dLatestMajorVersion != DInValid)
            {
                fileName = arcFile.Name;
                versionStr = string.Format("{0}.0", dLatestMajorVersion);
                copyFileInfo = GetCopyFileInfo(fileDir, fileName, versionStr);
                Need_Copy_Files_LatestMajor.Add(copyFileInfo);
            }


            if (this.m_RestoreOption.VersionOption == RestoreVersionOption.All)
            {
                foreach (var item in Need_Copy_Files_All_Version)
                {
                    AddToRestoreFilesList(item);
                }
            }
            else if (this.m_RestoreOption.VersionOption == RestoreVersionOption.Latest)
            {
                foreach (var item in Need_Copy_Files_Latest)
                {
                    AddToRestoreFilesList(item);
                }
            }
            else if (this.m_RestoreOption.VersionOption == RestoreVersionOption.LatestMajor)
            {
                foreach (var item in Need_Copy_Files_LatestMajor)
                {
                    AddToRestoreFilesList(item);
                }
            }
        }


        /// <summary>
        /// Archived and restored copies use the same layout: root, then item directory, then
        /// "version_name". For example, session "C:\s", directory "/sites/x/Docs", version "2.0"
        /// and name "a.docx" give "C:\s\sites\x\Docs\2.0_a.docx".
        /// </summary>
        private CopyFileInfo GetCopyFileInfo(string fileDir, string fileName, string fileVersion)
        {
            CopyFileInfo copyFileInfo = new CopyFileInfo();
            copyFileInfo.m_From = string.Format("{0}{1}\\{2}_{3}", m_LocalSession, fileDir, fileVersion, fileName);
            copyFileInfo.m_To = string.Format("{0}{1}\\{2}_{3}", m_LocalDestFolder, fileDir, fileVersion, fileName);
            // Server URLs use forward slashes; they are turned into Windows separators after being
            // joined to the root.
            copyFileInfo.m_From = copyFileInfo.m_From.Replace("/", "\\");
            copyFileInfo.m_To = copyFileInfo.m_To.Replace("/", "\\");

            return copyFileInfo;
        }


        /// <summary>
        /// Drops every non-integral value from the list it is given, changing the caller's list in
        /// place, and returns the largest remaining value, or -1 if none remain. The index advances
        /// only when a value is kept, because a removal shifts the next value into the same slot.
        /// </summary>
        private double GetLatestMajorVersion(List<double> listAllVersions)
        {
            double latestMajorVersion = -1;
            int iValue = 0;
            int i = 0;
            while (i < listAllVersions.Count)
            {
                double d = listAllVersions[i];
                iValue = (int)d;
                if (d - iValue > 0)
                {
                    listAllVersions.Remove(d);
                }
                else
                {
                    if (d > latestMajorVersion)
                    {
                        latestMajorVersion = d;
                    }
                    i++;
                }
            }

            return latestMajorVersion;
        }


        private void AddFileInfo_For_Attachment(ArcAttachment attachment)
        {
            CopyFileInfo copyFileInfo = new CopyFileInfo();

            string relative_url = attachment.ServerRelativeUrl;
            int pos = relative_url.LastIndexOf('/');

            // The attachment keeps its server-relative layout under both roots. Only the
            // destination is renamed afterwards, so the source still points at the archived
            // location.
            copyFileInfo.m_From = string.Format("{0}{1}", m_LocalSession, relative_url);
            copyFileInfo.m_To = string.Format("{0}{1}", m_LocalDestFolder, relative_url);

            copyFileInfo.m_From = copyFileInfo.m_From.Replace("/", "\\");
            copyFileInfo.m_To = copyFileInfo.m_To.Replace("/", "\\");

            copyFileInfo.m_To = ChangePathFromItemIdToItemDisplayName(copyFileInfo.m_To, attachment);

            AddToRestoreFilesList(copyFileInfo);
        }


        /// <summary>
        /// If the attachment's item is found, the last segment of the file's parent directory is
        /// replaced with the item's display name. If the parent comes back as "...\Attachments\7",
        /// the result is "...\Attachments\Title\f.txt". With no matching item, the path is returned
        /// unchanged. If several items match, the last one decides.
        /// </summary>
        private string ChangePathFromItemIdToItemDisplayName(string fileFullPath, ArcAttachment attachment)
        {    
            string path;

            path = fileFullPath;

            IEnumerable<ArcListItem> listItems = this.DbAccess.GetListItemsByListPidAndItelId(attachment.ListId, attachment.ListPId, attachment.ListItemId);
            foreach (var item in listItems)
            {
                string itemDisplayName = item.DisplayName;
                string fileName = attachment.FileName;

                path = IOEx.GetParentDirectory(fileFullPath, true);

                int pos = path.LastIndexOf('\\');
                path = path.Remove(pos + 1);

                path = string.Format("{0}{1}\\{2}", path, itemDisplayName, fileName);
            }

            return path;
        }


        /// <summary>
        /// Linear duplicate check on both paths together. The same source going to two different
        /// destinations is kept twice.
        /// </summary>
        private void AddToRestoreFilesList(CopyFileInfo copyFileInfo)
        {
            bool isExist = false;
            foreach (var item in this.m_listRestoreFilesFromTo)
            {
                if(item.m_From == copyFileInfo.m_From && item.m_To == copyFileInfo.m_To)
                {
                    isExist = true;
                }
            }

            if(!isExist)
            {
                this.m_listRestoreFilesFromTo.Add(copyFileInfo);
            }
        }
    }
}
