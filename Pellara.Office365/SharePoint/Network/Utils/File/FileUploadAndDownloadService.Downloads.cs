using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint.Model;

namespace Pellara.Office365.SharePoint.Network.Utils.File
{
    /// <summary>
    /// Downloads of the files of loaded list items: the local path of each file comes from its server relative url
    /// (see GetFileRelativePath and GetAttachmentRelativePath), the download itself is done by the methods that take
    /// an IArcAttachmentForDownloading or IArcFileVersionForDownloading.
    /// </summary>
    public partial class FileUploadAndDownloadService
    {
        public static long DownloadFile_Attachment(ClientContext cxt, Attachment attachment, string strRootFolder)
        {
            // The local path mirrors the server folder and keeps the attachment name unchanged,
            // with no version label.
            var attachmentForDownloading = new FileVersionForDownloading()
            {
                LocalFilePath = GetAttachmentRelativePath(strRootFolder, attachment.ServerRelativeUrl, attachment.FileName),
                ServerUrl = attachment.ServerRelativeUrl,
                ServerFileName = attachment.FileName
            };
            return DownloadFile_Attachment(cxt, attachmentForDownloading, strRootFolder);
        }

        public static long DownloadFile_OneVersion(ClientContext cxt, FileVersion fileVersion, ListItem listItem, string strRootFolder, IArcList parentList, IArcWeb parentWeb)
        {
            // listItem.File must have ServerRelativeUrl, Name, Length and UniqueId loaded, or
            // reading them throws.
            var file = listItem.File;
            // The local name carries this version's label, so each version of one file lands at
            // its own path. ServerUrl is the version's url, not the file's.
            var fileDownloading = new FileVersionForDownloading()
            {
                LocalFilePath = GetFileRelativePath(strRootFolder, file.ServerRelativeUrl, fileVersion.VersionLabel, file.Name),
                ServerUrl = fileVersion.Url,
                ServerFileName = file.Name,
                ServerFileTitle = file.Name,
                Size = fileVersion.Length,
                FileId = file.UniqueId,
                ServerVersionId = fileVersion.ID,
                ServerVersionLable = fileVersion.VersionLabel
            };
            return DownloadFile_OneVersion(cxt, fileDownloading, strRootFolder, parentList.Title, parentList.Id, parentWeb.Id, listItem.Id);
        }

        public static long DownloadFile_LatestVersion(ClientContext cxt, ListItem listItem, string strRootFolder, IArcList parentList, IArcWeb parentWeb)
        {
            var file = listItem.File;
            // The version id -1 stands for the current version, the same value the latest-version
            // exception paths report. The label comes from UIVersionLabel.
            var fileDownloading = new FileVersionForDownloading()
            {
                LocalFilePath = GetFileRelativePath(strRootFolder, file.ServerRelativeUrl, file.UIVersionLabel, file.Name),
                ServerUrl = file.ServerRelativeUrl,
                ServerFileName = file.Name,
                ServerFileTitle = file.Name,
                Size = file.Length,
                FileId = file.UniqueId,
                ServerVersionId = -1,
                ServerVersionLable = file.UIVersionLabel
            };
            return DownloadFile_LatestVersion(cxt, fileDownloading, listItem.Id, strRootFolder, parentList.Id, parentList.Title, parentWeb.Id);
        }
    }
}
