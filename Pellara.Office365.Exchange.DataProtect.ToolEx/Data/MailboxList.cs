/*
 * Serializable, growable list of Mailbox items. The capacity constructor only presizes its
 * storage.
 */
using Pellara.Office365.Exchange.Data.Mail;
using System;
using System.Collections.Generic;

namespace Pellara.Office365.Exchange.DataProtect.Tool.Data
{
    [Serializable]
    public class MailboxList : List<Mailbox>
    {
        public MailboxList(int capacity) : base(capacity) { }

        public MailboxList() { }

    }
}
