/*
 * Folder record used by sync, joining folder data, item base, sync state and extra properties;
 * Clone's flag chooses whether the copy keeps the UniqueId.
 */
using Pellara.Office365.Exchange.Data.Mail;

namespace Pellara.Office365.Exchange.Data.Increment
{
    public interface IFolderDataSync : IOtherProperty, IFolderData, IFolderDataBase, IItemBase, IDataSync
    {
        /// <summary>
        /// Redeclared with new so this one DisplayName hides those of both base interfaces.
        /// </summary>
        new string DisplayName { get; set; }
        string MailboxId { get; set; }
        string WellknowName { get; set; }
        string TempColumn1 { get; set; }
        string TempColumn2 { get; set; }

        IFolderDataSync Clone(bool isCloneUniqueId);

    }
}
