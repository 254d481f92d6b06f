/*
 * Mailbox record for sync that adds a name, two folder tree strings, an item count, a size, other
 * addresses and folder unique ids to mailbox data; PublicFolderUtil reads Type to pick out
 * public-folder mailboxes.
 */
using System;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Util.Setting;

namespace Pellara.Office365.Exchange.Data.Increment
{
    public interface IMailboxDataSync : IOtherProperty, IMailboxData, IItemBase, IMailboxAddress, IDataSync
    {
        string Name { get; set; }
        string FolderTreeEx { get; set; }
        string FolderTree { get; set; }
        int TotalItemCount { get; set; } 
        Int64 MailboxSize { get; set; }
        string OtherAddresses { get; set; }
        string AllFolderUniqueIds { get; set; }
        Pellara.Office365.Exchange.Data.Mail.Office365MailboxType Type { get; set; }
    }
}
