/*
 * Reads SharePoint change logs through CSOM by change token, at three scopes: web changes in a
 * site collection, list and view changes in a web, and item changes in a list. It can also build
 * ChangeReason.New records for everything currently in scope. ChangeQueryUtil<T> holds the shared
 * query logic, and each subclass supplies the query flags, the client object whose GetChanges is
 * called, and the id of a change. GetIncrementalChange pages until the log is exhausted, while
 * GetIncrementalChangeEx fetches one page and also hands back the raw collection. Both set
 * needFull when the server's error message mentions the change token, and callers can read it
 * after the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.Util;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Resource;
namespace Pellara.Office365.SharePoint.Protect.Backup.Util
{
    public class ChangeQueryUtilFactory
    {
        /// <summary>
        /// Returns a new instance on every get, so each caller has its own needFull and
        /// ListFieldDics.
        /// </summary>
        public static ChangeQueryUtil<int> ListChangeUtil
        {
            get
            {
                return new ListChangeQueryUtil();
            }
        }
        /// <summary>
        /// SiteChangeUtil and WebChangeUtil are single shared instances, so the needFull left by
        /// one call is seen by every user until the next call overwrites it.
        /// </summary>
        public static ChangeQueryUtil<Guid> SiteChangeUtil = new SiteChangeQueryUtil();
        public static ChangeQueryUtil<Guid> WebChangeUtil = new WebChangeQueryUtil();
    }

    public abstract class ChangeQueryUtil<T>
    {
        /// <summary>
        /// Reset to false at the start of each incremental call and set to true only when a query
        /// fails with a change-token error.
        /// </summary>
        public bool needFull;
        public bool m_bTokenChangeFromSP = false;
        protected abstract string Descption { get; }
        protected abstract ChangeQuery CreateQuery(string changeStart);
        protected abstract ChangeCollection GetChanges(ClientObject clientObject, ChangeQuery changeQuery);
        protected abstract ClientObject GetClientObject(ClientContext context, Guid listId);
        /// <summary>
        /// Extracts the key a change is identified by: a web id, a list id or an item id depending
        /// on the subclass.
        /// </summary>
        protected abstract T GetId(Change c);
        /// <summary>
        /// Builds ChangeReason.New records for the objects in scope without reading the change log.
        /// </summary>
        public abstract IEnumerable<ChangeWithReason> GetChangeForNew(string rootUrl, string webUrl, Guid webId, Guid listId, IEnumerable<Guid> validWebIds, IEnumerable<Guid> validListIdsInWeb);

        /// <summary>
        /// Paged form of GetChangeForNew; only ListChangeQueryUtil returns records, and the other
        /// subclasses return null. position is passed by ref so the paging state goes back to the
        /// caller.
        /// </summary>
        public abstract IEnumerable<ChangeWithReason> GetChangeForNewByCount(ref ListItemCollectionPosition position ,string rootUrl, Microsoft.SharePoint.Client.List list , string webUrl, Guid listId, IEnumerable<Guid> validWebIds, IEnumerable<Guid> validListIdsInWeb, int startIndex, int endIndex);
        protected virtual ChangeType GetChangeType(Change c)
        {
            return c.ChangeType;
        }

        /// <summary>
        /// allChanges.Count() enumerates once to size the list, and the loop enumerates again.
        /// </summary>
        protected virtual IEnumerable<ChangeWithReason> ConvertToChangeReason(IEnumerable<Change> allChanges)
        {
            List<ChangeWithReason> result = new List<ChangeWithReason>(allChanges.Count());
            foreach (Change c in allChanges)
            {
                result.Add(new ChangeWithReason(c));
            }
            return result;
        }

        public IEnumerable<ChangeWithReason> GetChange(string rootUrl, string webUrl, Guid listId, string oldChangeToken, out string newChangeToken)
        {
            return GetIncrementalChange(rootUrl, webUrl, listId, oldChangeToken, out newChangeToken);
        }

        /// <summary>
        /// Each pass queries from changeStart, appends the page and moves changeStart to the page's
        /// last token. The loop stops on an empty page, when AreItemsAvailable is false, or on a
        /// change-token error. Example: from token A, a page of 1000 changes ending at token B
        /// followed by an empty page gives 1000 changes and newChangeToken B.
        /// </summary>
        protected IEnumerable<ChangeWithReason> GetIncrementalChange(string rootUrl, string webUrl, Guid listId, string oldChangeToken, out string newChangeToken)
        {
            LogFactory.LogInstance.WriteDebug(string.Format(" oldChangeToken  " + oldChangeToken));
            needFull = false;
            string changeStart = oldChangeToken;
            int changeCount = 0;
            bool isContinue = true;
            List<Change> allChanges = new List<Change>();
            SharePointContextPool.GetInstance(rootUrl).ExecuteQuery(webUrl, (context) =>
            {
                // The client object is resolved once and reused by every page query in this
                // context.
                ClientObject clientObject = GetClientObject(context, listId);
                while (isContinue)
                {
                    ChangeQuery changeQuery = CreateQuery(changeStart);
                    ChangeCollection changes = GetChanges(clientObject, changeQuery);
                    context.Load(changes);
                    try
                    {
                        context.ExecuteQuery();
                    }
                    catch(Exception ex)
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Exception throwed: " + ex.Message));
                        // A token too old for the change log is detected only from the exception
                        // text, by matching either the Message.ChangeToken string or "changetoken"
                        // case-insensitively.
                        if (ex.Message.Contains(Message.ChangeToken) || ex.Message.ToLower().Contains("changetoken"))
                        {
                            LogFactory.LogInstance.WriteWarning(string.Format("The changeToken refers to a time before the start of the current change log"));
                            needFull = true;
                        }
                        else
                        {
                            LogFactory.LogInstance.WriteWarning(string.Format("Exception : {0} " , ex.Message));
                        }
                    }
                    
                    if(needFull)
                    {
                        isContinue = false;
                    }
                    else
                    {
                        // changeCount accumulates across pages but is not returned.
                        changeCount += changes.Count;
                        if (changes.Count==0)
                        {
                            isContinue = false;
                        }
                        else
                        {
                            allChanges.AddRange(changes);
                            // The last change's token becomes the start of the next query, so the
                            // next page begins after it.
                            changeStart = changes[changes.Count - 1].ChangeToken.StringValue;
                            // Even a non-empty page ends the loop when the server reports no more
                            // items available.
                            if (!changes.AreItemsAvailable) isContinue = false;
                        }
                    }
                    
                } 
                
            }, "Get site {0} web {1} {2} changes.", rootUrl, webUrl, Descption);
            // This is the last token read, or oldChangeToken unchanged when nothing was read or
            // the token was rejected.
            newChangeToken = changeStart;
            return ConvertToChangeReason(allChanges);
        }
    
        public IEnumerable<ChangeWithReason> GetChangeInIntervals(string rootUrl, string webUrl, Guid listId, string oldChangeToken, out string newChangeToken , ref ChangeCollection changeCollection)
        {
             return GetIncrementalChangeEx(rootUrl, webUrl, listId, oldChangeToken, out newChangeToken , ref changeCollection);
        }

        /// <summary>
        /// Runs exactly one query. A change-token error sets needFull and leaves changeCollection
        /// as the caller passed it. Any other error is logged and rethrown wrapped with the list
        /// id. On success changeCollection receives the fetched page, even when it is empty.
        /// </summary>
        protected IEnumerable<ChangeWithReason> GetIncrementalChangeEx(string rootUrl, string webUrl, Guid listId, string oldChangeToken, out string newChangeToken , ref ChangeCollection changeCollection)
        {
            needFull = false;
            string changeStart = oldChangeToken;
            int changeCount = 0;
            List<Change> allChanges = new List<Change>();
            ChangeCollection tempChangeCollection = null;
            SharePointContextPool.GetInstance(rootUrl).ExecuteQuery(webUrl, (context) =>
            {
                ClientObject clientObject = GetClientObject(context, listId);
                ChangeQuery changeQuery = CreateQuery(changeStart);
                tempChangeCollection = GetChanges(clientObject, changeQuery);
                context.Load(tempChangeCollection);
                try
                {
                    context.ExecuteQuery();
                }
                catch (Exception ex)
                {
                    if (ex.Message.Contains(Message.ChangeToken) || ex.Message.ToLower().Contains("changetoken"))
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("The changeToken refers to a time before the start of the current change log"));
                        needFull = true;
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Exception : {0} ", ex.Message));
                        throw new Exception(string.Format("Unable to get the Changes for listID {0} ", listId.ToString()), ex);
                    }
                }

                if(!needFull)
                {
                    changeCount += tempChangeCollection.Count;
                    // On an empty page changeStart keeps the old token, so newChangeToken equals
                    // oldChangeToken and no changes are returned.
                    if (tempChangeCollection.Count == 0)
                    {
                    }
                    else
                    {
                        allChanges.AddRange(tempChangeCollection);
                        changeStart = tempChangeCollection[tempChangeCollection.Count - 1].ChangeToken.StringValue;
                    }
                }
            }, "Get site {0} web {1} {2} changes.", rootUrl, webUrl, Descption);
            // changeCollection is only replaced when the query succeeded, so after a token failure
            // the caller keeps its previous collection.
            if (!needFull)
            {
                changeCollection = tempChangeCollection;
            }

            newChangeToken = changeStart;
            return ConvertToChangeReason(allChanges);
        }   

    }

    /// <summary>
    /// Reads the site collection's change log for web objects; the listId argument is ignored.
    /// </summary>
    class SiteChangeQueryUtil : ChangeQueryUtil<Guid>
    {
        protected override string Descption
        {
            get
            {
                return "SiteChangeForWebs";
            }
        }
        protected override ChangeQuery CreateQuery(string changeStart)
        {
            // ChangeQuery(false, false) starts with every object and change-type flag off, so only
            // the flags set below are requested.
            var result = new ChangeQuery(false, false);
            result.Web = true;
            result.Add = true;
            result.DeleteObject = true;
            result.Rename = true;
            result.Restore = true;
            result.Update = true;
            result.Move = true;
            result.ChangeTokenStart = new ChangeToken { StringValue = changeStart };
            return result;
        }
        protected override ClientObject GetClientObject(ClientContext context, Guid listId)
        {
            return context.Site;
        }
        protected override ChangeCollection GetChanges(ClientObject obj, ChangeQuery changeQuery)
        {
            return ((Site)obj).GetChanges(changeQuery);
        }

        public override IEnumerable<ChangeWithReason> GetChangeForNewByCount(ref ListItemCollectionPosition position, string rootUrl, Microsoft.SharePoint.Client.List list, string webUrl, Guid listId, IEnumerable<Guid> validWebIds, IEnumerable<Guid> validListIdsInWeb, int startIndex, int endIndex)
        {
            return null;
        }

        /// <summary>
        /// The cast relies on the query asking only for web changes, so every entry is a ChangeWeb.
        /// </summary>
        protected override Guid GetId(Change c)
        {
            return ((ChangeWeb)c).WebId;
        }
        /// <summary>
        /// Every id in validWebIds becomes a New record, and all records share one timestamp taken
        /// before the loop.
        /// </summary>
        public override IEnumerable<ChangeWithReason> GetChangeForNew(string rootUrl, string webUrl, Guid webId, Guid listId, IEnumerable<Guid> validWebIds, IEnumerable<Guid> validListIdsInWeb)
        {
            List<ChangeWithReason> result = new List<ChangeWithReason>(validWebIds.Count());
            DateTime now = DateTime.Now;
            foreach (Guid wId in validWebIds)
            {
                result.Add(new ChangeWithReason(new ChangeWebInfo(wId), new ChangeDetail(ChangeReason.New, now)));
            }

            return result;
        }
    }

    /// <summary>
    /// Reads a web's change log for list and view objects; a view change is reported under the list
    /// it belongs to.
    /// </summary>
    class WebChangeQueryUtil : ChangeQueryUtil<Guid>
    {

        protected override string Descption
        {
            get
            {
                return "WebChangeForLists";
            }
        }
        protected override ChangeQuery CreateQuery(string changeStart)
        {
            // View is requested alongside List so that changes to a list's views also show up as
            // changes to that list.
            var result = new ChangeQuery(false, false);
            result.List = true;
            result.View = true;
            result.Add = true;
            result.DeleteObject = true;
            result.Rename = true;
            result.Restore = true;
            result.Update = true;
            result.Move = true;
            result.ChangeTokenStart = new ChangeToken { StringValue = changeStart };
            return result;
        }
        protected override ClientObject GetClientObject(ClientContext context, Guid listId)
        {
            return context.Web;
        }
        protected override ChangeCollection GetChanges(ClientObject obj, ChangeQuery changeQuery)
        {
            return ((Web)obj).GetChanges(changeQuery);
        }

        public override IEnumerable<ChangeWithReason> GetChangeForNewByCount(ref ListItemCollectionPosition position, string rootUrl, Microsoft.SharePoint.Client.List list, string webUrl, Guid listId, IEnumerable<Guid> validWebIds, IEnumerable<Guid> validListIdsInWeb, int startIndex, int endIndex)
        {
            return null;
        }

        /// <summary>
        /// Any change that is not a ChangeList is cast as a ChangeView, because the query requests
        /// only those two object types.
        /// </summary>
        protected override Guid GetId(Change c)
        {
            if ((c is ChangeList))
                return ((ChangeList)c).ListId;
            else
                return ((ChangeView)c).ListId;
        }

        /// <summary>
        /// A view change is reported as Update whatever its own change type, so adding or deleting
        /// a view never shows as the list itself being added or deleted.
        /// </summary>
        protected override ChangeType GetChangeType(Change c)
        {
            if ((c is ChangeList))
                return ((ChangeList)c).ChangeType;
            else
                return ChangeType.Update;
        }

        /// <summary>
        /// Pairs the given webId with each id in validListIdsInWeb, giving each New record one
        /// shared timestamp.
        /// </summary>
        public override IEnumerable<ChangeWithReason> GetChangeForNew(string rootUrl, string webUrl, Guid webId, Guid listId, IEnumerable<Guid> validWebIds, IEnumerable<Guid> validListIdsInWeb)
        {
            List<ChangeWithReason> result = new List<ChangeWithReason>(validListIdsInWeb.Count());
            DateTime now = DateTime.Now;
            foreach (Guid lId in validListIdsInWeb)
            {
                result.Add(new ChangeWithReason(new ChangeListInfo(webId, lId), new ChangeDetail(ChangeReason.New, now)));

            }

            return result;
        }
    }

    /// <summary>
    /// Reads item changes in the list identified by listId; changes are keyed by item id.
    /// </summary>
    class ListChangeQueryUtil : ChangeQueryUtil<Int32>, IListChangeFieldParameter
    {
        protected override string Descption
        {
            get
            {
                return "ListChangeForListItems";
            }
        }

        protected override ChangeQuery CreateQuery(string changeStart)
        {
            var result = new ChangeQuery(false, false);
            result.Item = true;
            result.Add = true;
            result.DeleteObject = true;
            result.Rename = true;
            result.Restore = true;
            result.Update = true;
            result.Move = true;
            result.ChangeTokenStart = new ChangeToken { StringValue = changeStart };
            return result;
        }
        protected override ClientObject GetClientObject(ClientContext context, Guid listId)
        {
            // The list is looked up on the context's web, so webUrl must be the web that holds
            // listId.
            return context.Web.Lists.GetById(listId);
        }
        protected override ChangeCollection GetChanges(ClientObject obj, ChangeQuery changeQuery)
        {
            return ((List)obj).GetChanges(changeQuery);
        }

        protected override int GetId(Change c)
        {
            return ((ChangeItem)c).ItemId;
        }

        /// <summary>
        /// Handed unchanged to the ArcCsomServer item loads below, so it needs to be set before
        /// GetChangeForNew or GetChangeForNewByCount is called.
        /// </summary>
        public Dictionary<string, Field> ListFieldDics
        {
            get;
            set;
        }

        /// <summary>
        /// Loads the list only to read EnableAttachments, then loads every item and wraps each
        /// package as a New change with one shared timestamp.
        /// </summary>
        public override IEnumerable<ChangeWithReason> GetChangeForNew(string rootUrl, string webUrl, Guid webId, Guid listId, IEnumerable<Guid> validWebIds, IEnumerable<Guid> validListIdsInWeb)
        {
            ArcCsomServer csomServer = new ArcCsomServer(rootUrl);
            List list=csomServer.LoadList(webUrl, listId);
            IEnumerable<ListItemPackage> packages = csomServer.LoadAllListItems(webUrl, listId, list.EnableAttachments, ListFieldDics);
            List<ChangeWithReason> result = new List<ChangeWithReason>(packages.Count());
            DateTime now = DateTime.Now;
            foreach (ListItemPackage package in packages)
            {
                result.Add(new ChangeWithReason(new ChangeItemInfo(listId,package), new ChangeDetail(ChangeReason.New, now))); 
            }
            return result;
        }

        /// <summary>
        /// The list argument is replaced by a fresh load before use, so the value passed in does
        /// not matter. Only items in the startIndex..endIndex range are loaded, and the position
        /// that LoadListItemsByIndex leaves reaches the caller through the ref parameter.
        /// </summary>
        public override IEnumerable<ChangeWithReason> GetChangeForNewByCount(ref ListItemCollectionPosition position, string rootUrl, Microsoft.SharePoint.Client.List list, string webUrl, Guid listId, IEnumerable<Guid> validWebIds, IEnumerable<Guid> validListIdsInWeb, int startIndex, int endIndex)
        {
            LogFactory.LogInstance.WriteWarning(string.Format("Start retriving the csom object rooturl {0}", rootUrl));
            ArcCsomServer csomServer = new ArcCsomServer(rootUrl);
            list = csomServer.LoadList(webUrl, listId);
            LogFactory.LogInstance.WriteWarning(string.Format("Start LoadListItemsByIndex"));
            LogFactory.LogInstance.WriteWarning(string.Format("position,webUrl {0}", position,webUrl));
            LogFactory.LogInstance.WriteWarning(string.Format("listId {0}" ,listId));
            LogFactory.LogInstance.WriteWarning(string.Format("startIndex {0}" , startIndex));
            LogFactory.LogInstance.WriteWarning(string.Format("endIndex {0}" , endIndex));
            if (position != null)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("position {0}", position));
            }
            if(csomServer != null)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("CSOM Object Not null"));
            }
            IEnumerable<ListItemPackage> packages = csomServer.LoadListItemsByIndex(ref position,webUrl, listId, list.EnableAttachments, ListFieldDics , startIndex, endIndex); 
            LogFactory.LogInstance.WriteWarning(string.Format("Start listItemChanges")); 
            // packages is enumerated here for the log, again for the capacity, and once more in
            // the loop.
            LogFactory.LogInstance.WriteWarning(string.Format("Start listItemChanges,count {0}" , packages.Count())); 
            List<ChangeWithReason> result = new List<ChangeWithReason>(packages.Count());
            DateTime now = DateTime.Now;
            foreach (ListItemPackage package in packages)
            {
                result.Add(new ChangeWithReason(new ChangeItemInfo(listId, package), new ChangeDetail(ChangeReason.New, now)));
            }
            LogFactory.LogInstance.WriteWarning(string.Format("End GetChangeForNewByCount"));
            return result;
        }

    }
}
