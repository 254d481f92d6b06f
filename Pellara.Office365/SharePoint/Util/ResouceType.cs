/*
 * Resource kinds passed when building activity log info; values run 0 to 9 in declaration order,
 * plus Web and List aliases.
 */
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Util
{
   public enum ResouceType
    {
        Site=0,
        Web,
        WebSubLists,
        WebSubWebs,
        List,
        SiteProperties,//仅用于DownloadAsJson
        O365Group,
        FOLDER,
        FileSystem,
        Status,
        WEB = Web,
        LIST = List, ListNode = List,
    }
}
