using System.Collections.Generic;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Progress;

namespace Pellara.Office365.Exchange.DataProtect.Interface.Restore
{
    /// <summary>What the client chose to restore (the plan): its mailboxes, their folders and the folders' items.</summary>
    public interface IDataFromClientForRestore<T> : ITaskSyncContext<T>
    {
        IEnumerable<IMailboxDataSync> GetAllMailboxFromPlan();

        IEnumerable<IFolderDataSync> GetAllFoldersFromPlan(IMailboxDataSync mailboxInfo);

        ItemList GetFolderItems(IMailboxDataSync mailboxDataSync, IFolderDataSync folder, int offset, int pageCount);
    }
}
