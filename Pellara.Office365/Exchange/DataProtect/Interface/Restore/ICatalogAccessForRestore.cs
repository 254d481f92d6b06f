using System;
using System.Collections.Generic;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Progress;

namespace Pellara.Office365.Exchange.DataProtect.Interface.Restore
{
    /// <summary>The catalog and the item data of the backup session a restore reads.</summary>
    public interface ICatalogAccessForRestore<T> : ITaskSyncContext<T>
    {
        IEnumerable<IMailboxDataSync> GetMailboxsByIds(IEnumerable<Guid> mailboxIds);

        IEnumerable<IFolderDataSync> GetFoldersFromCatalog(IMailboxDataSync mailboxInfo);

        /// <summary>A page of the folder's items, in the order of their UniqueIds.</summary>
        ItemList GetFolderItemsFromCatalog(IFolderDataSync folder, int offset, int pageCount);

        /// <summary>The folder's items of the given UniqueIds.</summary>
        IEnumerable<IItemDataSync> GetFolderItemsFromCatalog(IFolderDataSync folder, IEnumerable<long> itemIds);

        /// <summary>Reads up to <paramref name="length"/> bytes of the item's backed-up data, from position <paramref name="offset"/>, into the buffer; 0 at its end.</summary>
        int ReadDataFromStorage(IImportItem importItem, byte[] buffer, int offset, int length);

        /// <summary>Records an item that could not be imported.</summary>
        void ImportItemError(EwsImportResponseException ewsResponseError, int index);
    }
}
