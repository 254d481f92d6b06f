using System;
using System.Collections.Generic;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Util;

namespace Pellara.Office365.Exchange.Data.Increment
{
    /// <summary>
    /// The group mailboxes (of Office 365 groups) found in the tenant, as PublicFolderUtil keeps the public folder
    /// mailboxes: SetGroupMailbox gives them the group mailbox type and remembers their addresses for the process.
    /// </summary>
    public static class GroupMailboxUtil
    {
        private static readonly HashSet<string> GroupMailboxAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        static GroupMailboxUtil()
        {
            InitDisposeStaticObject.RegisterDisposeObjectAction(() =>
            {
                lock (GroupMailboxAddresses)
                {
                    GroupMailboxAddresses.Clear();
                }
            });
        }

        public static void SetGroupMailbox(List<Mailbox> groupMailboxes)
        {
            if (groupMailboxes == null) return;
            string groupMailboxType = Office365MailboxTypeUtil.GetOffice365MailboxTypeStr(Office365MailboxType.GroupMailbox);
            lock (GroupMailboxAddresses)
            {
                foreach (Mailbox mailbox in groupMailboxes)
                {
                    if (mailbox == null) continue;
                    if (string.IsNullOrEmpty(mailbox.MailboxType)) mailbox.MailboxType = groupMailboxType;
                    if (!string.IsNullOrEmpty(mailbox.MailAddress)) GroupMailboxAddresses.Add(mailbox.MailAddress);
                }
            }
        }
    }
}
