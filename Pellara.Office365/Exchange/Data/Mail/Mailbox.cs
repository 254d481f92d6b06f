/*
 * Serializable description of one mailbox, covering its names, address, identifiers, type strings,
 * archive status and size. OtherMailboxAddresses is marked NonSerialized, so binary serialization
 * skips it and it comes back null after deserialization.
 */
using System;
using Pellara.Office365.Exchange.Util.Setting;

namespace Pellara.Office365.Exchange.Data.Mail
{

    [Serializable]
    public class Mailbox : IMailboxAddress
    {
        [NonSerialized]
        public string OtherMailboxAddresses;

        public Mailbox()
        {

        }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string MailAddress { get; set; }

        public string Id { get; set; }

        public string ExchangeGuid { get; set; }

        public string MailboxType { get; set; }

        public string GroupTypes { get; set; }

        public int ArchiveStatus { get; set; }

        public long MailboxSize { get; set; }

        /// <summary>
        /// Sets only the display name and address, and every other property keeps its default
        /// value.
        /// </summary>
        public Mailbox(string displayName, string mailAddress)
        {
            DisplayName = displayName;
            MailAddress = mailAddress;
        }
    }
}
