// Stand-in for the EWS Managed API: the changes a folder synchronization (SyncFolderItems/SyncFolderHierarchy)
// reports, one per item or folder.
namespace Microsoft.Exchange.WebServices.Data
{
    public enum ChangeType
    {
        Create,
        Update,
        Delete,
        ReadFlagChange,
    }

    public abstract class Change
    {
        internal Change(ChangeType changeType)
        {
            ChangeType = changeType;
        }

        public ChangeType ChangeType { get; private set; }
    }

    public sealed class ItemChange : Change
    {
        internal ItemChange(ChangeType changeType, Item item, ItemId itemId, bool isRead) : base(changeType)
        {
            Item = item;
            ItemId = itemId;
            IsRead = isRead;
        }

        /// <summary>The item (null for a deletion).</summary>
        public Item Item { get; private set; }

        public ItemId ItemId { get; private set; }

        /// <summary>The new read flag of a ReadFlagChange.</summary>
        public bool IsRead { get; private set; }
    }

    public sealed class FolderChange : Change
    {
        internal FolderChange(ChangeType changeType, Folder folder, FolderId folderId) : base(changeType)
        {
            Folder = folder;
            FolderId = folderId;
        }

        /// <summary>The folder (null for a deletion).</summary>
        public Folder Folder { get; private set; }

        public FolderId FolderId { get; private set; }
    }
}
