/*
 * Restores the document-library files of one list from a backup session folder onto SharePoint,
 * uploading each chosen stored version in turn. BeforeUpdateListItems loads the list's archived
 * files, their earlier versions and their on-disk records into dictionaries keyed by list-relative
 * URL or list item id. UpdateExistItems and AddNewListItem read those dictionaries and hand each
 * file to UpdateFileOfListItem, which applies the conflict option and builds the candidate local
 * files with GetLocalFileInfoDict. RestoreFileWithVersionOption then uploads the chosen versions
 * through ResotreOneFile, with the current file last. ResotreOneFile checks out, uploads, stamps
 * Modified and checks in each version, and only the final upload gets the archived list item
 * metadata.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Network.Utils;
using Pellara.Office365.SharePoint.Network.Utils.File;
using Pellara.Office365.SharePoint.Protect.Backup;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;

namespace Pellara.Office365.SharePoint.Protect.Restore
{
    class RestoreListItemFile : RestoreListItem
    {
        /// <summary>
        /// Passes everything to the base and keeps its own copies of the restore option and the
        /// session root folder, which version selection and local path building read later.
        /// </summary>
        public RestoreListItemFile(Web parentWeb, List parentList, ArcList listInDb,bool isNewList, RestoreOption restoreOption, string localSessionRootFolder)
            : base(parentWeb, parentList, listInDb, isNewList, restoreOption, localSessionRootFolder)
        {
            this.m_RestoreOption = restoreOption;
            this.m_LocalSessionRootFolder = localSessionRootFolder;
        }        

        /// <summary>
        /// Re-uploads the files of items that already exist on the server, where a conflict with
        /// server content is possible, so the server item map is passed on; a new list has no such
        /// items and is left alone.
        /// </summary>
        protected override void UpdateExistItems(List<UriEx> existListItemUris, Dictionary<UriEx, ArcListItem> dictListItemUri2ListItemInDb, Dictionary<UriEx, ListItem> dictListitemUri2listItemInServer)
        {
            if (this.IsNewList)
                return;

            foreach (UriEx listItemUrlInDb in existListItemUris)
            {
                var existListItemInDb = dictListItemUri2ListItemInDb[listItemUrlInDb];
                //no need update list item of folder.
                if ((!_SelectItems.IsValid(listItemUrlInDb)) || _CreatedFolders.Contains(listItemUrlInDb))
                    continue;

                // Folders and other non-file items carry no file content, so only file items are
                // re-uploaded.
                if (existListItemInDb.FileSystemObjectType != (int)Network.Model.FileSystemType.File)
                    continue;

                //note : in OnePart_ListUri.GetListItemServerRelativeUrl(), if existListItemInDb.FileRef is URL encoded, the result maybe not expect value, so use GetListItemRelativeUrlWithoutList
                UriEx listItemRelativeUrlInDb = new UriEx(this._listUriEx.GetListItemRelativeUrlWithoutList(GetListItemFileUrl(existListItemInDb), true));

                // An empty file map means the list had no archived files, so nothing is uploaded;
                // otherwise each file item must have an entry, because the indexer throws
                // KeyNotFoundException, which is not caught here.
                if (this._dictFileUrl2FileDic.Count > 0)
                {
                    var arcFileInDb = this._dictFileUrl2FileDic[listItemRelativeUrlInDb];
                    List<ArcFileVersion> listItemFileVersionsInDb;
                    // A file with no archived earlier versions gets an empty list, so only its
                    // current version can be restored.
                    if (!this._dictFileUrl2FileVersionDic.TryGetValue(listItemRelativeUrlInDb, out listItemFileVersionsInDb))
                        listItemFileVersionsInDb = new List<ArcFileVersion>(0);

                    var updatedFile = this.UpdateFileOfListItem(existListItemInDb, arcFileInDb, listItemFileVersionsInDb, this.ParentListInServer, dictListitemUri2listItemInServer);
                }
            }
        }

        /// <summary>
        /// Restores a file item that is not on the server; no server item map is passed, so
        /// UpdateFileOfListItem finds no conflicting item under any conflict option and uploads
        /// without an existing file.
        /// </summary>
        protected override void AddNewListItem(ArcListItem addListItemInDb, string newListItemParentFolderUrl)
        {
            try
            {
                //note : in OnePart_ListUri.GetListItemServerRelativeUrl(), if existListItemInDb.FileRef is URL encoded, the result maybe not expect value, so use GetListItemRelativeUrlWithoutList
                UriEx listItemRelativeUrlInDb = new UriEx(this._listUriEx.GetListItemRelativeUrlWithoutList(GetListItemFileUrl(addListItemInDb), true));

                if (this._dictFileUrl2FileDic.Count > 0)
                {
                    var arcFileInDb = this._dictFileUrl2FileDic[listItemRelativeUrlInDb];
                    List<ArcFileVersion> listItemFileVersionsInDb;
                    if (!this._dictFileUrl2FileVersionDic.TryGetValue(listItemRelativeUrlInDb, out listItemFileVersionsInDb))
                        listItemFileVersionsInDb = new List<ArcFileVersion>(0);

                    var addedFile = this.UpdateFileOfListItem(addListItemInDb, arcFileInDb, listItemFileVersionsInDb, this.ParentListInServer);
                }

                // This counts the item; ResotreOneFile also counts each uploaded version and
                // catches its own upload errors, so this catch sees setup failures such as a
                // missing map entry or an unparsable version label.
                this.SuccessCount++;
            }
            catch (Exception ex)
            {
                this.FailedCount++;
                LogFactory.LogInstance.WriteException(LogLevel.Warning, string.Format("Add item [{0}] failed", addListItemInDb.DisplayName), ex, true);
            }
        }

        /// <summary>
        /// Loads the archived files, file versions and disk records of the whole list in one pass;
        /// UpdateExistItems, AddNewListItem and GetLocalFileRelativePath read the three fields it
        /// fills, so it has to run before them.
        /// </summary>
        protected override void BeforeUpdateListItems()
        {
            var arcFiles = this.DbAccess.GetListItemFiles(this.ParentListInDb.Id);
            this._dictFileUrl2FileDic = CollectionUtil.Dic_ConvertToDictionary<UriEx, ArcFile>(arcFiles, l => new UriEx(this._listUriEx.GetListItemRelativeUrlWithoutList(this.GetFileUrl(l), true).ToString()));
            // Versions record only their list item id, so this second map links each version back
            // to its file and from there to its URL.
            var dictListItemId2ArcFile = CollectionUtil.Dic_ConvertToDictionary<int, ArcFile>(arcFiles, l => l.ListItemId);

            var arcFileVersions = this.DbAccess.GetFileVersionsOfList(this.ParentListInDb.Id);
            this._dictFileUrl2FileVersionDic = new Dictionary<UriEx, List<ArcFileVersion>>(this._dictFileUrl2FileDic.Count);
            foreach (var arcFileVersion in arcFileVersions)
            {
                // Every version must belong to an archived file of this list; a version whose list
                // item id has no file throws here.
                var arcFileDb = dictListItemId2ArcFile[arcFileVersion.ListItemId];
                var listItemFileRelativeUrl = new UriEx(this._listUriEx.GetListItemRelativeUrlWithoutList(this.GetFileUrl(arcFileDb), true));
                List<ArcFileVersion> versionFiles = null;
                // Groups versions under their file's URL in the order the database returned them;
                // 4 is only the initial capacity.
                if (!this._dictFileUrl2FileVersionDic.TryGetValue(listItemFileRelativeUrl, out versionFiles))
                {
                    versionFiles = new List<ArcFileVersion>(4);
                    this._dictFileUrl2FileVersionDic.Add(listItemFileRelativeUrl, versionFiles);
                }

                versionFiles.Add(arcFileVersion);
            }

            var allListItemFileDisks = this.DbAccess.GetAllListItemFileDisks(this.ParentListInDb.Id);
            // Nested map keyed by list item id and then by the record's Id, which
            // GetLocalFileRelativePath matches against a version ID, or 0 for the current file.
            this._dictArcFileDisk = CollectionUtil.Dic_ConvertToDictionaryDic<int, int, ArcListItemFileDisk>(allListItemFileDisks, m => m.ListItemId, m => m.Id);
        }

        private Dictionary<int, Dictionary<int, ArcListItemFileDisk>> _dictArcFileDisk;

        private Dictionary<UriEx, ArcFile> _dictFileUrl2FileDic;
        private Dictionary<UriEx, List<ArcFileVersion>> _dictFileUrl2FileVersionDic;

        /// <summary>
        /// Applies the conflict option to one file and returns the last uploaded server file, or
        /// null when nothing was uploaded, the option matched no branch, or the final upload
        /// failed; a null dictItemUrlToItemInServer turns off all conflict checks.
        /// </summary>
        private File UpdateFileOfListItem(ArcListItem listItemInDb, ArcFile fileInDb, IEnumerable<ArcFileVersion> listItemFileVersionsInDb, List parentList, Dictionary<UriEx, ListItem> dictItemUrlToItemInServer = null)
        {
            File fileInServer = null;
            string fileServerRelativeUrl = this._listUriEx.ConvertRelativeUrlFromDbToServer(this.GetFileUrl(fileInDb));
            string listItemDirUrl = GetListItemDirUrl(listItemInDb);
            string parentFolderServerRelativeUrl = this._listUriEx.ConvertRelativeUrlFromDbToServer(listItemDirUrl);
            Dictionary<string, List<LocalFileInfo>> dictLocalFile = GetLocalFileInfoDict(fileInDb, listItemFileVersionsInDb);
            // Append keeps the server item and uploads each chosen version on top of its existing
            // file.
            if (this.m_RestoreOption.ConflictOption == RestoreConflictOption.Append)
            {
                ListItem listItemInServer = null;
                File existFileInServer = null;
                string listItemUrlInDb = this._listUriEx.GetListItemRelativeUrlWithoutList(this.GetListItemFileUrl(listItemInDb), true);
                if (dictItemUrlToItemInServer != null)
                {
                    // The item must be present under the same list-relative URL; a missing key
                    // throws.
                    listItemInServer = dictItemUrlToItemInServer[listItemUrlInDb];
                    existFileInServer = listItemInServer.File;
                }

                fileInServer = RestoreFileWithVersionOption(parentList, fileServerRelativeUrl, parentFolderServerRelativeUrl, dictLocalFile, existFileInServer,
                    (listItemOfFile) =>
                    {
                        this.UpdateListItem(this.ParentListInServer, listItemOfFile, listItemInDb);
                    });
            }
            else if (this.m_RestoreOption.ConflictOption == RestoreConflictOption.OverWrite)
            {
                // OverWrite deletes the server item first and then uploads as if the file were
                // new; a failed delete is only logged, so the upload still runs.
                if (dictItemUrlToItemInServer != null)
                    this.DeleteExistFileInServer(parentList, listItemInDb, fileInDb, dictItemUrlToItemInServer);

                fileInServer = RestoreFileWithVersionOption(parentList, fileServerRelativeUrl, parentFolderServerRelativeUrl, dictLocalFile, null,
                    (listItemOfFile) =>
                    {
                        this.UpdateListItem(this.ParentListInServer, listItemOfFile, listItemInDb);
                        if (listItemOfFile["HTML_x0020_File_x0020_Type"] != null && listItemOfFile["HTML_x0020_File_x0020_Type"].ToString() == "OneNote.Notebook")
                            this.UpdateOneNoteParentFolderModifyTime(listItemInDb, listItemOfFile["Modified"], dictItemUrlToItemInServer);
                    });
            }
            else if (this.m_RestoreOption.ConflictOption == RestoreConflictOption.Skip)
            {
                // Skip uploads nothing when the server already has an item at this URL, leaving
                // fileInServer null.
                bool conflictFileExist = false;
                if (dictItemUrlToItemInServer != null)
                {
                    var listItemRelativeUrlInDb = this._listUriEx.GetListItemRelativeUrlWithoutList(this.GetListItemFileUrl(listItemInDb), true);
                    conflictFileExist = dictItemUrlToItemInServer.ContainsKey(listItemRelativeUrlInDb);
                }

                if (!conflictFileExist)
                {
                    fileInServer = RestoreFileWithVersionOption(parentList, fileServerRelativeUrl, parentFolderServerRelativeUrl, dictLocalFile, null,
                        (listItemOfFile) =>
                        {
                            this.UpdateListItem(this.ParentListInServer, listItemOfFile, listItemInDb);
                        });
                }
            }


            return fileInServer;
        }

        private void UpdateOneNoteParentFolderModifyTime(ArcListItem listItemInDb, object modifiedTime, Dictionary<UriEx, ListItem> itemUrlToItemInServer)
        {
        }

        /// <summary>
        /// Chooses the list named by the version option and uploads its entries one after another,
        /// passing the File returned by each upload into the next call. With All and versions 1.0
        /// and 1.1 plus current 2.0, three uploads run and only the 2.0 one receives
        /// updateListItemForLastVersion.
        /// </summary>
        public File RestoreFileWithVersionOption(List list, String fileServerRelativeUrl, String parentFolderServerRelativeUrl, Dictionary<string, List<LocalFileInfo>> dictLocalFile, File existFileInServer, Action<ListItem> updateListItemForLastVersion)
        {
            // Stays empty when the version option matches none of the three branches, so the loop
            // does nothing; a missing key would set it to null, but GetLocalFileInfoDict always
            // fills all three keys.
            List<LocalFileInfo> localFileInfoList = new List<LocalFileInfo>();
            if (this.m_RestoreOption.VersionOption == RestoreVersionOption.All)
                dictLocalFile.TryGetValue("all", out localFileInfoList);
            else if (this.m_RestoreOption.VersionOption == RestoreVersionOption.Latest)
                dictLocalFile.TryGetValue("latest", out localFileInfoList);
            else if (this.m_RestoreOption.VersionOption == RestoreVersionOption.LatestMajor)
                dictLocalFile.TryGetValue("latestmajor", out localFileInfoList);

            int count = localFileInfoList.Count;
            int index = 0;
            // Only the first upload can meet a file that existed before the restore; the flag is
            // cleared after it, so later uploads treat the file as one this loop created.
            bool isCurrentFileExisted = existFileInServer != null;
            foreach (LocalFileInfo localfile in localFileInfoList)
            {
                // The callback that writes archived item metadata goes only to the last entry, the
                // version that ends up current.
                if (index++ == count - 1)
                    existFileInServer = this.ResotreOneFile(list, fileServerRelativeUrl, parentFolderServerRelativeUrl, existFileInServer, isCurrentFileExisted, localfile, updateListItemForLastVersion);
                else
                    existFileInServer = this.ResotreOneFile(list, fileServerRelativeUrl, parentFolderServerRelativeUrl, existFileInServer, isCurrentFileExisted, localfile);
                isCurrentFileExisted = false;
            }

            return existFileInServer;
        }

        /// <summary>
        /// Uploads one local version file. A pre-existing server file is checked out unless it is
        /// already checked out, in which case a warning is logged and the upload proceeds; a file
        /// from the previous upload is always checked out. Returns the uploaded File, or null on
        /// any failure after updating progress and counters, so the next version then uploads
        /// without a checkout.
        /// </summary>
        private File ResotreOneFile(List list, String fileServerRelativeUrl, String parentFolderServerRelativeUrl, File existFileInServer, bool existed, LocalFileInfo localfile, Action<ListItem> updateListItemForLastVersion = null)
        {
            try
            {
                ProgressManager.Instance.RestoreOneFile_Start(list.Title, fileServerRelativeUrl, localfile.LocalFilePath, localfile.LocalFileName);
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWeb.Url, (ctx) =>
                {
                    if (existed)
                    {
                        if (existFileInServer.CheckOutType == CheckOutType.None)
                        {
                            existFileInServer.CheckOut();
                            ctx.ExecuteQuery();
                        }
                        else
                            LogFactory.LogInstance.WriteWarning("File is checked out, list:{0} fileServerRelativeUrl:{1}, length:{2}, localfile:{3}, version:{4}", list.Title, fileServerRelativeUrl, fileServerRelativeUrl.Length, localfile.LocalFilePath, localfile.Version);
                    }
                    else if (existFileInServer != null)
                    {
                        existFileInServer.CheckOut();
                        ctx.ExecuteQuery();
                    }

                    // With certificate authentication, a bearer token fetched for this context's
                    // URL is written into the Authorization header of each request the context
                    // sends.
                    if (SharePointContextPoolForThread.GetInstance().Authtype == "ClientCertificate")
                    {

                        var spcontextpool =  SharePointContextPoolForThread.GetInstance();
                        string accesstoken = spcontextpool.GetAccessTokenEx(spcontextpool.Certificatepath, spcontextpool.Certificatepassword, spcontextpool.Clientid, spcontextpool.Tenantid, ctx.Url);
                        if (accesstoken != null && accesstoken.Length > 0)
                        {
                            ctx.ExecutingWebRequest += delegate (object sender, WebRequestEventArgs ex)
                            {
                                ex.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accesstoken;
                            };
                        }

                    }

                    Folder parentFolderInServer = null;
                    // A parent folder that is not in _existFolders is passed to the upload as
                    // null.
                    this._existFolders.TryGetValue(parentFolderServerRelativeUrl, out parentFolderInServer);
                    existFileInServer = FileUploadAndDownloadService.UploadFile_3(ctx, list, fileServerRelativeUrl, parentFolderInServer, localfile, 10);

                    // Loads the new file's list item so the callback and the field writes below
                    // act on the server's values.
                    ctx.Load(existFileInServer.ListItemAllFields);
                    ctx.ExecuteQuery();
                    if (updateListItemForLastVersion != null)
                    {
                        //set file properties
                        updateListItemForLastVersion(existFileInServer.ListItemAllFields);
                    }
                    //修改文件的Modified时间，这一步要放在UpdateListItem()之后
                    existFileInServer.ListItemAllFields["Modified"] = localfile.Modified;
                    // Modified comes from LocalFileInfo: a historical version's creation time or
                    // the file's archived last-modified time, both in UTC; the field write, update
                    // and check-in are all sent by the single ExecuteQuery below.
                    existFileInServer.ListItemAllFields.Update();

                    // Checks in as major or minor according to LocalFileInfo.IsMajorVersion, with
                    // the archived check-in comment.
                    if (existFileInServer.CheckOutType != CheckOutType.None)
                        existFileInServer.CheckIn(localfile.VersionComment, localfile.IsMajorVersion() ? CheckinType.MajorCheckIn : CheckinType.MinorCheckIn);

                    ctx.ExecuteQuery();
                }, "ResotreOneFile list:{0} fileServerRelativeUrl:{1}, length:{2}, localfile:{3}, version:{4}", list.Title, fileServerRelativeUrl, fileServerRelativeUrl.Length, localfile.LocalFilePath, localfile.Version);
                ProgressManager.Instance.RestoreOneFile_End(list.Title, fileServerRelativeUrl, localfile.LocalFilePath, localfile.LocalFileName);
                this.SuccessCount++;
            }
            catch (Exception)
            {
                ProgressManager.Instance.RestoreOneFile_Failed(list.Title, fileServerRelativeUrl, localfile.LocalFilePath, localfile.LocalFileName, localfile.Version);
                existFileInServer = null;
                this.FailedCount++;
            }

            return existFileInServer;
        }

        /// <summary>
        /// Returns the stored path, relative to the session root, of one version of a list item, or
        /// null when there is no disk record; callers pass 0 as versionId for the current file.
        /// </summary>
        private string GetLocalFileRelativePath(int listItemId, int versionId)
        {
            Dictionary<int, ArcListItemFileDisk> fileDisks;
            ArcListItemFileDisk item;
            if (this._dictArcFileDisk.TryGetValue(listItemId, out fileDisks) && fileDisks.TryGetValue(versionId, out item))
            {
                return item.LocalPath;
            }

            return null;
        }

        /// <summary>
        /// Builds three candidate lists for one archived file: "all" holds every matching earlier
        /// version in input order followed by the current file, "latest" only the current file, and
        /// "latestmajor" the one file whose whole-number label is highest, or nothing. Labels 1.0,
        /// 1.1 and 2.0 with current 2.1 give latestmajor 2.0.
        /// </summary>
        private Dictionary<string, List<LocalFileInfo>> GetLocalFileInfoDict(ArcFile arcFileInDb, IEnumerable<ArcFileVersion> arcFileVersionInDb)
        {
            Dictionary<string, List<LocalFileInfo>> dictLocalFile = new Dictionary<string, List<LocalFileInfo>>();
            List<LocalFileInfo> currentListVersionFileInfoList = new List<LocalFileInfo>();

            long id = arcFileInDb.ListItemId;
            string Name = arcFileInDb.Name;
            string fileRef = this.GetFileUrl(arcFileInDb);
            string uiVersionLabel = arcFileInDb.UIVersionLabel;

            List<double> listAllVersionOfFjle = new List<double>();

            Dictionary<double, LocalFileInfo> dictVer2Info = new Dictionary<double, LocalFileInfo>(4);
            double latestMajorVersion = -1;

            foreach (var version in arcFileVersionInDb)
            {
                LocalFileInfo localfile = new LocalFileInfo();
                // Versions of other list items are skipped.
                if (version.ListItemId == id)
                {
                    string fileRelativePath = this.GetLocalFileRelativePath(version.ListItemId, version.ID);
                    // Without a disk record, GetFileAbsolutionPath derives the path from the
                    // session root, file URL, version label and name.
                    if (string.IsNullOrEmpty(fileRelativePath))
                        localfile.LocalFilePath = FileUploadAndDownloadService.GetFileAbsolutionPath(this.m_LocalSessionRootFolder, fileRef, version.VersionLabel, Name);
                    else
                        localfile.LocalFilePath = IOEx.PathCombine(this.m_LocalSessionRootFolder, fileRelativePath);
                    localfile.Version = version.VersionLabel;
                    localfile.Modified = version.Created.ToUniversalTime();
                    localfile.VersionComment = version.CheckInComment;
                    currentListVersionFileInfoList.Add(localfile);
                    // XmlConvert parses culture-invariantly, so "2.1" reads as 2.1 on any machine;
                    // a non-numeric label throws and fails the whole item.
                    double dVer = XmlConvert.ToDouble(version.VersionLabel);
                    listAllVersionOfFjle.Add(dVer);
                    // Keyed by parsed label; a later entry with the same value replaces an earlier
                    // one, and the current file is added last, so it wins a tie.
                    dictVer2Info[dVer] = localfile;
                }
            }

            //create latest file info
            LocalFileInfo LatestFileInfo = new LocalFileInfo();
            double dLastestVer = XmlConvert.ToDouble(uiVersionLabel);
            listAllVersionOfFjle.Add(dLastestVer);
            string latestFileRelativePath = this.GetLocalFileRelativePath(arcFileInDb.ListItemId, 0);
            if (string.IsNullOrEmpty(latestFileRelativePath))
                LatestFileInfo.LocalFilePath = FileUploadAndDownloadService.GetFileAbsolutionPath(this.m_LocalSessionRootFolder, fileRef, uiVersionLabel, Name);
            else
                LatestFileInfo.LocalFilePath = IOEx.PathCombine(this.m_LocalSessionRootFolder, latestFileRelativePath);
            LatestFileInfo.Modified = arcFileInDb.TimeLastModified.ToUniversalTime();
            LatestFileInfo.Version = uiVersionLabel;
            LatestFileInfo.VersionComment = arcFileInDb.CheckInComment;

            //append the current file at last
            currentListVersionFileInfoList.Add(LatestFileInfo);
            dictLocalFile["all"] = currentListVersionFileInfoList;
            dictVer2Info[dLastestVer] = LatestFileInfo;

            //create latest list
            latestMajorVersion = GetLatestMajorVersion(listAllVersionOfFjle);
            List<LocalFileInfo> LatestList = new List<LocalFileInfo>();
            LatestList.Add(LatestFileInfo);
            dictLocalFile["latest"] = LatestList;

            //create latestmajor list
            List<LocalFileInfo> LatestMajorList = new List<LocalFileInfo>();
            // -1 means there is no whole-number label, as with only 0.1 and 0.2, so the list stays
            // empty and LatestMajor uploads nothing.
            if (!(latestMajorVersion == -1))
            {
                LocalFileInfo fileMajor = dictVer2Info[latestMajorVersion];
                LatestMajorList.Add(fileMajor);
            }
            dictLocalFile["latestmajor"] = LatestMajorList;

            return dictLocalFile;
        }

        /// <summary>
        /// Returns the largest label with no fractional part, or -1 if there is none, removing each
        /// fractional label from the list as it goes; [1.0, 1.5, 2.0, 2.3] loses 1.5 and 2.3 and
        /// yields 2.
        /// </summary>
        private double GetLatestMajorVersion(List<double> listAllVersions)
        {
            double lastestMajorVersion = -1;
            int majorVersion = 0;
            int index = 0;
            while (index < listAllVersions.Count)
            {
                double ver = listAllVersions[index];
                majorVersion = (int)ver;
                if ((ver - majorVersion) > 0)
                {
                    // Removal shifts the next element into this index, so index does not advance;
                    // all earlier entries are whole numbers, so Remove finds this one.
                    listAllVersions.Remove(ver);
                }
                else
                {
                    if (ver > lastestMajorVersion)
                    {
                        lastestMajorVersion = ver;
                    }
                    index++;
                }
            }

            return lastestMajorVersion;
        }

        /// <summary>
        /// Deletes the server item stored under this file's list-relative URL, if the map holds
        /// one; any error is logged and swallowed, so the caller carries on.
        /// </summary>
        public void DeleteExistFileInServer(List list, ArcListItem listItemInDb, ArcFile fileInDb, Dictionary<UriEx, ListItem> dictItemUrlToItemInServer)
        {
            try
            {
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWeb.Url, (context) =>
                {
                    string listItemUrlInDb = this._listUriEx.GetListItemRelativeUrlWithoutList(this.GetListItemFileUrl(listItemInDb), true);
                    ListItem listItemInServer = null;
                    if (dictItemUrlToItemInServer.TryGetValue(listItemUrlInDb, out listItemInServer))
                    {
                        listItemInServer.DeleteObject();
                        context.ExecuteQuery();
                    }
                }, "DeleteExistFileInServer list:{0} listItemID:{1}, itemName:{2}", list.Title, listItemInDb.Id, fileInDb.Name);
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteException(LogLevel.Error, ex.Message, ex, true);
            }
        }
    }
}
