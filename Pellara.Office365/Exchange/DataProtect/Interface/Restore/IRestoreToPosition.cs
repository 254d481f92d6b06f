using System.Collections.Generic;
using Pellara.Office365.Data.Account;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Progress;

namespace Pellara.Office365.Exchange.DataProtect.Interface.Restore
{
    /// <summary>
    /// Where a restore puts what it restores: the mailbox (the original one, or the alternate one) and the folder path
    /// in it, and what it does with an item that is there already.
    /// </summary>
    public interface IRestoreToPosition<T> : ITaskSyncContext<T>
    {
        OrganizationAdminInfo AdminInfo { get; set; }

        RestoreLocationType RestoreLocationType { get; }

        RestoreOperationForExistItem ExistItemOperation { get; }

        /// <summary>The address of the mailbox the backed-up mailbox is restored to.</summary>
        string GetTargetMailAddress(IMailboxDataSync mailbox);

        /// <summary>
        /// The display names of the path, from the root of the target mailbox, that a folder is restored to, given the
        /// display names of its path in the backed-up mailbox.
        /// </summary>
        List<string> GetTargetFolderPath(IMailboxDataSync mailbox, IEnumerable<string> sourcePath);
    }
}
