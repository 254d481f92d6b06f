/*
 * Collects SharePoint item change records per list and item, then merges each item's records into
 * one ChangeWithReason. AddChange fills ItemAllChanges as records arrive. MergeChanges passes each
 * item's records to ChangeUtils.MergeChange and stores the result in ItemsChanges, which
 * RemoveList and all query methods read. MergeChanges must therefore run before NeedDeal,
 * GetDeletedItems or logging, and before ListChanges.MergeChanges prunes whole lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pellara.Office365.SharePoint.Protect
{
    public class ItemChanges
    {
        /// <summary>
        /// ListChanges calls RemoveList through this field, so the state it prunes is the one
        /// filled here.
        /// </summary>
        public static ItemChanges Instance = new ItemChanges();

        /// <summary>
        /// Raw records keyed by list id, then item id, in arrival order; each inner list is the
        /// input to one merge.
        /// </summary>
        Dictionary<Guid, Dictionary<int, List<Microsoft.SharePoint.Client.ChangeItem>>> ItemAllChanges = new Dictionary<Guid, Dictionary<int, List<Microsoft.SharePoint.Client.ChangeItem>>>();
        Dictionary<Guid, Dictionary<int, ChangeWithReason>> ItemsChanges = new Dictionary<Guid, Dictionary<int, ChangeWithReason>>();

        /// <summary>
        /// Buckets are created on first sight, so two changes with the same ListId and ItemId 5 end
        /// up in one list of two records.
        /// </summary>
        public void AddChange(Microsoft.SharePoint.Client.ChangeItem change)
        {
            Dictionary<int, List<Microsoft.SharePoint.Client.ChangeItem>> listItems;
            if (!ItemAllChanges.TryGetValue(change.ListId, out listItems))
            {
                listItems = new Dictionary<int, List<Microsoft.SharePoint.Client.ChangeItem>>();
                ItemAllChanges.Add(change.ListId, listItems);
            }

            List<Microsoft.SharePoint.Client.ChangeItem> itemChanges;
            if (!listItems.TryGetValue(change.ItemId, out itemChanges))
            {
                itemChanges = new List<Microsoft.SharePoint.Client.ChangeItem>();
                listItems.Add(change.ItemId, itemChanges);
            }

            itemChanges.Add(change);
        }

        /// <summary>
        /// Each result is stored with Dictionary.Add and nothing clears ItemsChanges, so a second
        /// call over the same records throws ArgumentException.
        /// </summary>
        public void MergeChanges()
        {
            foreach (var list in ItemAllChanges)
            {
                foreach (var item in list.Value)
                {
                    var result = ChangeUtils.MergeChange(item.Value);

                    Dictionary<int, ChangeWithReason> itemChanges;
                    if (!ItemsChanges.TryGetValue(list.Key, out itemChanges))
                    {
                        itemChanges = new Dictionary<int, ChangeWithReason>();
                        ItemsChanges.Add(list.Key, itemChanges);
                    }

                    itemChanges.Add(item.Key, result);
                }
            }
        }

        /// <summary>
        /// Only Delete, RestoreDelete and RestoreAdd drop a list's merged item changes; other
        /// reasons keep them, and an unknown listId is ignored.
        /// </summary>
        internal void RemoveList(Guid listId, ChangeReason reason)
        {
            switch (reason)
            {
                case ChangeReason.Delete:
                case ChangeReason.RestoreDelete:
                case ChangeReason.RestoreAdd:
                    if (ItemsChanges.ContainsKey(listId))
                        ItemsChanges.Remove(listId);

                    break;
                default:
                    break;
            }
        }

        public void ToStringForLog(StringBuilder sb)
        {
            sb.Append("ListItem Changes:").AppendLine();

            foreach (var list in ItemsChanges)
            {
                sb.AppendFormat("  ListItem Change in List:{0}.", list.Key).AppendLine();
                foreach (var item in list.Value)
                {
                    sb.AppendFormat("      ListItem:{0}, Reason:{1}.", item.Key,
                        item.Value.Reason).AppendLine();
                }
            }
        }

        internal bool IsListContainsItemChange(Guid listId)
        {
            return this.ItemsChanges.ContainsKey(listId);
        }

        /// <summary>
        /// Builds a fresh map with only the items whose merged reason equals Delete; lists without
        /// such items get no entry.
        /// </summary>
        internal Dictionary<Guid, Dictionary<int, ChangeWithReason>> GetDeletedItems()
        {
            Dictionary<Guid, Dictionary<int, ChangeWithReason>> deletedItems = new Dictionary<Guid, Dictionary<int, ChangeWithReason>>();

            foreach (var list in this.ItemsChanges)
            {
                foreach (var item in list.Value)
                {
                    if (item.Value.Reason == ChangeReason.Delete)
                    {
                        Dictionary<int, ChangeWithReason> itemList;
                        if (!deletedItems.TryGetValue(list.Key, out itemList))
                        {
                            itemList = new Dictionary<int, ChangeWithReason>();
                            deletedItems.Add(list.Key, itemList);
                        }

                        itemList.Add(item.Key, item.Value);
                    }
                }
            }

            return deletedItems;
        }

        /// <summary>
        /// ORs the item's merged reason into Ignore when both the list and the item are found. A
        /// missing item keeps Ignore and yields false.
        /// </summary>
        internal bool NeedDeal(Guid listId, int itemId, out ChangeReason reason)
        {
            reason = ChangeReason.Ignore;

            Dictionary<int, ChangeWithReason> Items;
            if (ItemsChanges.TryGetValue(listId, out Items))
            {
                ChangeWithReason change;
                if (Items.TryGetValue(itemId, out change))
                {
                    reason = reason | change.Reason;
                }
            }

            if (reason == ChangeReason.Ignore)
                return false;
            else
                return true;
        }
    }
}
