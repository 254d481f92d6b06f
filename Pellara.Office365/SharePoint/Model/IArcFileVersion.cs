/*
 * Extends the downloadable-file shape with the owning file's Guid and title, and the server
 * version number and ServerVersionLable string.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcFileVersionForDownloading : IArcAttachmentForDownloading
    {
        Guid FileId
        {
            get;
        }

        string ServerFileTitle
        {
            get;
        }

        int ServerVersionId
        {
            get;
        }
        string ServerVersionLable
        {
            get;
        }
    }
}
