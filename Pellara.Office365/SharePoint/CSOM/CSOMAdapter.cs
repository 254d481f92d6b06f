/*
 * Walks a SharePoint site tree through EnumSiteTemplate, supplying callbacks that load webs and
 * lists and act on each one, and sends work to the shared Excutor. EnumerableAllUsers queues a
 * task for each web that collects site groups, their users, the web's users and, for webs with
 * unique permissions, role-assignment groups into dictionaries keyed by ID. It then registers a
 * finished event with Excutor and blocks until that event fires before emitting the collected
 * entries. EnumerableSites runs a tree enumeration with list-item loading and title filters, and
 * waits the same way.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Microsoft.SharePoint.Client;

using concurrent = Pellara.Office365.Concurrent;
using business = Pellara.Office365.SharePoint.CSOM.Business;

using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Util;
using Pellara.Office365.SharePoint.Context;
using Pellara.Office365.Log;


namespace Pellara.Office365.SharePoint.CSOM
{
    public class CSOMAdapter
    {
        /// <summary>
        /// Default root URL, used whenever a caller passes a null site URL.
        /// </summary>
        private string _siteUrl;
        private string _userName;
        private string _password;
        /// <summary>
        /// The user name and password are handed to each EnumSiteTemplate created by
        /// EnumerableAllUser.
        /// </summary>
        public CSOMAdapter(string userName, string password, string siteUrl)
        {
            this._userName = userName;
            this._password = password;
            this._siteUrl = siteUrl;
        }

        #region sample
        public void CreateSiteTree(string siteUrl = null)
        {
   
        }
        #endregion

        public void EnumerableAllUsers(string siteUrl = null)
        {
            EnumerableAllUser(siteUrl);

            // The event is registered only after enumeration returns. Excutor signals it once
            // TaskManager counts every inserted task finished, or at once when multithreading is
            // off.
            using (AutoResetEvent finishedEvent = new AutoResetEvent(false))
            {
                // wait all task done
                concurrent.Excutor.Instance().SetAllTaskFinishedEvent(finishedEvent);
                finishedEvent.WaitOne();
            }

            // Output runs after the wait so the dictionaries hold every entry; the aggregated pass
            // passes an empty URL and group title.
            foreach (KeyValuePair<int, Group> group in GroupDict)
            {
                OutputGroup(group.Value, "");
            }
            foreach (KeyValuePair<int, User> user in UserDict)
            {
                OutputUser(user.Value, "", "");
            }
        }

        /// <summary>
        /// Shared by concurrently running per-web tasks and keyed by Id, so an entry seen in
        /// several webs or groups is stored once, and the first one added wins.
        /// </summary>
        private Dictionary<int, User> UserDict = new Dictionary<int, User>();
        private Dictionary<int, Group> GroupDict = new Dictionary<int, Group>();
        private void EnumerableAllUser(string siteUrl = null)
        {
            Action<User> addUser = (User user) =>
            {
                // The ContainsKey check and the Add run inside one LockWhile call, so two tasks
                // adding the same Id cannot both insert it.
                using (UserDict.LockWhile(
                    () =>
                    {
                        if (!UserDict.ContainsKey(user.Id))
                        {
                            UserDict.Add(user.Id, user);
                        }
                    }))
                { }
            };
            Action<Group> addGroup = (Group group) =>
            {
                using (GroupDict.LockWhile(
                    () =>
                    {
                        if (!GroupDict.ContainsKey(group.Id))
                        {
                            GroupDict.Add(group.Id, group);
                        }
                    }))
                { }
            };

            business.EnumSiteTemplate temp = new business.EnumSiteTemplate(_userName, _password);
            temp.IsLoadList = true;
            // Permission-oriented loaders are used here, unlike the tree loaders in
            // EnumerableSite.
            temp.FuncLoadWeb = (UriEx url) =>
            {
                return ClientObjectLoaderFactory.Instance.QueryWebForPermission(url);
            };
            temp.FuncLoadList = (UriEx url) =>
            {
                return ClientObjectLoaderFactory.Instance.QueryWebListsForPermission(url);
            };
            temp.ActionForWeb = (Web web) =>
            {
                // The group and user queries for each web run in a task queued through
                // temp.InsertTask rather than inside the enumeration callback.
                temp.InsertTask(() =>
                {
                    ClientObjectLoaderFactory.Instance.QueryWebGroups(web.Url);
                    //foreach group in web
                    foreach (Group group in web.SiteGroups)
                    {
                        // Each site group is output with its web URL, and its users are output
                        // with the group title.
                        OutputGroup(group, web.Url);
                        addGroup(group);
                        // foreach user in group
                        foreach (User user in ClientObjectLoaderFactory.Instance.QueryUsers(web.Url, group.Users))
                        {
                            OutputUser(user, web.Url, group.Title);
                            addUser(user);
                        }
                    }
                    // foreach user in web
                    foreach (User user in ClientObjectLoaderFactory.Instance.QueryWebUsers(web.Url))
                    {
                        // Users attached directly to the web are output with an empty group title.
                        OutputUser(user, web.Url, "");
                        addUser(user);
                    }

                    // group in permission table
                    if (web.HasUniqueRoleAssignments)
                    {
                        // Role-assignment groups are queried only for webs with unique role
                        // assignments, so webs that inherit permissions skip this query.
                        foreach (Group group in ClientObjectLoaderFactory.Instance.QueryGroups(web.Url, web.RoleAssignments.Groups))
                        {
                            OutputGroup(group, web.Url);
                            addGroup(group);
                        }

                        foreach (RoleAssignment roleAssign in web.RoleAssignments)
                        {
                        }
                    }
                    
                });
            };
            temp.ActionForList = (Web web, List list) =>
            {
                temp.InsertTask(() =>
                {
                    if (list.HasUniqueRoleAssignments)
                    {
                    }
                });
            };
            // A null argument falls back to the URL given to the constructor.
            temp.EnumerableSite(siteUrl == null ? _siteUrl : siteUrl);
        }

        private void OutputGroup(Group group, string url)
        {
        }

        private void OutputUser(User user, string url, string group)
        {
        }

        #region side

        public void EnumerableSites(string user, string password, string siteUrl)
        {
            // Credentials come from the arguments here rather than the stored fields.
            EnumerableSite(user, password, siteUrl);

            using (AutoResetEvent finishedEvent = new AutoResetEvent(false))
            {
                // wait all task done
                concurrent.Excutor.Instance().SetAllTaskFinishedEvent(finishedEvent);
                finishedEvent.WaitOne();
            }
        }

        private void EnumerableSite(string user, string password, string siteUrl)
        {
            LogFactory.LogInstance.WriteLog(LogLevel.DEBUG,string.Format("start enumerable site [{0}]", siteUrl));
            business.EnumSiteTemplate temp = new business.EnumSiteTemplate(user, password);
            temp.IsLoadList = true;
            temp.FuncLoadWeb = (UriEx url) =>
            {
                return ClientObjectLoaderFactory.Instance.QueryWebForTree(url);
            };
            temp.FuncLoadList = (UriEx url) =>
            {
                return ClientObjectLoaderFactory.Instance.QueryWebListsForTree(url);
            };  
            temp.ActionForWeb = (Web web) =>
            {
                lock (temp)
                {
                }
            };
            temp.ActionForList = (Web web, List list) =>
            {
                lock (temp)
                {
                }
            };


            temp.IsLoadListItem = true;
            temp.ActionForListItem = (Web web, List list, ListItem listItem) =>
            {
            };
            temp.FuncLoadListItem = (Web web, List list, UriEx url) =>
            {
                return ClientObjectLoaderFactory.Instance.LoadListItemForId(url, list);
            };

            // Returns false only for webs titled Development or Product Management; a web titled
            // HR, for example, yields true.
            temp.FuncIsExcludeWeb = (Web web) =>
            {
                if (web.Title == "Development" || web.Title == "Product Management")
                {
                    return false;
                }
                return true;
            };

            // Returns false only for a list titled Documents and true for every other list.
            temp.FuncIsExcludeList = (Web web, List list) =>
            {
                if(list.Title == "Documents")
                {
                    return false;
                }
                return true;
            };

            // A null siteUrl falls back to the constructor's URL.
            temp.EnumerableSite(siteUrl == null ? _siteUrl : siteUrl);
        }

        private void EnumerableSite(string site)
        {
        }

        /// <summary>
        /// The whole loop runs as one queued task, passing a zero-based index. Three items give
        /// action(a,0), action(b,1) and action(c,2) in order on one thread, and with multithreading
        /// off it runs inline and returns null.
        /// </summary>
        private concurrent.IExecuteTask ForeachItem<TItem>(IEnumerable<TItem> collections, Action<TItem, int> action)
        {
            return InsertTask(()=>
            {
                int index = 0;
                foreach (TItem item in collections)
                {
                    action(item, index++);
                }
            });
        }
// ReSharper disable once UnusedMember.Local
        private concurrent.IExecuteTask InsertTask(System.Action action)
        {
            return concurrent.Excutor.Instance().InsertTask(action);
        }

        /// <summary>
        /// Forwards the task type and name, so Download work waits behind Normal work in
        /// TaskManager.
        /// </summary>
        private concurrent.IExecuteTask InsertTask(System.Action action, concurrent.TaskType taskType, string taskName)
        {
            return concurrent.Excutor.Instance().InsertTask(action, taskType, taskName);
        }
        #endregion
    }
}
