/*
 * Kinds of queued task, 0 to 4; BackupList and Download alias List and DocumentDownloading.
 */
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Util
{
    public enum TaskType : int
    {
        EnumSiteTree = 0,
        Site = 1,
        List = 2,
        ListItem = 3,
        DocumentDownloading = 4,
        BackupList = List,
        Download = DocumentDownloading,
    }
}
