/*
 * Groups list-level change records per list id, merges each group, and records which web owns each
 * merged list. ItemChanges.MergeChanges must run before MergeChanges here, because MergeChanges
 * drops the item changes of deleted or restored lists. MergeChanges must in turn run before
 * WebChanges.MergeChanges, whose call to RemoveList reads WebLists. UpdateListByView only adds
 * lists that are missing, and MergeChanges uses Dictionary.Add, so view updates must come after
 * this merge or that Add throws.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Pellara.Office365.SharePoint.Protect
{
    public class ListChanges
    {
        public static ListChanges Instance = new ListChanges();

        Dictionary<Guid, List<Microsoft.SharePoint.Client.ChangeList>> ListAllChanges = new Dictionary<Guid, List<Microsoft.SharePoint.Client.ChangeList>>();
        /// <summary>
        /// Web id to the ids of its merged lists; filled only by MergeChanges, so lists added by
        /// UpdateListByView are not listed here.
        /// </summary>
        Dictionary<Guid, List<Guid>> WebLists = new Dictionary<Guid, List<Guid>>();

        Dictionary<Guid, ChangeWithReason> ListsChanges = new Dictionary<Guid, ChangeWithReason>();

        public void AddChange(Microsoft.SharePoint.Client.ChangeList change)
        {
            List<Microsoft.SharePoint.Client.ChangeList> changes;
            if (!ListAllChanges.TryGetValue(change.ListId, out changes))
            {
                changes = new List<Microsoft.SharePoint.Client.ChangeList>();
                ListAllChanges.Add(change.ListId, changes);
            }

            changes.Add(change);
        }

        /// <summary>
        /// An existing entry keeps its own reason; a new one carries no Change object.
        /// </summary>
        internal void UpdateListByView(Guid id)
        {
            if(!ListsChanges.ContainsKey(id))
            {
                ListsChanges.Add(id, new ChangeListByViewWithReason(id, ChangeReason.Update));
            }
        }

        public void MergeChanges()
        {
            foreach (var list in ListAllChanges)
            {
                var result = ChangeUtils.MergeChange(list.Value);

                ListsChanges.Add(list.Key, result);

                // The merged record must be a ChangeList; any other type gives null here, and
                // reading WebId then throws.
                var listChange = result.Change as Microsoft.SharePoint.Client.ChangeList;
                List<Guid> webListIds;
                if (!WebLists.TryGetValue(listChange.WebId, out webListIds))
                {
                    webListIds = new List<Guid>();
                    WebLists.Add(listChange.WebId, webListIds);
                }

                webListIds.Add(listChange.ListId);

                ItemChanges.Instance.RemoveList(list.Key, result.Reason);
            }
        }

        /// <summary>
        /// Removes each known list of a deleted or restored web and cascades to its item changes.
        /// Lists already removed are skipped, and WebLists itself keeps the ids.
        /// </summary>
        internal void RemoveList(Guid webId, ChangeReason reason)
        {
            switch (reason)
            {
                case ChangeReason.Delete:
                case ChangeReason.RestoreDelete:
                case ChangeReason.RestoreAdd:
                    List<Guid> webListIds;
                    if (WebLists.TryGetValue(webId, out webListIds))
                    {
                        foreach (var id in webListIds)
                        {
                            if (ListsChanges.ContainsKey(id))
                            {
                                ListsChanges.Remove(id);
                                ItemChanges.Instance.RemoveList(id, reason);
                            }
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        public void ToStringForLog(StringBuilder sb)
        {
            sb.AppendLine("List Changes:");

            foreach (var list in ListsChanges)
            {
                sb.AppendFormat("List [{0}] Type:[{1}]", list.Key, list.Value.Reason).AppendLine();
            }
        }

        /// <summary>
        /// An absent list gives Ignore and false; otherwise the merged reason and true.
        /// </summary>
        internal bool NeedDeal(Guid listId, out ChangeReason reason)
        {
            ChangeWithReason listChange;
            if (ListsChanges.TryGetValue(listId, out listChange))
            {
                reason = listChange.Reason;
                return true;
            }
            else
            {
                reason = ChangeReason.Ignore;
                return false;
            }
        }

        /// <summary>
        /// Only lists whose merged reason equals Delete are returned; restores are left out.
        /// </summary>
        internal IEnumerable<Guid> GetDeletedItems()
        {
            List<Guid> deletedItems = new List<Guid>();

            foreach (var list in this.ListsChanges)
            {
                if( list.Value.Reason == ChangeReason.Delete)
                    deletedItems.Add(list.Key);
            }

            return deletedItems;
        }
    }
    /// <summary>
    /// Entry for a list changed through its views; it uses the protected base constructor, so
    /// Change stays null.
    /// </summary>
    public class ChangeListByViewWithReason : ChangeWithReason
    {
        public readonly Guid ListId;
        public ChangeListByViewWithReason(Guid listId, ChangeReason reason) : base(reason)
        {
            this.ListId = listId;
        }
    }
}
