using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.DbUtil;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data
{
    /// <summary>
    /// A row of MailboxSync, in the session's public catalog file (CatalogEx.sqlite): one backed-up mailbox. Id is the
    /// mailbox's guid (its catalog file is &lt;Id&gt;.sqlite); AllFolderUniqueIds lists its folders' UniqueIds
    /// (MailboxDataSyncExtension.GetFolderUniqueIds). The mailbox type is kept in OtherProperties, as "MailboxType".
    /// </summary>
    [Table("MailboxSync")]
    public class MailboxSyncModel : OtherPropertyBase, IMailboxDataSync, ISetIncrementUniqueId
    {
        public const string MailboxTypeProperty = "MailboxType";

        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long UniqueId { get; set; }

        public string FolderTree { get; set; }

        public string DisplayName { get; set; }

        public string Id { get; set; }

        public string MailAddress { get; set; }

        public string Name { get; set; }

        public string RootFolderId { get; set; }

        public string SyncStatus { get; set; }

        public int TotalItemCount { get; set; }

        public long MailboxSize { get; set; }

        public string AllFolderUniqueIds { get; set; }

        [NotMapped]
        public string FolderTreeEx { get; set; }

        [NotMapped]
        public string OtherAddresses { get; set; }

        [NotMapped]
        public string Location { get; set; }

        [NotMapped]
        public int ChildFolderCount { get; set; }

        [NotMapped]
        public string ChangeKey { get; set; }

        [NotMapped]
        public ItemKind ItemKind
        {
            get { return ItemKind.Mailbox; }
            set { }
        }

        [NotMapped]
        public Office365MailboxType Type
        {
            get
            {
                string type;
                Office365MailboxType result;
                return OtherPropertyValue.TryGetValue(MailboxTypeProperty, out type) && Enum.TryParse(type, true, out result) ? result : Office365MailboxType.User;
            }
            set { OtherPropertyValue[MailboxTypeProperty] = value.ToString(); }
        }

        public void SetIncrementUniqueId(long incrementId)
        {
            UniqueId = incrementId;
        }

        public IMailboxData Clone()
        {
            return NewMailboxModel(this);
        }

        public static MailboxSyncModel NewMailboxModel(IMailboxDataSync mailbox)
        {
            return new MailboxSyncModel
            {
                UniqueId = mailbox.UniqueId,
                FolderTree = mailbox.FolderTree,
                DisplayName = mailbox.DisplayName,
                Id = mailbox.Id,
                MailAddress = mailbox.MailAddress,
                Name = mailbox.Name,
                RootFolderId = mailbox.RootFolderId,
                SyncStatus = mailbox.SyncStatus,
                OtherProperties = mailbox.OtherProperties,
                TotalItemCount = mailbox.TotalItemCount,
                MailboxSize = mailbox.MailboxSize,
                AllFolderUniqueIds = mailbox.AllFolderUniqueIds,
            };
        }
    }
}
