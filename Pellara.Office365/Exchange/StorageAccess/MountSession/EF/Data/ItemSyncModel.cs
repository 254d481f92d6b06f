using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Exchange.Util;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data
{
    /// <summary>
    /// A row of ItemSync, in the catalog file of its mailbox: one backed-up item. Its data (the item as EWS exported it)
    /// is the file Location (Inbox\Projects\Budget_20240301-091000) under the mailbox's data folder; ItemStoreType 1
    /// (NewWithBase64) means the file holds it in base64, 0 its bytes. Id is the item's EWS id.
    /// </summary>
    [Table("ItemSync")]
    public class ItemSyncModel : OtherPropertyBase, IItemDataSync, IImportItem, ISetIncrementUniqueId
    {
        public string ItemId { get; set; }

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long UniqueId { get; set; }

        public DateTime? CreateTime { get; set; }

        public string DisplayName { get; set; }

        [Required]
        public string ItemClass { get; set; }

        public string Location { get; set; }

        [Required]
        public string ParentFolderId { get; set; }

        public int Size { get; set; }

        public int ActualSize { get; set; }

        public string SyncStatus { get; set; }

        public string ChangeKey { get; set; }

        public bool? IsRead { get; set; }

        public string MailboxAddress { get; set; }

        public bool? HasAttachment { get; set; }

        public string Sender { get; set; }

        public string Receiver { get; set; }

        public DateTime? SendTime { get; set; }

        public DateTime? ReceiveTime { get; set; }

        public byte? Important { get; set; }

        public string ShowColumn1 { get; set; }

        public string ShowColumn2 { get; set; }

        public string ShowColumn3 { get; set; }

        public string ShowColumn4 { get; set; }

        public string ShowColumn5 { get; set; }

        public string ShowColumn6 { get; set; }

        public string ShowColumn7 { get; set; }

        public string ShowColumn8 { get; set; }

        public int ItemStoreType { get; set; }

        [NotMapped]
        public string Id
        {
            get { return ItemId; }
            set { ItemId = value; }
        }

        [NotMapped]
        public ItemKind ItemKind
        {
            get { return ItemKind.Item; }
            set { }
        }

        [NotMapped]
        public object Data { get; set; }

        [NotMapped]
        public bool IsBase64
        {
            get { return ItemStoreType == (int)ItemStorageType.NewWithBase64; }
        }

        public void SetIncrementUniqueId(long incrementId)
        {
            UniqueId = incrementId;
        }

        /// <summary>The item's data file under the data folder of the session.</summary>
        public string GetFilePath(string dataFolder)
        {
            return GetLocation(dataFolder);
        }

        public string GetLocation(string workingFolder)
        {
            return IOEx.PathCombine(MailboxDataSyncExtension.GetMailboxFolder(workingFolder, MailboxAddress), Location ?? string.Empty);
        }

        /// <summary>Copies the values of <paramref name="source"/> into this item; its UniqueId only when <paramref name="isCloneUniqueId"/>.</summary>
        public void Clone(IItemDataSync source, bool isCloneUniqueId)
        {
            long uniqueId = UniqueId;
            this.CloneItemDataSync(source, true);
            if (!isCloneUniqueId)
            {
                UniqueId = uniqueId;
            }
            ParentFolderId = ParentFolderId ?? string.Empty;
        }
    }
}
