/*
 * Groups web change records by web id and merges each group into one ChangeWithReason. For a web
 * that was deleted or restored, it removes the web's lists and their item changes through
 * ListChanges.RemoveList. That removal relies on ListChanges.MergeChanges having already filled
 * its web-to-list map. NeedDeal, GetDeletedItems and logging read only the merged map.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Pellara.Office365.SharePoint.Protect
{
    public class WebChanges
    {
        public static WebChanges Instance = new WebChanges();

        Dictionary<Guid, List<Microsoft.SharePoint.Client.ChangeWeb>> WebAllChanges = new Dictionary<Guid, List<Microsoft.SharePoint.Client.ChangeWeb>>();
        Dictionary<Guid, ChangeWithReason> WebsChanges = new Dictionary<Guid, ChangeWithReason>();

        public void AddChange(Microsoft.SharePoint.Client.ChangeWeb change)
        {
            List<Microsoft.SharePoint.Client.ChangeWeb> changesByWeb;
            if (!WebAllChanges.TryGetValue(change.WebId, out changesByWeb))
            {
                changesByWeb = new List<Microsoft.SharePoint.Client.ChangeWeb>();
                WebAllChanges.Add(change.WebId, changesByWeb);
            }

            changesByWeb.Add(change);
        }

        /// <summary>
        /// Results are stored with Dictionary.Add, so a second call over the same records throws
        /// ArgumentException.
        /// </summary>
        public void MergeChanges()
        {
            foreach (var web in WebAllChanges)
            {
                var result = ChangeUtils.MergeChange(web.Value);

                WebsChanges.Add(web.Key, result);

                ListChanges.Instance.RemoveList(web.Key, result.Reason);
            }
        }

        public void ToStringForLog(StringBuilder sb)
        {
            sb.AppendLine("Web Changes:");

            foreach (var web in WebsChanges)
            {
                sb.AppendFormat("Web [{0}] Type:[{1}]", web.Key, web.Value.Reason).AppendLine();
            }
        }

        /// <summary>
        /// An absent web gives Ignore and false; otherwise the merged reason and true.
        /// </summary>
        internal bool NeedDeal(Guid webId, out ChangeReason reason)
        {
            ChangeWithReason webChange;
            if (WebsChanges.TryGetValue(webId, out webChange))
            {
                reason = webChange.Reason;
                return true;
            }
            else
            {
                reason = ChangeReason.Ignore;
                return false;
            }
        }

        /// <summary>
        /// Only webs whose merged reason equals Delete are returned.
        /// </summary>
        internal IEnumerable<Guid> GetDeletedItems()
        {
            List<Guid> deletedItems = new List<Guid>();

            foreach (var web in this.WebsChanges)
            {
                if (web.Value.Reason == ChangeReason.Delete)
                    deletedItems.Add(web.Key);
            }

            return deletedItems;
        }
    }
}
