/*
 * Walks a SharePoint site tree through delegates supplied by the caller. For each web it loads the
 * web, decides whether to skip it, acts on it, then queues its subwebs and, optionally, its lists
 * and their items as tasks on a shared ITaskManager. The public EnumerableSite runs
 * BeforeEnumSite, starts the recursion at the root, and runs AfterEnumSite in a finally block.
 * Whether queued work has finished by then depends on the task manager. Each level computes a
 * SelectType for its object and passes it, along with the parent levels' types, to the validity
 * predicates and to the next level's loader.
 */
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Context;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.SharePoint.Util;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class EnumSiteTemplateBySelectType
    {
        public const string WebChildIdent = " ";
        public const string ListCollectionIdent = "  ";
        public const string ListIdent = "    ";
        public const string ListChildIdent = "     ";
        public const string ListItemIdent = "      ";
        /// <summary>
        /// Every piece of the walk is queued here, including the loops themselves, and nothing in
        /// this class waits for a task to finish.
        /// </summary>
        public readonly ITaskManager TaskManager;

        private string _userName;
        private string _password;
        private string _clientid;
        private string _tenantid;
        private string _certificatepath;
        private string _certificatepassword;
        private string _authtype;

        /// <summary>
        /// Sets up the client context pool from the credentials at construction, before any loader
        /// delegate can run.
        /// </summary>
        public EnumSiteTemplateBySelectType(string userName, string password, ITaskManager taskManager)
        {
            _userName = userName;
            _password = password;
            TaskManager = taskManager;

            SharePointClientContextPool.NewSharePointClientContextPool(userName, password);
        }

        /// <summary>
        /// Same as above, but also hands the client id, tenant, certificate and auth type settings
        /// to the pool.
        /// </summary>
        public EnumSiteTemplateBySelectType(string userName, string password, ITaskManager taskManager,
            string clientid, string tenantid, string certificatepath, string certificatepassword, string authtype)
        {
            _userName = userName;
            _password = password;
            TaskManager = taskManager;

            _clientid = clientid;
            _tenantid = tenantid;
            _certificatepath = certificatepath;
            _certificatepassword = certificatepassword;
            _authtype = authtype;

            SharePointClientContextPool.NewSharePointClientContextPool(userName, password,
                clientid, tenantid, certificatepath, certificatepassword, authtype);
        }

        /// <summary>
        /// Required: EnumerableSite throws ArgumentNullException if this is null. It receives the
        /// web URL and the select type computed for that web by its parent's loop, which is None
        /// for the root.
        /// </summary>
        public Func<UriEx, SelectType, Web> FuncLoadWebBySelectType { get; set; }
        public Action<UriEx, Web, SelectType> ActionForWebBySelectType { get; set; }
        public Func<Web, SelectType> FuncGetWebSelectType { get; set; }
        /// <summary>
        /// Returning true skips the web entirely: no web action, no subwebs and no lists.
        /// </summary>
        public Func<Web, SelectType, bool> FuncIsWebInvalid { get; set; }

        /// <summary>
        /// When false, neither lists nor items are visited, whatever the list delegates are.
        /// </summary>
        public bool IsLoadList { get; set; }
        public Func<UriEx, SelectType, IEnumerable<List>> FuncLoadListBySelectType { get; set; }
        public Action<Web, SelectType, List, SelectType> ActionForListBySelectType { get; set; }
        public Func<Web, List, SelectType> FuncGetListSelectType { get; set; }
        public Func<Web, SelectType, List, SelectType, bool> FuncIsListInvalid { get; set; }

        /// <summary>
        /// Applies only to lists that pass the hidden check and the validity check.
        /// FuncLoadListItemBySelectType is then called unconditionally, so it must be set.
        /// </summary>
        public bool IsLoadListItem { get; set; }
        public Func<Web, List, UriEx, SelectType, IEnumerable<ListItem>> FuncLoadListItemBySelectType { get; set; }
        public Action<Web, List, ListItem, SelectType> ActionForListItemBySelectType { get; set; }
        public Action<Web, List, IEnumerable<ListItem>, SelectType> ActionForListItemCollectionBySelectType { get; set; }
        public Func<Web, List, ListItem, SelectType> FuncGetListItemSelectType { get; set; }
        public Func<Web, SelectType, List, SelectType, ListItem, SelectType, bool> FuncIsListItemInvalid { get; set; }

        /// <summary>
        /// Assigned right after the root loads and before its validity check. It is therefore set
        /// even if the root itself is skipped, and stays null if loading the root throws.
        /// </summary>
        public Web RootWeb { get; private set; }
        public bool IsExcludeHiddenItems { get; set; }

        protected virtual void BeforeEnumSite()
        {
        }

        public void EnumerableSite(UriEx site)
        {
            BeforeEnumSite();
            try
            {
                EnumerableSite(site, true);
            }
            finally
            {
                AfterEnumSite();
            }
        }

        protected virtual void AfterEnumSite()
        {
        }

        /// <summary>
        /// Recursion step. isRootSite is true only for the first call; subwebs pass false plus the
        /// select type already computed for them.
        /// </summary>
        protected virtual void EnumerableSite(UriEx site, bool isRootSite, SelectType selectType = SelectType.None)
        {
            LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("[Site] start [{0}].", site));

            if (FuncLoadWebBySelectType == null) throw new ArgumentNullException("FuncLoadWeb must set.");

            Web parentWeb = null;
            // A failing load is only logged. The method then returns, so this web and everything
            // beneath it is dropped while the rest of the tree continues.
            try
            {
                parentWeb = FuncLoadWebBySelectType(site, selectType);
            }
            catch (Exception e)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("Exception occured!!! Message:{0}", e.Message));
                return;
            }

            LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("[Site] loaded [{0}] [{1}].", site, parentWeb.Id));

            if (isRootSite) RootWeb = parentWeb;

            // Recomputed from the freshly loaded web, so a subweb's type is computed twice: once
            // on the parent's child object before queueing, and again here.
            SelectType selfSelectType = SelectType.None;
            if (FuncGetWebSelectType != null) selfSelectType = FuncGetWebSelectType(parentWeb);

            if ((FuncIsWebInvalid != null) && FuncIsWebInvalid(parentWeb, selfSelectType))
            {
                LogFactory.LogInstance.WriteWarning(
                        string.Format("[Site] Skip [{0}] [{1}] [{2}].", site, parentWeb.Id, selfSelectType));
                return;
            }
            // Runs inline before any subweb or list work is queued for this web.
            if (ActionForWebBySelectType != null)
            {
                ActionForWebBySelectType(site, parentWeb, selfSelectType);
            }
            // The whole subweb loop is one queued task, and each surviving subweb then gets its
            // own recursion task. Filtering before queueing avoids loading subwebs already known
            // to be invalid; the recursive call checks them again after loading.
            ForeachItem(parentWeb.Webs, (subWeb, index) =>
            {
                SelectType subSelectType = SelectType.None;
                if (FuncGetWebSelectType != null) subSelectType = FuncGetWebSelectType(subWeb);

                if ((FuncIsWebInvalid != null) && FuncIsWebInvalid(subWeb, subSelectType))
                {
                    LogFactory.LogInstance.WriteWarning(
                            string.Format("[Site] Skip [{0}] [{1}] [{2}].", subWeb.Url, subWeb.Id, subSelectType));
                    return;
                }

                InsertTask(() =>
                {
                    EnumerableSite(subWeb.Url, false, subSelectType);
                }, TaskType.Site, "enum site {0} {1}", subWeb.Url, subWeb.Id);
            }, TaskType.Site, "for each site {0} {1}", parentWeb.Url, parentWeb.Id);

            // List work is queued after the subweb loop task. The two may still run in either
            // order or at the same time, depending on the task manager.
            if (IsLoadList)
            {
                InsertTask(() =>
                {
                    EnumerableList(parentWeb, selfSelectType);
                }, TaskType.List, "enum site {0} {1} list", parentWeb.Url, parentWeb.Id);

            }
        }

        /// <summary>
        /// parentSelectType is the web's own select type, passed through to the list and item
        /// predicates.
        /// </summary>
        protected virtual void EnumerableList(Web web, SelectType parentSelectType = SelectType.None)
        {
            LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("  [ListCollection] Started in the site [{0}],[{1}].", web.Url, web.Id));

            if (FuncLoadListBySelectType == null) throw new ArgumentNullException("FuncLoadListBySelectType", "Please set FuncLoadListBySelectType first.");

            // Loaded by URL, so the loader decides which list properties are fetched. The code
            // below reads RootFolder.Name, Title, BaseTemplate and Hidden, so these must be
            // available.
            IEnumerable<List> listCollection = FuncLoadListBySelectType(web.Url, parentSelectType);

            LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("  [ListCollection] Loaded count:[{0}] in the site [{1}],[{2}].", listCollection.Count(), web.Url, web.Id));

            ForeachItem(listCollection, (list, index) =>
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("    [List] Start [{0}] [{1}] [{2}] [{3}] [{4}] in the site [{5}] [{6}].",
                        index, list.Id, list.RootFolder.Name, list.Title, list.BaseTemplate, web.Url, web.Id));

                // Hidden lists are always skipped here, before any select type is computed or
                // predicate called.
                if (list.Hidden == false)
                {
                    SelectType listSelectType = SelectType.None;
                    if (FuncGetListSelectType != null) listSelectType = FuncGetListSelectType(web, list);
                    if ((FuncIsListInvalid != null) && FuncIsListInvalid(web, parentSelectType, list, listSelectType))
                    {
                        LogFactory.LogInstance.WriteWarning(
                                string.Format("    [List][Skipped] [{0}] [{1}] [{2}] [{3}] [{4}] in the site [{5}] [{6}].",
                                        index, list.Id, list.RootFolder.Name, list.Title, listSelectType, web.Url, web.Id));
                        return;
                    }

                    // The list action is a separate task from the item task below, so the two
                    // callbacks for the same list are not ordered relative to each other.
                    if (ActionForListBySelectType != null)
                    {
                        InsertTask(() =>
                        {
                            ActionForListBySelectType(web, parentSelectType, list, listSelectType);
                        }, TaskType.List, "action for list {0} {1} list {2}", web.Url, web.Id, list.Title);
                    }

                    // The collection callback receives the whole loaded sequence before the
                    // per-item loop is queued.
                    if (IsLoadListItem)
                    {
                        InsertTask(() =>
                        {

                            LogFactory.LogInstance.WriteInfo(
                                $"      [List-ListItems] Start [{index}] [{list.Id}] [{list.RootFolder.Name}] [{list.Title}] in the site [{web.Url}] [{list.Id}].");
                            IEnumerable<ListItem> lstListItem = FuncLoadListItemBySelectType(web, list, web.Url, listSelectType);
                            LogFactory.LogInstance.WriteInfo(
                                $"      [List-ListItems] Loaded count:[{lstListItem.Count()}] [{index}] [{list.Id}] [{list.RootFolder.Name}] [{list.Title}]  in the site [{web.Url}] [{list.Id}].");

                            if (ActionForListItemCollectionBySelectType != null)
                            {
                                ActionForListItemCollectionBySelectType(web, list, lstListItem, listSelectType);
                            }
                            // The per-item loop is queued only when a per-item action exists.
                            // Without one, item select types and the item predicate are never
                            // evaluated.
                            if (ActionForListItemBySelectType != null)
                                ForeachItem(lstListItem, (item, itemIndex) =>
                                {
                                    SelectType itemSelectType = SelectType.None;
                                    if (FuncGetListItemSelectType != null)
                                    {
                                        itemSelectType = FuncGetListItemSelectType(web, list, item);
                                    }
                                    if ((FuncIsListItemInvalid != null)
                                        && FuncIsListItemInvalid(web, parentSelectType, list, listSelectType, item, itemSelectType))
                                    {
                                        LogFactory.LogInstance.WriteInfo(
                                                $"        [List-ListItem] Skip [{item.Id}] [{itemIndex}] [{list.Id}] [{list.RootFolder.Name}] [{list.Title}]  in the site [{web.Url}] [{list.Id}].");
                                        return;
                                    }
                                    if (ActionForListItemBySelectType != null) ActionForListItemBySelectType(web, list, item, itemSelectType);
                                }
                                , TaskType.List, "action foreach listitem {0} {1} list {2}", web.Url, web.Id, list.Title);
                        }, TaskType.List, "action for listitem {0} {1} list {2}", web.Url, web.Id, list.Title);
                    }
                }
                else
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Info, string.Format("    [List][Skipped][Hidden] [{0}] [{1}] [{2}] [{3}]  in the site [{4}] [{5}].", index, list.Id, list.RootFolder.Name, list.Title, web.Url, web.Id));
                }
            }, TaskType.List, "action for sublist {0} {1}", web.Url, web.Id);
        }

        /// <summary>
        /// Queues one task that walks the sequence when it runs, not when it is queued, and passes
        /// a zero-based index. For example, the third list receives index 2. An exception thrown by
        /// the action ends the rest of that loop.
        /// </summary>
        public void ForeachItem<TItem>(IEnumerable<TItem> collections, Action<TItem, int> action, TaskType taskType, string description, params object[] args)
        {
            InsertTask(() =>
            {
                int index = 0;
                foreach (var item in collections)
                {
                    action(item, index++);
                }
            }, taskType, description, args);
        }

        /// <summary>
        /// Hands description and args to the task manager, matching the {0}-style placeholders that
        /// callers pass.
        /// </summary>
        public void InsertTask(Action action, TaskType taskType, string description, params object[] args)
        {
            TaskManager.InsertTask(action, taskType, description, args);
        }

        public void InsertTask(Action action, TaskType taskType, string taskName)
        {
            TaskManager.InsertTask(action, taskType, taskName);
        }
    }
}
