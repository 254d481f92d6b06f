/*
 * Groups the caller's selected restore items by mailbox and records whether each mailbox was
 * selected whole or through its folders and items. A mailbox's whole flag can be raised but not
 * cleared, so a whole-mailbox selection outweighs any narrower selection for that mailbox, in
 * either order.
 */
using System;
using System.Collections.Generic;
using Pellara.Office365.Exchange.DataProtect.Interface.Restore;

namespace Pellara.Office365.Exchange.Com.Impl
{
    public class Organization
    {
        private Dictionary<Guid, MailboxItem> _mailboxItems = new Dictionary<Guid, MailboxItem>();


        /// <summary>
        /// An item id means a single item, added under its mailbox and folder without their whole
        /// flags. A folder id alone marks that folder whole, and neither id marks the whole
        /// mailbox.
        /// </summary>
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
            MailboxItem mailboxItem;
            if (_mailboxItems.TryGetValue(mailboxId, out mailboxItem))
            {
                if (isRestoreAllChild)
                {
                    mailboxItem.IsRestoreAllChildren = isRestoreAllChild;
                }
            }
            else
            {
                // The first item seen for a mailbox becomes its MailboxRestoreItem; later items
                // only add to this entry or raise its flag.
                mailboxItem = new MailboxItem
                {
                    IsRestoreAllChildren = isRestoreAllChild,
                    MailboxRestoreItem = item,
                };

                _mailboxItems.Add(mailboxId, mailboxItem);
            }

            return mailboxItem;
        }

        public IEnumerable<MailboxItem> GetAllMailboxItem()
        {
            return _mailboxItems.Values;
        }

        public IEnumerable<Guid> GetAllMailboxIds()
        {
            return _mailboxItems.Keys;
        }

        /// <summary>
        /// Returns null for a mailbox with no selection; ItemRestoreUtilForCom.GetFolderItems
        /// treats that as nothing to restore.
        /// </summary>
        public MailboxItem GetMailboxItem(Guid mailboxId)
        {
            MailboxItem mailboxItem;
            if (!_mailboxItems.TryGetValue(mailboxId, out mailboxItem))
            {
                return null;
            }

            return mailboxItem;
        }


    }
}
