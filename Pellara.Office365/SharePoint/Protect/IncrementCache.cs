/*
 * Holds, as one shared instance, what an incremental backup needs to decide which webs, lists and
 * list items must be handled again. Init first loads from the database the stored change tokens
 * and the webs, lists, items and files left incomplete by the last run. It then reads each
 * selected web's changes from SharePoint, starting at its stored token, which fills and merges the
 * WebChanges, ListChanges and ItemChanges collections. The need-deal queries then OR together the
 * merged change reason, an Incompleted flag from the loaded tables and, for webs and lists when
 * asked, AddInPlan from the sets given by SetWebPlanChanged and SetListPlanChanged.
 */
using Pellara.Office365;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Util.Tree;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Protect
{
    /// <summary>
    /// This class is used to how it should protect in each stage.
    /// 1) Load all information in some data
    /// 2) Read all changes
    /// 3) calculate the web, list, listitem information 
    /// 4) protect
    /// </summary>
    internal class IncrementCache
    {
        /// <summary>
        /// The field is static, so all callers share one instance and see the data from the latest
        /// Init.
        /// </summary>
        public static IncrementCache Instance = new IncrementCache();

        #region Incompleted cache
        private Dictionary<UriEx, ArcWebIncomplete> _allWebIncompleted = new Dictionary<UriEx, ArcWebIncomplete>();
        private Dictionary<Guid, ArcListIncomplete> _allListIncompleted = new Dictionary<Guid, ArcListIncomplete>();

        /// <summary>
        /// Stays null until InitAllIncompletedData runs, so the change queries that search it need
        /// that step first.
        /// </summary>
        private IEnumerable<ArcWebChangeToken> _allWebChangeToken;

        private ArcWeb RootWeb;
        #endregion Incompleted cache

        #region Plan changed information
        /// <summary>
        /// These sets stay null until SetWebPlanChanged and SetListPlanChanged assign them. The web
        /// and list checks read them whenever isContainsPlanChanged is true, and the list helpers
        /// below always pass true, so the setters must run first.
        /// </summary>
        private HashSet<UriEx> _addWebsForPlanChanged;
        private HashSet<UriEx> _deleteWebsForPlanChanged;
        private HashSet<Guid> _addListsForPlanChanged;
        private HashSet<Guid> _deleteListsForPlanChanged;
        #endregion Plan changed information

        /// <summary>
        /// Incomplete files grouped by list id, then list item id, so one item can have several.
        /// </summary>
        private Dictionary<Guid, Dictionary<int, List<ArcFileIncomplete>>> _allListFilesInCompleted = new Dictionary<Guid, Dictionary<int, List<ArcFileIncomplete>>>();
        /// <summary>
        /// Incomplete list items keyed by list id, then list item id, going by the key selectors
        /// used in InitAllIncompletedData.
        /// </summary>
        private Dictionary<Guid, Dictionary<int, ArcListItemIncomplete>> _allListItemIncompleted = new Dictionary<Guid, Dictionary<int, ArcListItemIncomplete>>();

        /// <summary>
        /// Creates the database and network helpers used by Init and the change queries.
        /// </summary>
        protected IncrementCache()
        {
            DbAccess = new DataAccessForIncrement();
            NetWorkService = new NetworkService();
        }

        public NetworkService NetWorkService { get; set; }

        public DataAccessForIncrement DbAccess { get; set; }

        /// <summary>
        /// key: the web id.
        /// </summary>
        public Dictionary<Guid, string> SiteToChangeToken { get; set; }

        /// <summary>
        /// Order matters: the incomplete data, including the stored change tokens, must be loaded
        /// before QuerySiteChanges looks tokens up. The result maps each queried web id to the
        /// newest change token read for it.
        /// </summary>
        internal void Init(UriEx rootSite, SharePointTreeWithSelect selectedTree)
        {
            InitAllIncompletedData(rootSite);

            // the information should get at last.
            SiteToChangeToken = QuerySiteChanges(rootSite, selectedTree);
        }

        internal void InitByTree(SharePointTreeWithSelect selectedTree)
        {
        }

        /// <summary>
        /// Loads every incomplete table from DbAccess and indexes them for the dictionary lookups
        /// in the need-deal methods.
        /// </summary>
        private void InitAllIncompletedData(UriEx rootSite)
        {
            _allWebChangeToken = DbAccess.QueryWebChangeTokens();
            RootWeb = DbAccess.QueryWeb(rootSite);
            IEnumerable<ArcWebIncomplete> wis = DbAccess.QueryWebIncompleted();
            IEnumerable<ArcListIncomplete> lis = DbAccess.QueryListIncompleted();
            IEnumerable<ArcListItemIncomplete> lisiis = DbAccess.QueryListItemIncompleted();
            IEnumerable<ArcFileIncomplete> fis = DbAccess.QueryFileInCompleted();

            _allWebIncompleted = CollectionUtil.Dic_ConvertToDictionary(wis, w => new UriEx(w.SiteUrl), null, null);
            _allListIncompleted = CollectionUtil.Dic_ConvertToDictionary(lis, l => l.ListId, null, null);

            // Builds the two-level grouping by hand, creating the per-list and per-item containers
            // the first time they are needed. For example, files A and B of item 5 in list L end
            // up as [L][5] = {A, B}.
            foreach (ArcFileIncomplete fi in fis)
            {
                Dictionary<int, List<ArcFileIncomplete>> dic;
                if (!_allListFilesInCompleted.TryGetValue(fi.ListId, out dic))
                {
                    dic = new Dictionary<int, List<ArcFileIncomplete>>();
                    _allListFilesInCompleted.Add(fi.ListId, dic);
                }

                List<ArcFileIncomplete> fisOfItem;
                if (!dic.TryGetValue(fi.ListItemId, out fisOfItem))
                {
                    fisOfItem = new List<ArcFileIncomplete>(4);
                    dic.Add(fi.ListItemId, fisOfItem);
                }

                fisOfItem.Add(fi);
            }

            _allListItemIncompleted = CollectionUtil.Dic_ConvertToDictionaryDic(lisiis, f => f.ListId, f => f.ListItemId, null);

            LogFactory.LogInstance.WriteInfo("Incompleted stastics", "There were [{0}] webs , [{1}] lists, [{2}] listItems, [{3}] files incompleted in last backup.", wis.Count(), lis.Count(), lisiis.Count(), fis.Count());
        }

        /// <summary>
        /// query change token use WebChangeToken in db.
        /// </summary>
        private string QuerySiteChanges(UriEx rootUrl, UriEx site, SharePointTreeWithSelect selectedTree)
        {
            ArcWebChangeToken webToken = _allWebChangeToken.Where(m => m.WebPId == RootWeb.PID).FirstOrDefault();
            return NetWorkService.QuerySiteChange(rootUrl, site, webToken.StringValue, selectedTree);
        }

        /// <summary>
        /// query change token use global change token in shpt tree.
        /// </summary>
        internal Dictionary<Guid, string> QuerySiteChanges(UriEx rootUrl, SharePointTreeWithSelect selectedTree)
        {
            IEnumerable<IArcWeb> webs = selectedTree.GetWebs();
            // Capacity is sized to the number of webs, though webs without a stored token add no
            // entry.
            Dictionary<Guid, string> dic = new Dictionary<Guid, string>(webs.Count());

            foreach (IArcWeb web in webs)
            {
                ArcWebChangeToken webToken = _allWebChangeToken.Where(m => m.WebId == web.Id).FirstOrDefault();

                // A web with no stored token is not queried and gets no entry in the result.
                if (webToken != null)
                {
                    // Reads all changes since the stored token into the change collections and
                    // returns the token to start from next time.
                    String token = NetWorkService.QuerySiteChange(rootUrl, web.Url, webToken.StringValue, selectedTree);
                    // Dictionary.Add throws if the tree yields the same web id twice.
                    dic.Add(web.Id, token);
                }
            }

            // Merging runs once, after every web has been read, so the collections hold merged
            // reasons before any need-deal query.
            NetWorkService.MergeSiteChange();

            return dic;
        }

        /// <summary>
        /// Combines the merged web change, a web left incomplete and, when isContainsPlanChanged is
        /// true, a web newly added to the plan. For example, a web with a pending change that also
        /// failed last time ends with its change reason ORed with Incompleted and returns true.
        /// Returns false only when reason is still Ignore.
        /// </summary>
        internal bool IsWebNeedDeal(Guid webId, string webUrl, bool isContainsPlanChanged, out ChangeReason reason)
        {
            reason = ChangeReason.Ignore;
            ChangeReason cr = ChangeReason.Ignore;

            if (WebChanges.Instance.NeedDeal(webId, out cr))
            {
                reason |= cr;
            }

            if (_allWebIncompleted.ContainsKey(webUrl))
            {
                reason |= ChangeReason.Incompleted;
            }

            if (isContainsPlanChanged && _addWebsForPlanChanged.Contains(webUrl))
            {
                reason |= ChangeReason.AddInPlan;
            }

            if (reason == ChangeReason.Ignore)
                return false;
            return true;
        }

        /// <summary>
        /// True when the list itself needs handling, when any of its items changed or failed, or
        /// when its web's reason includes Add, AddInPlan or RestoreAdd.
        /// </summary>
        internal bool IsListHasAnyChangedOrFailed(Guid listId, Guid webId, string webUrl, bool isContainsPlanChanged)
        {
            ChangeReason webChangeReason;
            bool webDeal = IsWebNeedDeal(webId, webUrl, true, out webChangeReason);
            ChangeReason listChangeReason;
            bool listDeal = IsListNeedDeal(listId, isContainsPlanChanged, out listChangeReason);
            bool listItemDel = IsListContainsListItemChangeOrFailed(listId, webId, webUrl);

            return listDeal || listItemDel || webChangeReason.IsAdd();
        }

        /// <summary>
        /// Same combination as IsWebNeedDeal at list level: merged list change, list left
        /// incomplete, and AddInPlan when the list is in the plan-added set.
        /// </summary>
        internal bool IsListNeedDeal(Guid listId, bool isContainsPlanChanged, out ChangeReason reason)
        {
            reason = ChangeReason.Ignore;
            ChangeReason cr = ChangeReason.Ignore;

            if (ListChanges.Instance.NeedDeal(listId, out cr))
            {
                reason |= cr;
            }

            if (_allListIncompleted.ContainsKey(listId))
            {
                reason |= ChangeReason.Incompleted;
            }

            if (isContainsPlanChanged && _addListsForPlanChanged.Contains(listId))
            {
                reason |= ChangeReason.AddInPlan;
            }

            if (reason == ChangeReason.Ignore)
                return false;
            return true;
        }

        /// <summary>
        /// True when the list was left incomplete, whatever other reasons also apply.
        /// </summary>
        internal bool IsListFailed(Guid listId)
        {
            ChangeReason reason;
            bool rt = IsListNeedDeal(listId, true, out reason);
            return reason.IsIncompleted();
        }

        /// <summary>
        /// Only the merged list change can contribute Delete, since the incomplete and plan checks
        /// add only Incompleted and AddInPlan.
        /// </summary>
        internal bool IsListDeleted(Guid listId)
        {
            ChangeReason reason;
            bool listDeal = IsListNeedDeal(listId, true, out reason);
            return reason.IsDelete();
        }

        /// <summary>
        /// Also true when the web or the list itself has an add reason, so every item under a newly
        /// added container counts even without item-level changes.
        /// </summary>
        internal bool IsListContainsListItemChangeOrFailed(Guid listId, Guid webId, string webUrl)
        {
            ChangeReason webChangeReason;
            bool webDeal = IsWebNeedDeal(webId, webUrl, true, out webChangeReason);
            ChangeReason listChangeReason;
            bool listDeal = IsListNeedDeal(listId, true, out listChangeReason);

            bool listItemChange = ItemChanges.Instance.IsListContainsItemChange(listId);

            // One incomplete item anywhere in the list is enough.
            bool listItemFailed = _allListItemIncompleted.ContainsKey(listId);

            return listItemChange || listItemFailed || webChangeReason.IsAdd() || listChangeReason.IsAdd();
        }

        /// <summary>
        /// Item-level decision from the merged item change, the item being left incomplete, and
        /// FileIncompleted when at least one of its files failed. There is no plan-change check at
        /// this level.
        /// </summary>
        internal bool IsListItemNeedDeal(IArcList parentList, IArcListItem listItem, out ChangeReason reason)
        {
            reason = ChangeReason.Ignore;
            ChangeReason cr;
            if (ItemChanges.Instance.NeedDeal(parentList.Id, listItem.Id, out cr))
            {
                reason |= cr;
            }

            Dictionary<int, ArcListItemIncomplete> dic;
            if (_allListItemIncompleted.TryGetValue(parentList.Id, out dic) && dic.ContainsKey(listItem.Id))
            {
                reason |= ChangeReason.Incompleted;
            }

            Dictionary<int, List<ArcFileIncomplete>> diFi;
            List<ArcFileIncomplete> listFi;
            if (_allListFilesInCompleted.TryGetValue(parentList.Id, out diFi) && diFi.TryGetValue(listItem.Id, out listFi) && listFi.Count > 0)
            {
                reason |= ChangeReason.FileIncompleted;
            }

            if (reason == ChangeReason.Ignore)
                return false;
            return true;
        }

        /// <summary>
        /// Looks only at the merged web change and ignores incomplete and plan data.
        /// </summary>
        internal bool IsWebNeedDeleted(Guid webId)
        {
            ChangeReason reason;
            bool webDeal = WebChanges.Instance.NeedDeal(webId, out reason);
            return reason.IsDelete();
        }

        /// <summary>
        /// Stores the sets by reference, so later edits by the caller show here. Both must be
        /// non-null because their counts are read at once.
        /// </summary>
        internal void SetWebPlanChanged(HashSet<UriEx> addWebs, HashSet<UriEx> deleteWebs)
        {
            _addWebsForPlanChanged = addWebs;
            _deleteWebsForPlanChanged = deleteWebs;

            if (addWebs.Count > 0 || deleteWebs.Count > 0)
            {
                LogFactory.LogInstance.WriteInfo("Plan may be changed.", "will add [{0}] webs:[{1}] and delete [{2}] webs:[{3}]", addWebs.Count, string.Join(";", addWebs), deleteWebs.Count, string.Join(";", deleteWebs));
            }
        }
        internal void SetListPlanChanged(HashSet<Guid> addLists, HashSet<Guid> deleteLists)
        {
            _addListsForPlanChanged = addLists;
            _deleteListsForPlanChanged = deleteLists;

            if (addLists.Count > 0 || deleteLists.Count > 0)
            {
                LogFactory.LogInstance.WriteInfo("Plan may be changed.", "will add [{0}] lists:[{1}] and delete [{2}] lists:[{3}]", addLists.Count, string.Join(";", addLists), deleteLists.Count, string.Join(";", deleteLists));
            }
        }
    }
}
