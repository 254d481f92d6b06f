/*
 * Mailbox shape with location, mail address, root folder id and child folder count; Clone returns
 * an IMailboxData copy.
 */
using Pellara.Office365.Exchange.Util.Setting;

namespace Pellara.Office365.Exchange.Data.Mail
{
    public interface IMailboxData : IMailboxAddress ,IItemBase
    {
        string Location { get; set; }

        string MailAddress { get; set; }

        string RootFolderId { get; set; }

        int ChildFolderCount { get; set; }

        IMailboxData Clone();
    }
}
