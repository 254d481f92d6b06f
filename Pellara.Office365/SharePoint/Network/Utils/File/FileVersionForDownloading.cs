using Pellara.Office365.SharePoint.Model;
using System;

namespace Pellara.Office365.SharePoint.Network.Utils.File
{
    /// <summary>
    /// A file version or an attachment to download: where it is on the server, and where it goes under the root folder.
    /// </summary>
    internal class FileVersionForDownloading : IArcFileVersionForDownloading
    {
        public string LocalFilePath { get; set; }

        public string ServerUrl { get; set; }

        public string ServerFileName { get; set; }

        public long Size { get; set; }

        public Guid FileId { get; set; }

        public string ServerFileTitle { get; set; }

        public int ServerVersionId { get; set; }

        public string ServerVersionLable { get; set; }
    }
}
