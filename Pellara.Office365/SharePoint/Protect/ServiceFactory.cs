/*
 * Creates the backup-side SharePoint web, list and list-item services for a root URL. Each method
 * only constructs a new default implementation; the web variant first casts its string URL to
 * UriEx.
 */
using Pellara.Office365.SharePoint.Service;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;

namespace Pellara.Office365.SharePoint.Protect
{
    class ServiceFactory
    {
        internal static IArcWebService NewArcWebService(string rootUrl)
        {
            return new DefaultArcWebServiceForBackup((UriEx) rootUrl);
        }

        internal static IArcListService NewArcListService(UriEx rootUrl)
        {
            return new DefaultArcListServiceForBackup(rootUrl);
        }

        internal static IArcListItemService NewArcListItemService(UriEx rootUrl, string rootFolder)
        {
            return new DefaultArcListItemServiceForBackup(rootUrl, rootFolder);
        }
    }
}
