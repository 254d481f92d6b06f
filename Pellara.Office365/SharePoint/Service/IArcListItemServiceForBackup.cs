/*
 * Extends the list item service with backup calls: batch and single-item saves, driven by the
 * parent web, the parent list and a select type, plus access to the file-level backup service.
 */
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Service
{
    public interface IArcListItemServiceForBackup : IArcListItemService
    {
        IArcListItemFileServiceForBackup FileService { get; }

        /// <summary>
        /// Returns a sequence of items, so the caller can chain results, for example into the
        /// client data loader's per-batch delegate.
        /// </summary>
        IEnumerable<IArcListItem> SaveListItems(IEnumerable<IArcListItem> allListItems,
            IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType);

        void SaveListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem,
            SelectType parentListSelectType);
    }
}
