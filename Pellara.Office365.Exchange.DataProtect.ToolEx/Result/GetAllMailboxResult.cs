using Pellara.Office365.Exchange.DataProtect.Tool.Data;

namespace Pellara.Office365.Exchange.DataProtect.Tool.Result
{
    /// <summary>
    /// The mailboxes and groups of the tenant, and "1" when the application's permissions are granted.
    /// </summary>
    public class GetAllMailboxResult : ResultBase
    {
        private GetAllMailboxResult() { }

        public GetAllMailboxResult(string errorMsg) : base(errorMsg) { }

        public GetAllMailboxResult(MailboxList mailboxes, string adminConsentGranted)
        {
            Status = ResultStatus.Success;
            Mailboxes = mailboxes;
            AdminConsentGranted = adminConsentGranted;
        }

        public MailboxList Mailboxes { get; set; }

        public string AdminConsentGranted { get; set; }
    }
}
