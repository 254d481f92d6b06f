/*
 * Describes which files of one list item are to be downloaded during backup. Server metadata of
 * current files, file versions and attachments is first indexed per list in ListFileInfos and
 * ListAttachmentInfos. The static NewFile, NewFileVersion and NewAttachment factories then join
 * each on-disk record to that metadata by list item id plus version id or file name, yielding
 * DefaultFileInfo and DefaultAttachmentInfo objects. These are gathered in a DefaultFileCollection
 * that also holds the change reason, change time and display name and reports file counts. The
 * indexes must be filled before the factories run, because every lookup throws for an absent key.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Util;
using System.IO;
using Microsoft.Online.SharePoint.TenantAdministration;
using SPWeb = Microsoft.SharePoint.Client.Web;
using SPList = Microsoft.SharePoint.Client.List;
using SPField = Microsoft.SharePoint.Client.Field;
using SPFileVersion = Microsoft.SharePoint.Client.FileVersion;
using SPListItemCollection = Microsoft.SharePoint.Client.ListItemCollection;
using SPListItem = Microsoft.SharePoint.Client.ListItem;
using SPSecurableObject = Microsoft.SharePoint.Client.SecurableObject;
using SPUserCollection = Microsoft.SharePoint.Client.UserCollection;
using SPFolderCollection = Microsoft.SharePoint.Client.FolderCollection;
using SPFolder = Microsoft.SharePoint.Client.Folder;
using SPFieldCollection = Microsoft.SharePoint.Client.FieldCollection;
using Attachment = Microsoft.SharePoint.Client.Attachment;
using View = Microsoft.SharePoint.Client.View;
using SPSite = Microsoft.SharePoint.Client.Site;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Db;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    /// <summary>
    /// Index of server-side file metadata for one list, keyed
    /// "&lt;ListItemId&gt;_&lt;versionId&gt;"; an item's current file uses version id 0, and older
    /// versions use their ArcFileVersion.ID.
    /// </summary>
    class ListFileInfos
    {
        private Dictionary<string,FileInfo> files;

        public ListFileInfos(int count)
        {
            // The count only presizes the dictionary; more entries can still be added.
            files = new Dictionary<string,FileInfo>(count);
        }

        internal void AddFileInfos(List<ArcFile> newListFiles)
        {
            foreach (var file in newListFiles)
            {
                // Current files take version slot 0, so item 7 maps to key "7_0", and adding the
                // same item again overwrites the earlier entry.
                files[string.Format("{0}_{1}", file.ListItemId, 0)] = new FileInfo()
                {
                    FileId = file.UniqueId,
                    ServerFileName = file.Name,
                    ServerFileTitle = file.Title,
                    ServerUrl = file.ServerRelativeUrl,
                    ServerVersionId = 0,
                    ServerVersionLable = file.UIVersionLabel,
                    Size = file.Length
                };
            }
        }

        internal void AddFileInfos(List<ArcFileVersion> updateFileVersions)
        {
            foreach (var fileVersion in updateFileVersions)
            {
                // Versions carry only a URL, so name, title and URL all receive fileVersion.Url;
                // item 7 with version 512 maps to key "7_512".
                files[string.Format("{0}_{1}", fileVersion.ListItemId, fileVersion.ID)] = new FileInfo()
                {
                    FileId = fileVersion.FileId,
                    ServerFileName = fileVersion.Url,
                    ServerFileTitle = fileVersion.Url,
                    ServerUrl = fileVersion.Url,
                    ServerVersionId = fileVersion.ID,
                    ServerVersionLable = fileVersion.VersionLabel,
                    Size = fileVersion.Size
                };
            }
        }

        internal FileInfo GetFileInfo(int listItemId, int id)
        {
            // Uses the dictionary indexer, so a pair that was never added throws
            // KeyNotFoundException instead of returning null.
            return files[string.Format("{0}_{1}", listItemId, id)];
        }
    }

    class FileInfo
    {
        public Guid FileId { get; set; }
        public string ServerFileTitle { get; set; }
        public int ServerVersionId { get;  set; }
        public string ServerVersionLable { get; set; }
        public string ServerUrl { get; set; }
        public string ServerFileName { get; set; }
        public long Size { get; set; }
    }

    /// <summary>
    /// Attachment metadata for one list, keyed "&lt;ListItemId&gt;_&lt;FileName&gt;", since
    /// attachments have no version id.
    /// </summary>
    class ListAttachmentInfos
    {
        private Dictionary<string, AttachmentInfo> attachmentsInfo;

        public ListAttachmentInfos(int count)
        {
            attachmentsInfo = new Dictionary<string, AttachmentInfo>(count);
        }

        internal void AddAttachments(List<ArcAttachment> newAttachments)
        {
            foreach (var attachment in newAttachments)
            {
                // Only the name and the server URL are copied; a repeated item and file name
                // overwrites the earlier entry.
                attachmentsInfo[string.Format("{0}_{1}", attachment.ListItemId, attachment.FileName)] = new AttachmentInfo()
                {
                    ServerFileName = attachment.FileName,
                    ServerUrl = attachment.ServerRelativeUrl
                };
            }
        }

        internal AttachmentInfo GetAttachment(int listItemId, string fileName)
        {
            // A missing key throws KeyNotFoundException, as with file lookups.
            return attachmentsInfo[string.Format("{0}_{1}", listItemId, fileName)];
        }
    }

    class AttachmentInfo
    {
        public string ServerUrl { get; set; }
        public string ServerFileName { get; set; }
        public int Size { get; set; }
    }

    /// <summary>
    /// Attachment handed to the download step: its local path on disk plus server URL, name and
    /// size.
    /// </summary>
    public class DefaultAttachmentInfo : IArcAttachmentForDownloading
    {
        public string LocalFilePath
        {
            get;
            set;
        }

        public string ServerUrl
        {
            get;
            set;
        }

        public string ServerFileName
        {
            get;
            set;
        }

        public long Size { get; set; }
    }

    /// <summary>
    /// File or file version handed to the download step, pairing server metadata with the local
    /// path it is stored at.
    /// </summary>
    public class DefaultFileInfo : IArcFileVersionForDownloading
    {
        public Guid FileId { get; set; }
        public string ServerFileTitle { get; set; }
        public int ServerVersionId { get; set; }
        public string ServerVersionLable { get; set; }
        public string LocalFilePath
        {
            get;
            set;
        }
        public string ServerUrl
        {
            get;
            set;
        }

        public string ServerFileName
        {
            get;
            set;
        }

        public long Size { get; set; }
    }

    /// <summary>
    /// Download set for one list item: its attachments, older file versions and current file, with
    /// the reason and time of the change.
    /// </summary>
    public class DefaultFileCollection : IArcListFileCollections
    {
        List<IArcAttachmentForDownloading> _attachments;
        List<IArcFileVersionForDownloading> _fileVersion;
        public DefaultFileCollection(DateTime now, String listItemDisplayName, int attachmentCount, bool hasFile, int fileVersionCount)
        {
            ChangeTime = now;
            _attachments = new List<IArcAttachmentForDownloading>(attachmentCount);
            // The version list stays null when fileVersionCount is zero or negative, so
            // FileVersions then returns null and AddFileVersion must not be called; attachments
            // always get a list.
            if (fileVersionCount > 0)
            {
                _fileVersion = new List<IArcFileVersionForDownloading>(fileVersionCount);
            }
            ListItemDisplayName = listItemDisplayName;
        }

        public IEnumerable<IArcAttachmentForDownloading> Attachments
        {
            get
            {
                return _attachments;
            }
        }

        public IEnumerable<IArcFileVersionForDownloading> FileVersions
        {
            get
            {
                return _fileVersion;
            }
        }

        public IArcFileVersionForDownloading LatestFile
        {
            get;
            set;
        }

        public Model.ChangeReason ChangeReason { get; set; }
        public DateTime ChangeTime { get; set; }
        public string ListItemDisplayName { get; set; }

        /// <summary>
        /// Joins an on-disk attachment record to its indexed server metadata, so the attachment
        /// must already be in attachmentInfos.
        /// </summary>
        internal static IArcAttachmentForDownloading NewAttachment(ArcListItemAttachmentDisk attachment, ListAttachmentInfos attachmentInfos)
        {
            var info = attachmentInfos.GetAttachment(attachment.ListItemId, attachment.FileName);
            var defaultInfo = new DefaultAttachmentInfo()
            {
                LocalFilePath = attachment.LocalPath,
                ServerFileName = info.ServerFileName,
                ServerUrl = info.ServerUrl,
                Size = info.Size
            };

            return defaultInfo;
        }
        internal static IArcFileVersionForDownloading NewFile(ArcListItemFileDisk fileDisk, ListFileInfos fileInfos)
        {
            // Uses the disk record's Id as the version id, so a current file matches only when
            // that Id is 0, the slot that AddFileInfos(List<ArcFile>) fills.
            var info = fileInfos.GetFileInfo(fileDisk.ListItemId, fileDisk.Id);
            var defaultInfo = new DefaultFileInfo()
            {
                Size = info.Size,
                FileId = info.FileId,
                LocalFilePath = fileDisk.LocalPath,
                ServerFileName = info.ServerFileName,
                ServerFileTitle = info.ServerFileTitle,
                ServerUrl = info.ServerUrl,
                ServerVersionId = info.ServerVersionId,
                ServerVersionLable = info.ServerVersionLable
            };

            return defaultInfo;
        }
        /// <summary>
        /// Same lookup and copy as NewFile; for an older version, the disk record's Id must equal
        /// the ArcFileVersion.ID used as the key.
        /// </summary>
        internal static IArcFileVersionForDownloading NewFileVersion(ArcListItemFileDisk fileDisk, ListFileInfos fileInfos)
        {
            var info = fileInfos.GetFileInfo(fileDisk.ListItemId, fileDisk.Id);
            var defaultInfo = new DefaultFileInfo()
            {
                Size = info.Size,
                FileId = info.FileId,
                LocalFilePath = fileDisk.LocalPath,
                ServerFileName = info.ServerFileName,
                ServerFileTitle = info.ServerFileTitle,
                ServerUrl = info.ServerUrl,
                ServerVersionId = info.ServerVersionId,
                ServerVersionLable = info.ServerVersionLable
            };

            return defaultInfo;
        }

        /// <summary>
        /// true maps to Add, false to Update.
        /// </summary>
        public void SetChangeResult(bool isAdd)
        {
            ChangeReason = isAdd ? Model.ChangeReason.Add : Model.ChangeReason.Update;
        }

        public void SetLatestFile(IArcFileVersionForDownloading arcFile)
        {
            LatestFile = arcFile;
        }

        public void AddAttachment(IArcAttachmentForDownloading arcAttachmentForDownloading)
        {
            _attachments.Add(arcAttachmentForDownloading);
        }

        public void AddFileVersion(IArcFileVersionForDownloading arcFileVersion)
        {
            _fileVersion.Add(arcFileVersion);
        }

        public int GetAttachmentCount()
        {
            if (_attachments != null)
            {
                return _attachments.Count;
            }
            else return 0;
        }

        /// <summary>
        /// Counts the current file as one when it is set, plus each stored version; a current file
        /// with 3 versions gives 4.
        /// </summary>
        public int GetFileCount()
        {
            int fileCount = 0;
            if (LatestFile != null)
            {
                fileCount++;
            }

            if (_fileVersion != null)
            {
                fileCount += _fileVersion.Count;
            }

            return fileCount;
        }

        /// <summary>
        /// Adds the attachments to the file count: with 2 attachments and the example above, the
        /// total is 6.
        /// </summary>
        public int GetTotalFileCount()
        {
            return GetAttachmentCount() + GetFileCount();
        }
    }
}
