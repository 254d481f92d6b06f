/*
 * Exception for a failed download of one version of a SharePoint file; it keeps the ids of the
 * file, version, list item, list and web as properties, so callers can identify the item without
 * parsing the message.
 */
using Microsoft.SharePoint.Client;
using System;

namespace Pellara.Office365.SharePoint.Ex
{
    public class SharePointDownloadFileVersionException : Exception
    {
        /// <summary>
        /// innerException must not be null, because its Message and StackTrace are read while the
        /// base message is built; fileTitle and fileUrl appear only in that message and are not
        /// kept as properties.
        /// </summary>
        public SharePointDownloadFileVersionException(Guid fileId, string fileTitle, int versionId, int listItemId, Guid parentListId, Guid parentWebId, string fileUrl, Exception innerException) :
            base(String.Format("download version [{0}] file [{1}][{2}][{3}] in web [{4}] list [{5}] listItem[{6}] failed. InnerException:message : {7}, stacktrace: {8}.",
            versionId, fileTitle, fileId, fileUrl, parentWebId, parentListId, listItemId, innerException.Message, innerException.StackTrace), innerException)
        {
            this.FileId = fileId;
            this.WebId = parentWebId;
            this.ListId = parentListId;
            this.ListItemId = listItemId;
            this.VersionId = versionId;
        }

        public Guid WebId { get; private set; }

        public Guid ListId { get; private set; }

        public int ListItemId { get; private set; }

        public Guid FileId { get; private set; }

        public int VersionId { get; private set; }
    }
}
