using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.DbUtil;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data
{
    /// <summary>
    /// A row of FolderSync, in the catalog file of its mailbox (&lt;mailbox id&gt;.sqlite): one folder of the mailbox.
    /// Location is the path of display names from the top of the mailbox (\Inbox\Projects); the folder's items lie
    /// in that path under the mailbox's data folder. Id is the folder's EWS id.
    /// </summary>
    [Table("FolderSync")]
    public class FolderSyncModel : OtherPropertyBase, IFolderDataSync, ISetIncrementUniqueId
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public long UniqueId { get; set; }

        public int ChildItemCount { get; set; }

        [Required]
        public string DisplayName { get; set; }

        public string FolderId { get; set; }

        public string FolderType { get; set; }

        public string Location { get; set; }

        public string MailboxAddress { get; set; }

        [Required]
        public string ParentFolderId { get; set; }

        public int ChildFolderCount { get; set; }

        public string SyncStatus { get; set; }

        public string ChangeKey { get; set; }

        public string MailboxId { get; set; }

        public string WellknowName { get; set; }

        public string TempColumn1 { get; set; }

        public string TempColumn2 { get; set; }

        [NotMapped]
        public string Id
        {
            get { return FolderId; }
            set { FolderId = value; }
        }

        [NotMapped]
        public ItemKind ItemKind
        {
            get { return ItemKind.Folder; }
            set { }
        }

        public void SetIncrementUniqueId(long incrementId)
        {
            UniqueId = incrementId;
        }

        /// <summary>Copies the values of <paramref name="source"/> into this folder; its UniqueId only when <paramref name="isCloneUniqueId"/>.</summary>
        public void Clone(IFolderDataSync source, bool isCloneUniqueId)
        {
            if (isCloneUniqueId)
            {
                UniqueId = source.UniqueId;
            }
            ChildItemCount = source.ChildItemCount;
            DisplayName = source.DisplayName;
            FolderId = source.FolderId;
            FolderType = source.FolderType;
            Location = source.Location;
            MailboxAddress = source.MailboxAddress;
            ParentFolderId = source.ParentFolderId ?? string.Empty;
            ChildFolderCount = source.ChildFolderCount;
            SyncStatus = source.SyncStatus;
            ChangeKey = source.ChangeKey;
            MailboxId = source.MailboxId;
            OtherProperties = source.OtherProperties;
            WellknowName = source.WellknowName;
            TempColumn1 = source.TempColumn1;
            TempColumn2 = source.TempColumn2;
        }

        public IFolderDataSync Clone(bool isCloneUniqueId)
        {
            return NewFolderModel(this, isCloneUniqueId);
        }

        public IFolderData Clone()
        {
            return NewFolderModel(this, true);
        }

        public static FolderSyncModel NewFolderModel(IFolderDataSync folder, bool isCloneUniqueId)
        {
            var model = new FolderSyncModel();
            model.Clone(folder, isCloneUniqueId);
            return model;
        }

        public static List<FolderSyncModel> NewFolderModels(IEnumerable<IFolderDataSync> folders, bool isCloneUniqueId)
        {
            return folders.Select(m => NewFolderModel(m, isCloneUniqueId)).ToList();
        }
    }
}
