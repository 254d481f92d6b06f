/*
 * Carries a mailbox's display name, identifier and size.
 */
namespace Pellara.Office365.Exchange.Data.Mail
{
    public class MailboxSize
    {
        public MailboxSize()
        {
        }


        public string DisplayName { get; set; }

        public string Id { get; set; }

        public long Size { get; set; }
    }
}
