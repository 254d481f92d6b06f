using System.Collections.Generic;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Progress;

namespace Pellara.Office365.Exchange.DataProtect.Interface.Backup
{
    /// <summary>
    /// The catalog a backup writes (006's CatalogDbAccess): the mailbox rows, each mailbox's folder tree (with the
    /// folders' data directories) and its items.
    /// </summary>
    public interface ICatalogAccess<T> : ITaskSyncContext<T>
    {
        ICatalogAccess<T> NewPublicInstance(ICatalogAccess<T> catalogAccess);

        void UpdateMailbox(IMailboxDataSync mailbox);

        /// <summary>
        /// Folder changes come as separate add, update and delete lists, next to the mailbox's
        /// folders already in the catalog, keyed by string.
        /// </summary>
        void UpdateFolderHierarchy(IMailboxDataSync mailbox, Dictionary<string, IFolderDataSync> foldersInCatalog, IList<IFolderDataSync> addFolders,
            IList<IFolderDataSync> updateFolders, IList<IFolderDataSync> deleteFolders);

        void AddItemsToCatalog(IEnumerable<IItemDataSync> items);
    }

    /// <summary>What BackupOrDeleteAllDataForFolderDuplicateError does with a mailbox's catalog file and data folder.</summary>
    public enum BackupDeleteRevert
    {
        Backup,
        Delete,
        Revert,
    }
}
