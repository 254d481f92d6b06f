/*
 * Declares the per-item backup operations that save or delete a list item in one of three forms:
 * as a folder, as an attachment, or as a file. Implementations expose a task manager and a root
 * folder as settable state, and failures are reported back to the caller through delegates instead
 * of return values.
 */
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Model;
using System;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Service
{
    public interface IArcListItemFileServiceForBackup
    {
        ITaskManager TaskManager { get; set; }

        String RootFolder { get; set; }

        void SaveListItemAsFolder(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType);

        void SaveListItemAsAttachment(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType,
            Action actionForFailed);

        /// <summary>
        /// For files, the caller supplies a delegate that receives version items and a failure
        /// callback that receives a Guid and an Int32, where attachments get a parameterless
        /// callback.
        /// </summary>
        void SaveListItemAsFile(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType,
            Action<IEnumerable<IArcVersionListItem>> saveVersionListItems, Action<Guid, Int32> actionForFailed);

        void DeleteListItemAsAttachment(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType,
            Action actionForFailed);

        void DeleteListItemAsFile(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType,
            Action<Guid, Int32> actionForFailed);
    }
}
