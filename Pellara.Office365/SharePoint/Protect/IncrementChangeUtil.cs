/*
 * Routes each SharePoint change read from a change log into the matching change collection,
 * keeping only changes whose web, and list where one applies, are selected in the tree. Only add,
 * update, delete, rename and restore records are kept. Every other type is logged as a warning and
 * dropped, so it never reaches the merge. MergeChanges is meant to run once all changes have been
 * collected.
 */
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Util.Tree;
using Microsoft.SharePoint.Client;
using System;

namespace Pellara.Office365.SharePoint.Protect
{
    public static class IncrementChangeUtil
    {
        public static void DoForChange(Change change, SharePointTreeWithSelect selectedTree)
        {
            // Unlike the merge step, unsupported types here only warn, so reading the change log
            // goes on.
            switch (change.ChangeType)
            {
                case ChangeType.Add:
                case ChangeType.Update:
                case ChangeType.DeleteObject:
                case ChangeType.Rename:
                case ChangeType.Restore:
                    AddChanges(change, selectedTree);
                    break;
                case ChangeType.MoveAway:
                case ChangeType.MoveInto:
                case ChangeType.RoleAdd:
                case ChangeType.RoleUpdate:
                case ChangeType.AssignmentAdd:
                case ChangeType.AssignmentDelete:
                case ChangeType.MemberAdd:
                case ChangeType.MemberDelete:
                case ChangeType.SystemUpdate:
                case ChangeType.Navigation:
                case ChangeType.ScopeAdd:
                case ChangeType.ScopeDelete:
                case ChangeType.ListContentTypeAdd:
                case ChangeType.ListContentTypeDelete:
                case ChangeType.Dirty:
                // The named types and any other type all take the same warning branch.
                default:
                    LogFactory.LogInstance.WriteWarning(string.Format("Not support the change type [{0}] for the change [{1}][{2}][{3}].", change.ChangeType, change.GetType().FullName, change.Time, change.SiteId));
                    break;
            }
        }

        /// <summary>
        /// Asks the item, list, view and web collections in turn to collapse their collected
        /// changes. This must run after every change page has been read.
        /// </summary>
        public static void MergeChanges()
        {
            ItemChanges.Instance.MergeChanges();
            ListChanges.Instance.MergeChanges();
            ViewChanges.Instance.MergeChanges();
            WebChanges.Instance.MergeChanges();
        }

        /// <summary>
        /// determin the change whether contain in the selected list.
        /// </summary>
        private static bool IsSelected(Guid webId, Guid listId, SharePointTreeWithSelect selectedTree)
        {
            // A list-level change passes only when both its web and its list have a select type
            // other than UnSelect.
            return selectedTree.GetSelectType(webId) != SelectType.UnSelect && selectedTree.GetSelectType(listId) != SelectType.UnSelect;
        }

        /// <summary>
        /// determin the change whether contain in the selected web.
        /// </summary>
        private static bool IsSelected(Guid webId, SharePointTreeWithSelect selectedTree)
        {
            // Web-level changes check only the web's own select state.
            return selectedTree.GetSelectType(webId) != SelectType.UnSelect;
        }

        private static bool IsSelected(ChangeItem changeItem, SharePointTreeWithSelect selectedTree)
        {
            return IsSelected(changeItem.WebId, changeItem.ListId, selectedTree);
        }

        private static bool IsSelected(ChangeView changeItem, SharePointTreeWithSelect selectedTree)
        {
            return IsSelected(changeItem.WebId, changeItem.ListId, selectedTree);
        }

        private static bool IsSelected(ChangeWeb changeItem, SharePointTreeWithSelect selectedTree)
        {
            return IsSelected(changeItem.WebId, selectedTree);
        }

        private static bool IsSelected(ChangeList changeItem, SharePointTreeWithSelect selectedTree)
        {
            return IsSelected(changeItem.WebId, changeItem.ListId, selectedTree);
        }

        /// <summary>
        /// Dispatches on runtime type: ChangeItem, ChangeList, ChangeWeb and ChangeView each go to
        /// their own shared collection when selected. Unselected changes are dropped without a log
        /// entry.
        /// </summary>
        private static void AddChanges(Change change, SharePointTreeWithSelect selectedTree)
        {
            if (change is ChangeItem)
            {
                ChangeItem item = change as ChangeItem;
                if (IsSelected(item, selectedTree))
                    ItemChanges.Instance.AddChange(item);
            }
            else if (change is ChangeList)
            {
                ChangeList list = change as ChangeList;
                if (IsSelected(list, selectedTree))
                    ListChanges.Instance.AddChange(list);
            }
            else if (change is ChangeWeb)
            {
                ChangeWeb web = change as ChangeWeb;
                if (IsSelected(web, selectedTree))
                    WebChanges.Instance.AddChange(web);
            }
            else if (change is ChangeView)
            {
                ChangeView view = change as ChangeView;
                if (IsSelected(view, selectedTree))
                    ViewChanges.Instance.AddChange(view);
            }
            else
            {
                // Any other Change subclass is logged, with its time formatted as yyyyMMdd
                // HHmmssfff, and dropped.
                LogFactory.LogInstance.WriteWarning(string.Format("Not support change type:[{0}] in add, SiteId:[{1}], Time:[{2}].", change.GetType().FullName, change.SiteId, change.Time.ToString("yyyyMMdd HHmmssfff")));
            }
        }
    }
}
