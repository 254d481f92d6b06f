/*
 * Keeps a static set of list ids whose views changed, one per list. MergeChanges marks each of
 * them as an Update in ListChanges, so it must run after ListChanges.MergeChanges.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Protect
{
    public class ViewChanges
    {
        public static ViewChanges Instance = new ViewChanges();
        public static HashSet<Guid> listId = new HashSet<Guid>();

        internal void AddChange(ChangeView changeView)
        {
            if (!listId.Contains(changeView.ListId))
            {
                listId.Add(changeView.ListId);
            }

        }

        internal void MergeChanges()
        {
            foreach (var id in listId)
            {
                ListChanges.Instance.UpdateListByView(id);
            }
        }
    }
}
