/*
 * Processes list items of a parent list within its web, guided by the list's SelectType: either a
 * slice of a collection, count items from startIndex, or one item given an ITaskManager.
 */
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Service
{
    public interface IArcListItemService
    {
        IEnumerable<IArcListItem> DoForListItemCollection(IEnumerable<IArcListItem> allListItems, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType, int startIndex, int count);

        void DoForListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType,  ITaskManager taskManager);
    }
}
