/*
 * Helpers for list items: one builds a list's root-folder URL under a web, the other groups items
 * by parent folder id. Both are static and hold no state.
 */
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.Util;
using System;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Db
{
    public static class ArcListItemEx
    {
        public static string GetListRelativeUrlForListItem(string webRelativeUrl, ArcList list)
        {
            // Templates 100 and 120 get an extra Lists segment between the web URL and the root
            // folder name; every other template joins the two directly.
            if (list.BaseTemplate == 100 /*GenericList*/ || list.BaseTemplate == 120 /*CustomGrid*/)
            {
                return UriEx.Combine(UriEx.Combine(webRelativeUrl, "Lists"), list.RootFolderName);
            }
            else
            {
                return UriEx.Combine(webRelativeUrl, list.RootFolderName);
            }
        }

        public static Dictionary<Guid, List<ArcListItem>> GetAllListItemsForFolder(IEnumerable<ArcListItem> listItems)
        {
            var folderItems = new Dictionary<Guid, List<ArcListItem>>();
            foreach (var item in listItems)
            {
                List<ArcListItem> remainedItems;
                // Items keep their input order within each group, and an empty input yields an
                // empty dictionary.
                if (folderItems.TryGetValue(item.ParentFolderId, out remainedItems) == false)
                {
                    remainedItems = new List<ArcListItem>();
                    folderItems.Add(item.ParentFolderId, remainedItems);
                }
                remainedItems.Add(item);
            }

            return folderItems;
        }
    }
}
