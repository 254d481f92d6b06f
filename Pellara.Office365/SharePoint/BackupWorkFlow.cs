/*
 * Defines the default backup walk over a site. It loads a web, filters it, runs the web service on
 * it and raises EventWebDoCompleted. It then enumerates the web's lists and afterwards its sub
 * webs, recursing depth-first through EnumSubWeb back into DoBackupForEachSite. Each list must
 * pass the template and hidden checks and the select-type filters; then DoForList runs and its
 * items are loaded and handed one by one to DoForListItem. Subclasses supply the abstract
 * select-type and validity rules and may override any step, and the services and TaskManager must
 * be assigned before DoBackup, since the load and processing steps call through them.
 */
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Service;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint
{
    public abstract class BackupWorkFlow
    {
        #region Field
        public readonly string UserName;
        public readonly string Password;

        #endregion

        #region ctor

        /// <summary>
        /// Abstract hooks deciding, per web and per list, the select type and whether the object is
        /// skipped; the filter points below call them.
        /// </summary>
        protected abstract SelectType GetWebSelectType(IArcWeb web);

        protected abstract bool IsWebInvalid(IArcWeb web);
        protected abstract bool IsWebInvalidBySelectType(IArcWeb web, SelectType selectType);

        protected abstract SelectType GetListSelectType(IArcWeb parentWeb, SelectType parentWebSelectType, IArcList list);
        protected abstract bool IsListInvalidBySelectType(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType);

        protected BackupWorkFlow( string userName, string password)
        {
            this.UserName = userName;
            this.Password = password;
        }

        #endregion ctor

        #region Protected Property

        /// <summary>
        /// The three services and TaskManager start null; a subclass or caller sets them, and the
        /// load and Do steps below dereference them without checks.
        /// </summary>
        protected virtual IArcWebService ArcWebService { get; set; }

        protected virtual IArcListService ArcListService { get; set; }

        protected virtual IArcListItemService ArcListItemService { get; set; }

        protected ITaskManager TaskManager { get; set; }

        #endregion

        #region IArcWebService

        /// <summary>
        /// These wrappers are virtual so a subclass can replace one load or processing step without
        /// touching the walk.
        /// </summary>
        protected virtual IArcWeb LoadWeb(UriEx webUrl, IArcWeb parentWeb, SelectType selectType)
        {
            return this.ArcWebService.ServiceForClientData.LoadWeb(webUrl, parentWeb, selectType);
        }

        protected virtual void DoForWebAfterLoad(IArcWeb web, bool isRootWeb, SelectType selectType)
        {
            ArcWebService.DoForWeb(web, isRootWeb, selectType);
        }

        protected virtual IEnumerable<IArcWeb> LoadSubWebs(
           UriEx url,
           IArcWeb parentWeb,
          SelectType selectType)
        {
            return this.ArcWebService.ServiceForClientData.LoadSubWebs(url, parentWeb, selectType);
        }

        protected virtual IEnumerable<IArcList> LoadLists(UriEx url,
          IArcWeb parentWeb,
          SelectType selectType)
        {
           return this.ArcWebService.ServiceForClientData.LoadLists(url, parentWeb, selectType);
        }

        protected virtual void DoForList(IArcWeb parentWeb,
           SelectType webSelectType,
           IArcList list,
           SelectType listSelectType)
        {
            ArcListService.DoForList(parentWeb, webSelectType, list, listSelectType);
        }
        #endregion


        #region IArcList

        /// <summary>
        /// A list is skipped when hidden or when its base template is not in
        /// ListExtension.SupportListType.
        /// </summary>
        protected virtual bool IsListInvalid(IArcWeb parentWeb, SelectType webSelectType, IArcList list)
        {
            if (list.Hidden
                || !list.BaseTemplate.IsSupport())
            {
                return true;
            }

            return false;
        }


        #endregion

        #region IArcListItem

        protected virtual IEnumerable<IArcListItem> LoadListItems(
            IArcWeb parentWeb,
            Model.IArcList parentList,
            UriEx siteUrl,
            SelectType parentListSelectType)
        {
            // DoForListItemCollection is passed as a callback; the service receives it with the
            // list and select type and decides when to call it with a start index and count.
            return this.ArcListService.LoadListItems(siteUrl, parentWeb, parentList, parentListSelectType, DoForListItemCollection);
        }

        protected virtual IEnumerable<IArcListItem> DoForListItemCollection(IEnumerable<IArcListItem> listItemCollection, IArcWeb web, Model.IArcList parentList, SelectType listSelectType, int startIndex, int count)
        {
            return this.ArcListItemService
                .DoForListItemCollection(listItemCollection, web, parentList, listSelectType, startIndex, count);
        }

        protected virtual void DoForListItem(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, SelectType parentListSelectType)
        {
            // The TaskManager is passed on so the item service can queue its own work.
            this.ArcListItemService.DoForListItem(parentWeb, parentList, listItem, parentListSelectType, this.TaskManager);
        }

        /// <summary>
        /// EnumListAfterFilter calls this for every item, so a subclass that reaches item
        /// enumeration has to override it; the base version throws.
        /// </summary>
        protected virtual SelectType GetListItemSelectType(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem)
        {
            throw new NotImplementedException();
        }
        #endregion
        #region Event

        /// <summary>
        /// Raised after a web's own processing and before its lists and sub webs are enumerated.
        /// </summary>
        public event EventHandler<EventWebDoCompletedArgs> EventWebDoCompleted;

        #endregion 

        #region Private Method



        /// <summary>
        /// The default keeps every item; override to skip items.
        /// </summary>
        protected virtual bool FuncIsListItemInvalid(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType, IArcListItem listItem, SelectType listItemSelectType)
        {
            return false;
        }

        #endregion Private Method 

        #region Protected Member
        /// <summary>
        /// Set from the argument in DoBackup, then replaced by the root web's own Url once it
        /// loads.
        /// </summary>
        protected UriEx _rootSiteUrl { get; set; }
        #endregion

        #region Public Member
        public IArcWeb RootWeb { get; protected set; }

        public bool IsExcludeHiddenItems { get; set; }
        #endregion

        #region Public Method
        /// <summary>
        /// Depth-first entry point: the whole tree is processed within this single call, starting
        /// the root with select type None.
        /// </summary>
        public virtual void DoBackup(UriEx site)
        {
            _rootSiteUrl = site;
            IArcWeb _ = null;
            DoBackupForEachSite(site, true, null, ref _, SelectType.None);
        }

        #endregion Public Method

        #region Private Method

        protected virtual void DoBackupForEachSite(UriEx site, bool isRootSite, IArcWeb parentWeb, ref IArcWeb currentWeb,SelectType selectType = SelectType.None)
        {
            // Written through ref so the caller gets the loaded web even if a later check rejects
            // it.
            currentWeb =  LoadWeb(site, parentWeb, selectType);
            // A null load ends this branch silently; nothing beneath the web is visited.
            if (currentWeb == null)
            {
                return;
            }

            // RootWeb and _rootSiteUrl are set before the validity checks, so they reflect the
            // root even if it is then rejected.
            if (isRootSite)
            {
                _rootSiteUrl = currentWeb.Url;
                this.RootWeb = currentWeb;
            }

            if (IsWebInvalid(currentWeb))
            {
                return;
            }

            SelectType webSelectType = SelectType.None;
           
                // The selectType argument only affects the load; filtering and the children use
                // the type GetWebSelectType returns.
                webSelectType = GetWebSelectType(currentWeb);

            if (IsWebInvalidBySelectType(currentWeb, webSelectType))
            {
                return;
            }

                DoForWebAfterLoad(currentWeb, isRootSite, webSelectType);
            

            if (this.EventWebDoCompleted != null)
            {
                EventWebDoCompleted(this, new EventWebDoCompletedArgs() { CurrentWeb = currentWeb, IsRoot = isRootSite });
            }
            // The web's own select type becomes the parent select type for its children.
            this.EnumWebChildren(currentWeb, webSelectType , parentWeb);
        }

        protected virtual void EnumWebChildren(IArcWeb web, SelectType selectType, IArcWeb parentWeb)
        {
            // Lists come before sub webs, so a web's lists are finished before any deeper web is
            // entered.
            EnumerableWebSubLists(web, selectType);

            EnumSubWebs(web, parentWeb, selectType);
  
        }

        protected virtual void EnumSubWebs(IArcWeb web, IArcWeb parentWeb, SelectType parentWebSelectType)
        {
            // Sub webs are loaded with the parent's select type; each is filtered again by its own
            // type inside the loop.
            IEnumerable<IArcWeb> subWebs = this.LoadSubWebs(web.Url, web, parentWebSelectType);

            if (subWebs == null)
            {
                return;
            }

            ForEachItems(subWebs, (subWeb , index) =>
            {
                LogFactory.LogInstance.WriteInfo(string.Format("webUrl :{0}, rootsite Url :{1}", web.Url, this._rootSiteUrl));

                if (this.IsWebInvalid(subWeb))
                {
                    return;
                }

                var webSelectType = SelectType.None;
          
                    webSelectType = this.GetWebSelectType(subWeb);

                if (this.IsWebInvalidBySelectType(subWeb, webSelectType))
                {
                    return;
                }

                // Both the sub web's and the parent's select types are passed; the base override
                // recurses, while BackupFlowBreadth queues the web instead.
                EnumSubWeb(subWeb, false, webSelectType, web, parentWebSelectType);
            }
            , "Enum web [{0}] sub webs", web.Url);
        }

        protected virtual void EnumSubWeb(IArcWeb web, bool isRoot, SelectType webSelectType, IArcWeb parentWeb, SelectType parentWebSelectType)
        {
            // web is passed by ref, so DoBackupForEachSite replaces this local with the freshly
            // loaded web.
            this.DoBackupForEachSite(web.Url, isRoot, parentWeb, ref web, webSelectType);
        }

        /// <summary>
        /// for loop child collection
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="collections"></param>
        /// <param name="doForItem"></param>
        /// <param name="descriptionFormat"></param>
        /// <param name="args"></param>
        protected virtual void ForEachItems<T>(
             IEnumerable<T> collections
            , Action<T, int> doForItem
            , string descriptionFormat, params object[] args)
        {
            {
                // Runs items one at a time on the calling thread with indexes 0, 1, 2 and so on;
                // an exception from doForItem stops the loop.
                int index=0;
            foreach (var collection in collections)
            {
                doForItem.Invoke(collection, index++);
            }
            }
        }

        protected virtual void EnumerableWebSubLists(IArcWeb web, SelectType parentWebSelectType)
        {

            // A null result means nothing to enumerate.
            IEnumerable<IArcList> subLists = this.LoadLists(web.Url, web, parentWebSelectType);

            if (subLists == null)
            {
                return;
            }

            EnumerableLists(subLists, web, parentWebSelectType);

        }

        protected virtual void EnumerableLists(IEnumerable<IArcList> lists, IArcWeb web,
            SelectType parentWebSelectType
          )
        {
            // ToList materializes the filtered lists so the logging pass, Count and the pass below
            // do not re-run the query on the source.
            lists = lists.Where(l => l.BaseTemplate.IsSupport() && l.Hidden == false).ToList();


            foreach (IArcList list in lists)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("Supported list items, List Title:{0} , List BaseTemplate:{1} , List hidden:{2}",
                    list.Title, list.BaseTemplate, list.Hidden));
            }

            // Second pass applies the overridable IsListInvalid and the select-type filter; e.g. a
            // supported, visible list is still dropped here if IsListInvalidBySelectType returns
            // true.
            var filteredLists = new List<IArcList>(lists.Count());
            foreach (IArcList list in lists)
            {
                if (!this.IsListInvalid(web, parentWebSelectType, list))
                {
                    var listSelectType = SelectType.None;
                
                        listSelectType = this.GetListSelectType(web, parentWebSelectType, list);
                    
                    if (!this.IsListInvalidBySelectType(web, parentWebSelectType, list, listSelectType))
                    {
                        filteredLists.Add(list);
                    }
                }
            }

            ForEachItems(filteredLists, (list, index) =>
            {
                // Goes through the virtual EnumList, which repeats the checks.
                this.EnumList( web,  parentWebSelectType,  list);
            }, 
            "Enum web [{0}][{1}] sub lists", web.Title, web.Id);

        }
        #region EnumList
        /// <summary>
        /// Empty hook, run only for lists that passed both filters, after the list and its items
        /// were processed.
        /// </summary>
        protected virtual void AfterEnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
        }

        protected virtual void EnumList(IArcWeb web, SelectType parentWebSelectType , IArcList list)
        {
            // These checks repeat EnumerableLists' filtering because EnumList can also be reached
            // directly, as BackupFlowBreadth does from its queued list tasks.
            if (this.IsListInvalid(web, parentWebSelectType, list) )
            {
                return;
            }

            SelectType listSelectType = SelectType.None;
                listSelectType = GetListSelectType(web, parentWebSelectType, list);

            if (IsListInvalidBySelectType(web, parentWebSelectType, list, listSelectType))
            {
                return;
            }

            EnumListAfterFilter(web, parentWebSelectType, list, listSelectType);
            AfterEnumList(web, parentWebSelectType, list);
        }

        protected virtual void EnumListAfterFilter(IArcWeb web, SelectType parentWebSelectType, IArcList list, SelectType listSelectType)
        {
            // The list itself is processed before its items are loaded.
            DoForList(web, parentWebSelectType, list, listSelectType);

            {
                // Items are loaded with the list's select type and the parent web's Url.
                IEnumerable<IArcListItem> listItemCollection = LoadListItems(web, list, web.Url, listSelectType);

                ForEachItems(listItemCollection, (listItem, index) =>
                {
                    var listItemSelectType = SelectType.None;
                    
                    // Each item gets its own select type, which replaces the list's when
                    // DoForListItem is called.
                    listItemSelectType = this.GetListItemSelectType(web, list, listItem);

                    // Both the list's and the item's select types go to the filter.
                    if (this.FuncIsListItemInvalid(web, parentWebSelectType, list, listSelectType, listItem, listItemSelectType))
                    {
                        return;
                    }

                    this.DoForListItem(web, list, listItem, listItemSelectType);
                    
                }, "Enum list [{0}][{1}] of web [{2}] sub list items", list.Title, list.Id, web.Title);
            }

        }
        #endregion

        #endregion
    }
}
