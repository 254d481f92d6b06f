/*
 * Adapts the base class's site, list and list-item enumeration, which passes a select type to
 * every delegate, to simpler callbacks that take no select type. Callers set plain properties such
 * as FuncLoadWeb or ActionForList, and BeforeEnumSite wraps each one in the matching BySelectType
 * delegate, dropping the select-type arguments. A wrapper is made only where the base delegate is
 * still null, so a BySelectType delegate set directly takes precedence. Select-type getters
 * default to returning None. Validity checks use the Exclude callbacks when given, and otherwise
 * reject UnSelect.
 */
using System;
using System.Collections.Generic;

using Microsoft.SharePoint.Client;

using Pellara.Office365.SharePoint.Context;
using Pellara.Office365.Log;
using Pellara.Office365.Util;
using Pellara.Office365.SharePoint.Util;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    [Obsolete("Please use EnumSiteTemplateBySelectType", false)]
    public class EnumSiteTemplate : EnumSiteTemplateBySelectType
    {
        public EnumSiteTemplate(string userName, string password, ITaskManager taskManager)
            : base(userName, password, taskManager)
        { }

        /// <summary>
        /// Builds its own task manager, sized by the configured thread count for tree enumeration,
        /// instead of taking one from the caller.
        /// </summary>
        public EnumSiteTemplate(string userName, string password)
            : this(userName, password, TaskManagerFactory.NewEnumSiteTreeTaskManager(Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.SharepointEnumSiteForTreeThreadCount, "EnumSite", ""))
        { }

        public EnumSiteTemplate(string userName, string password, ITaskManager taskManager, string clientid, string tenantid, string certificatepath, string certificatepassword, string authtype)
            : base(userName, password, taskManager, clientid, tenantid, certificatepath, certificatepassword, authtype)
        { }

        /// <summary>
        /// Queues the action as a site-level task, with an empty string as the last argument, so
        /// callers need not supply either.
        /// </summary>
        public void InsertTask(Action action)
        {
            InsertTask(action, TaskType.Site, string.Empty);
        }

        /// <summary>
        /// These plain callbacks are reached only through the wrappers made in BeforeEnumSite. A
        /// wrapper reads the property when it is invoked, not when it is created.
        /// </summary>
        public Func<UriEx, Web> FuncLoadWeb { get; set; }
        public Action<Web> ActionForWeb { get; set; }
        public Func<Web, bool> FuncIsExcludeWeb { get; set; }

        public Func<Web, List, bool> FuncIsExcludeList { get; set; }

        public Func<Web, List, ListItem, bool> FuncIsExcludeListItem { get; set; }

        public Func<UriEx, IEnumerable<List>> FuncLoadList { get; set; }
        public Action<Web, List> ActionForList { get; set; }

        public Func<Web, List, UriEx, IEnumerable<ListItem>> FuncLoadListItem { get; set; }
        public Action<Web, List, ListItem> ActionForListItem { get; set; }
        public Action<Web, List, IEnumerable<ListItem>> ActionForListItemCollection { get; set; }

        /// <summary>
        /// Only fills gaps and never replaces a delegate that is already set. If a plain property
        /// is still null when this runs, no wrapper is made for it and the base delegate stays
        /// null.
        /// </summary>
        protected override void BeforeEnumSite()
        {
            // Base runs first, so any delegate it assigns counts as already set and is not
            // overwritten below.
            base.BeforeEnumSite();

            if (FuncLoadWeb != null && FuncLoadWebBySelectType == null)
            {
                FuncLoadWebBySelectType = (url, selectType) =>
                {
                    return FuncLoadWeb(url);
                };
            }

            if (ActionForWeb != null && ActionForWebBySelectType == null)
            {
                ActionForWebBySelectType = (url, Web, selectType) =>
                {
                    ActionForWeb(Web);
                };
            }

            // The default getter reports every web as None, so selection state has no effect
            // unless a caller supplies its own getter.
            if (FuncGetWebSelectType == null)
            {
                FuncGetWebSelectType = (web) =>
                {
                    return SelectType.None;
                };
            }

            // When an exclude callback is given, it alone decides validity and the select type is
            // ignored. Otherwise only webs whose select type is UnSelect are rejected. If the
            // select type comes from the default getter above, no web is rejected.
            if (FuncIsWebInvalid == null)
            {
                if (FuncIsExcludeWeb != null)
                    FuncIsWebInvalid = (web, selectType) =>
                    {
                        return FuncIsExcludeWeb(web);
                    };
                else
                    FuncIsWebInvalid = (web, selectType) =>
                    {
                        return selectType == SelectType.UnSelect;
                    };
            }
            if (FuncLoadListBySelectType == null && FuncLoadList != null)
            {
                FuncLoadListBySelectType = (url, selectType) =>
                {
                    return FuncLoadList(url);
                };
            }

            if (ActionForListBySelectType == null && ActionForList != null)
            {
                ActionForListBySelectType = (web, webSelectType, list, listSelectType) =>
                {
                    ActionForList(web, list);
                };
            }

            // Same default as for webs: every list is None unless a getter was set.
            if (FuncGetListSelectType == null)
            {
                FuncGetListSelectType = (web, list) =>
                {
                    return SelectType.None;
                };
            }

            // Same rule as for webs: FuncIsExcludeList decides if set, otherwise only UnSelect
            // lists are invalid.
            if (FuncIsListInvalid == null)
            {
                if (FuncIsExcludeList != null)
                    FuncIsListInvalid = (web, webSelectType, list, selectType) =>
                    {
                        return FuncIsExcludeList(web, list);
                    };
                else
                    FuncIsListInvalid = (web, webSelectType, list, selectType) =>
                    {
                        return selectType == SelectType.UnSelect;
                    };
            }

            if (FuncLoadListItemBySelectType == null && FuncLoadListItem != null)
            {
                FuncLoadListItemBySelectType = (web, list, url, selectType) =>
                {
                    return FuncLoadListItem(web, list, url);
                };
            }

            if (ActionForListItemBySelectType == null && ActionForListItem != null)
            {
                ActionForListItemBySelectType = (web, list, item, selectType) =>
                {
                    ActionForListItem(web, list, item);
                };
            }

            // The wrapper keeps the whole item collection together and drops only the select type,
            // so the callback receives the items as the base passes them.
            if (ActionForListItemCollectionBySelectType == null && ActionForListItemCollection != null)
            {
                ActionForListItemCollectionBySelectType = (web, list, items, selectType) =>
                {
                    ActionForListItemCollection(web, list, items);
                };
            }

            if (FuncGetListItemSelectType == null)
            {
                FuncGetListItemSelectType = (web, list, item) =>
                {
                    return SelectType.None;
                };
            }

            // Item validity follows the same pattern. The web and list select types are accepted
            // but ignored in both branches.
            if (FuncIsListItemInvalid == null)
            {
                if (FuncIsExcludeListItem != null)
                    FuncIsListItemInvalid = (web, webSelect, list, listSelect, item, selectType) =>
                    {
                        return FuncIsExcludeListItem(web, list, item);
                    };
                else
                    FuncIsListItemInvalid = (web, webSelect, list, listSelect, item, selectType) =>
                    {
                        return selectType == SelectType.UnSelect;
                    };
            }
        }
    }
}
