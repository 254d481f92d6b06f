using System;
using Pellara.Office365.Log;

namespace Pellara.Office365.SharePoint.Util
{
    public static class ProgressManagerExtension
    {
        /// <summary>
        /// A file of a list item (fileInfo: its url, and the version) that could not be downloaded:
        /// logged and kept among the failed files of the job.
        /// </summary>
        public static void FileDownloadFailed(this ProgressManager progressManager, string fileInfo, Exception e)
        {
            LogFactory.LogInstance.WriteException(LogLevel.Error, string.Format("FileDownload Failed, File:{0}, errorMsg:{1}", fileInfo, e.Message), e);
            FailedInformation.Instance.AddFailedListItemFile(Guid.Empty, null, Guid.Empty, null, 0, null, fileInfo, null, null, e);
        }
    }
}
