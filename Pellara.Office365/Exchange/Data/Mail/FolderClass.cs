/*
 * Folder kinds coded as a high-byte base plus a low-byte subtype: Inbox 260 is Message 256 plus 4,
 * and QuickContacts 769 is Contact 768 plus 1. Every FolderClass value masked with 0xFF00 gives
 * its FolderBase.
 */
namespace Pellara.Office365.Exchange.Data.Mail
{
    public enum FolderBase : ushort
    {
        None = 0,
        Message = 256,
        Appointment = 512,
        Contact = 768,
        Task = 1024,
        Journal = 1280,
        Notes = 1536,
        Document = 1792,
        Configuration = 4096,
        Files = 8192
    }

    public enum FolderClass : ushort
    {
        None = 0,
        IPF_Note = 256,
        DeletedItems = 257,
        Outbox = 258,
        SentItems = 259,
        Inbox = 260,
        Draft = 261,
        SyncIssues = 262,
        Conflicts = 263,
        JunkEmail = 264,
        RSSFeeds = 272,
        Calendar = 512,
        Contacts = 768,
        QuickContacts = 769,
        IMContacts = 770,
        Documents = 1792,
        Journal = 1280,
        Notes = 1536,
        Tasks = 1024,
        ConversationSetting = 4096,
        IPF_File = 8192
    }
}
