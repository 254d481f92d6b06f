/*
 * Folder shape for mail data: a base name and type, plus parent id, mailbox address, location,
 * child counts and folder id. Clone returns an IFolderData copy.
 */
namespace Pellara.Office365.Exchange.Data.Mail
{
    public interface IFolderData : IFolderDataBase, IItemBase
    {
        string ParentFolderId { get; set; }
        string MailboxAddress { get; set; }

        string Location { get; set; }
        int ChildItemCount { get; set; }
        int ChildFolderCount { get; set; }

        string FolderId { get; set; }

        IFolderData Clone();
    }

    public interface IFolderDataBase
    {
        string DisplayName { get; set; }
        string FolderType { get; set; }
    }
}
