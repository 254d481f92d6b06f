using System;
using System.Collections.Generic;
using Pellara.Office365.Exchange.DataProtect.Interface.Restore;

namespace Pellara.Office365.Exchange.Com.Impl
{
    public class Organization
    {
        private Dictionary<Guid, MailboxItem> _mailItems = new Dictionary<Guid, MailboxItem>();


        public void AddItem(RestoreItem item)
        {
            Guid mailboxId = item.GetMailboxId();
            long folderId;
            bool isFolderItem = item.TryGetFolderUniqueId(out folderId);
            long itemId;
            if (item.TryGetItemUniqueId(out itemId))
            {
                AddMailboxItem(item, false).AddFolderItem(item, false).AddMailItem(item, true);
                return;
            }
            if (isFolderItem)
            {
                AddMailboxItem(item, false).AddFolderItem(item, true);
                return;
            }
            AddMailboxItem(item, true);
        }

        private MailboxItem AddMailboxItem(RestoreItem item, bool isRestoreAllChild)
        {
            Guid mailboxId = item.GetMailboxId();
            MailboxItem mailItem;
            if (_mailItems.TryGetValue(mailboxId, out mailItem))
            {
                if (isRestoreAllChild)
                {
                    mailItem.IsRestoreAllChildren = isRestoreAllChild;
                }
            }
            else
            {
                mailItem = new MailboxItem
                {
                    IsRestoreAllChildren = isRestoreAllChild,
                    MailboxRestoreItem = item,
                };

                _mailItems.Add(mailboxId, mailItem);
            }

            return mailItem;
        }

        public IEnumerable<MailboxItem> GetAllMailboxItem()
        {
            return _mailItems.Values;
        }

        public IEnumerable<Guid> GetAllMailboxIds()
        {
            return _mailItems.Keys;
        }

        public MailboxItem GetMailboxItem(Guid mailboxId)
        {
            MailboxItem mailItem;
            if (!_mailItems.TryGetValue(mailboxId, out mailItem))
            {
                return null;
            }

            return mailItem;
        }


    }
}
