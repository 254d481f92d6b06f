/*
 * Decides which mailboxes, folders and items of a catalog get restored, from the items the caller
 * selected. The constructor groups the selections into an Organization. The query methods then
 * either pass whole mailboxes or folders straight through to the catalog, or narrow the catalog
 * result to the selected folders and item ids. GetAllNeedRestoreFolders also records expanded
 * descendant folders in the mailbox entry, so later GetFolderItems calls for those folders find an
 * entry.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Exchange.DataProtect.Interface.Restore;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Util;

namespace Pellara.Office365.Exchange.Com.Impl
{
    public class ItemRestoreUtilForCom
    {
        public ItemRestoreUtilForCom(IEnumerable<RestoreItem> items)
        {
            foreach (RestoreItem item in items)
            {
                _organizationItems.AddItem(item);
            }
        }

        /// <summary>
        /// Returns an empty page when the mailbox or folder was not selected, and the catalog's own
        /// paging when the mailbox or folder was selected as a whole. Otherwise it returns a page
        /// of the selected item ids looked up in the catalog. mailboxId must be a Guid string, or
        /// new Guid throws FormatException.
        /// </summary>
        public ItemList GetFolderItems(string mailboxId, IFolderDataSync folder, ICatalogAccessForRestore<IJobProgress> catalogAccess, int offset, int pageCount)
        {
            MailboxItem mailboxItem = _organizationItems.GetMailboxItem(new Guid(mailboxId));
            if (mailboxItem == null)
            {
                return new ItemList
                {
                    Items = new List<IItemDataSync>(0),
                    MoreAvailable = false,
                    NextOffset = 0,
                    TotalCount = 0,
                };
            }

            if (mailboxItem.IsRestoreAllChildren)
            {
                return catalogAccess.GetFolderItemsFromCatalog(folder, offset, pageCount);
            }

            FolderItem folderItem = mailboxItem.GetFolderItem(folder.UniqueId);
            if (folderItem == null)
            {
                return new ItemList
                {
                    Items = new List<IItemDataSync>(0),
                    MoreAvailable = false,
                    NextOffset = 0,
                    TotalCount = 0,
                };
            }

            if (folderItem.IsRestoreAllChildren)
            {
                return catalogAccess.GetFolderItemsFromCatalog(folder, offset, pageCount);
            }

            int total;
            // The page of ids and the total both come from the selection held in the folder entry,
            // not from the catalog.
            IEnumerable<long> ids = folderItem.GetItems(offset, pageCount, out total);
            IEnumerable<IItemDataSync> items = catalogAccess.GetFolderItemsFromCatalog(folder, ids);

            int idsCount = ids.Count();
            int itemsCount = items.Count();
            // Every selected id must be found in the catalog folder; a count mismatch throws
            // ArgumentException listing the folder and the requested ids.
            if (idsCount != itemsCount)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Query ids in folder:[").Append(folder.FolderId).Append("],[").Append(folder.DisplayName).Append("],[").Append(folder.Location).Append("].").Append("Ids:");
                foreach (long id in ids)
                {
                    sb.Append(" [").Append(id).Append("] ");
                }
                throw new ArgumentException(
                    string.Format("query result {0} is not equal id result {1}. The details:{2}.", itemsCount, idsCount, sb.ToString()));
            }

            // A full page means more may follow. Example: offset 0, pageCount 100 and 100 ids give
            // MoreAvailable true and NextOffset 100; with exactly 100 ids, the next call returns
            // an empty page with MoreAvailable false.
            return new ItemList
            {
                Items = items,
                MoreAvailable = idsCount == pageCount,
                NextOffset = offset + pageCount,
                TotalCount = total,
            };
        }

        public IEnumerable<IMailboxDataSync> GetAllMailboxes(ICatalogAccessForRestore<IJobProgress> catalogAccess)
        {
            IEnumerable<Guid> mailboxIds = _organizationItems.GetAllMailboxIds();
            return catalogAccess.GetMailboxsByIds(mailboxIds);
        }

        /// <summary>
        /// A whole-mailbox selection returns every catalog folder. Otherwise each folder selected
        /// directly is returned, plus all descendants of folders selected as a whole, each only
        /// once.
        /// </summary>
        public IEnumerable<IFolderDataSync> GetAllNeedRestoreFolders(IMailboxDataSync mailbox, ICatalogAccessForRestore<IJobProgress> catalogAccess)
        {
            Guid mailboxId = new Guid(mailbox.Id);
            MailboxItem mailboxItem = _organizationItems.GetMailboxItem(mailboxId);
            IEnumerable<IFolderDataSync> allFolders = catalogAccess.GetFoldersFromCatalog(mailbox);
            if (mailboxItem.IsRestoreAllChildren)
            {
                return allFolders;
            }

            IEnumerable<FolderItem> restoreFolders = mailboxItem.GetFolderItems();
            FolderTree tree = new FolderTree();
            foreach (var folder in allFolders)
            {
                tree.AddNode(folder, -1);
            }
            tree.IsOutputTreeAfterUpdated = true;
            tree.UpdateComplete();
            Dictionary<long, TreeNode<IFolderDataSync, string>> dic = new Dictionary<long, TreeNode<IFolderDataSync, string>>();
            tree.DFS((node, level) =>
            {
                if (level != 0)
                {
                    // Only nodes below level 0 are indexed; Add throws ArgumentException if two of
                    // them share a UniqueId.
                    dic.Add(node.Data.UniqueId, node);
                }
            });
            Dictionary<long, IFolderDataSync> result = new Dictionary<long, IFolderDataSync>();

            foreach (var folderItem in restoreFolders)
            {
                long uniqueId = folderItem.FolderRestoreItem.GetFolderUniqueId();
                // A selected folder that is not in the catalog tree throws KeyNotFoundException
                // here.
                TreeNode<IFolderDataSync, string> root = dic[uniqueId];
                if (!result.ContainsKey(uniqueId))
                {
                    result.Add(uniqueId, root.Data);
                }
                if (folderItem.IsRestoreAllChildren)
                {
                    root.InternalEnumerateDescendant(children =>
                    {
                        foreach (TreeNode<IFolderDataSync, string> node in children)
                        {
                            long id = node.Data.UniqueId;
                            if (!result.ContainsKey(id))
                            {
                                result.Add(id, node.Data);
                                // Each newly reached descendant is recorded in the mailbox entry
                                // with the same true flag that Organization.AddItem uses for whole
                                // folders, so GetFolderItems later finds an entry for it instead
                                // of returning an empty page.
                                mailboxItem.AddFolderItem(new RestoreItem
                                {
                                    ExchangeObjectIds = ConvertUtil.GetBase64(mailboxId, id, -1, (int)ComponentType.Folder),
                                    ItemName = node.Data.DisplayName,
                                    ItemType = ItemType.NormalFolder,
                                }, true);
                            }
                        }
                    });
                }
            }

            return result.Values;
        }

        private Dictionary<Guid, MailboxItem> _mailboxes;

        private Organization _organizationItems = new Organization();
        private class MailboxRestoreOption
        {
            public Guid MailboxItem { get; set; }
            /// <summary>
            /// true: means this mail box children all backup
            /// </summary>
            public bool IsBackupChildren { get; set; }
        }
        private class FolderRestoreOption
        {
            public long FolderItem { get; set; }
            /// <summary>
            /// true: means this folder children all backup
            /// </summary>
            public bool IsBackupChildren { get; set; }
        }
        private class ItemRestoreOption
        {
            public long MailItem { get; set; }
        }

    }
}
