/*
 * Groups restore items into a mailbox-to-folders-to-mail-items tree, keyed by the unique ids read
 * from each RestoreItem. Adding an id that is already present keeps the first RestoreItem stored
 * for it. Its restore-all-children flag can be raised by a later add but never lowered. FolderItem
 * can then hand out its mail item ids a page at a time.
 */
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.Exchange.Com.Impl
{
    public class MailboxItem
    {
        private Dictionary<long, FolderItem> _folderItems = new Dictionary<long, FolderItem>();

        public bool IsRestoreAllChildren;
        public RestoreItem MailboxRestoreItem;

        /// <summary>
        /// For example, adding folder id 7 with false and then with true leaves the flag true, and
        /// a third add with false keeps it true.
        /// </summary>
        internal FolderItem AddFolderItem(RestoreItem item, bool isRestoreAllChild)
        {
            long uniqueId = item.GetFolderUniqueId();
            FolderItem folderItem = null;
            if (_folderItems.TryGetValue(uniqueId, out folderItem))
            {
                if (isRestoreAllChild)
                {
                    folderItem.IsRestoreAllChildren = isRestoreAllChild;
                }
            }
            else
            {
                folderItem = new FolderItem { IsRestoreAllChildren = isRestoreAllChild, FolderRestoreItem = item };
                _folderItems.Add(uniqueId, folderItem);
            }

            return folderItem;
        }

        internal IEnumerable<FolderItem> GetFolderItems()
        {
            // ToList copies the values, so callers can keep iterating while more folders are
            // added.
            return _folderItems.Values.ToList();
        }

        internal FolderItem GetFolderItem(long uniqueId)
        {
            FolderItem folderItem = null;
            if (!_folderItems.TryGetValue(uniqueId, out folderItem))
            {
                return null;
            }

            return folderItem;
        }
    }

    public class FolderItem
    {
        /// <summary>
        /// Filled on the first GetItems call and never rebuilt, so paging stays stable across
        /// calls. Mail items added after that call are left out of later pages.
        /// </summary>
        private List<long> allItems;

        private Dictionary<long, MailItem> _mailItems = new Dictionary<long, MailItem>();

        public bool IsRestoreAllChildren;
        public RestoreItem FolderRestoreItem;

        internal void AddMailItem(RestoreItem item, bool isRestoreAllChild)
        {
            long uniqueId = item.GetItemUniqueId();
            MailItem mailItem = null;
            if (_mailItems.TryGetValue(uniqueId, out mailItem))
            {
                if (isRestoreAllChild)
                {
                    mailItem.IsRestoreAllChildren = isRestoreAllChild;
                }
            }
            else
            {
                mailItem = new MailItem { IsRestoreAllChildren = isRestoreAllChild, MailRestoreItem = item };
                _mailItems.Add(uniqueId, mailItem);
            }
        }

        internal IEnumerable<long> GetItems(int offset, int pageCount, out int totalCount)
        {
            if (allItems == null)
            {
                allItems = _mailItems.Keys.ToList();
            }

            totalCount = allItems.Count;
            // With 12 ids, offset 10 and pageCount 5, totalCount is 12 and the ids at positions 10
            // and 11 are returned.
            return allItems.Skip(offset).Take(pageCount);
        }
    }

    public class MailItem
    {
        public bool IsRestoreAllChildren;
        public RestoreItem MailRestoreItem;
    }
}
