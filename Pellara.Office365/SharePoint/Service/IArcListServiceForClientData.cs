/*
 * Declares the loading of list items from a site URL, handing them on to a caller-supplied
 * processing delegate.
 */
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using System;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Service
{
    public interface IArcListServiceForClientData
    {
        /// <summary>
        /// The delegate receives the loaded items, the web, the list, the select type and two
        /// integers, and returns the items to yield.
        /// </summary>
        IEnumerable<IArcListItem> LoadListItems(UriEx siteUrl, IArcWeb parentWeb, IArcList parentList,
            SelectType parentListSelectType, Func<IEnumerable<IArcListItem>, IArcWeb, IArcList, SelectType, Int32, Int32, IEnumerable<IArcListItem>> DoForListItems);
    }
}
