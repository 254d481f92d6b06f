/*
 * Declares an empty internal class with no members or behavior.
 */
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Service;
using Pellara.Office365.SharePoint.Util;

namespace Pellara.Office365.SharePoint.Network
{
    class ArcListServiceForRestore
    {
    }
}
