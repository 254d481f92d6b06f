/*
 * Collects SharePoint permission data for a site tree: the users, groups and role assignments
 * attached to each selected web and list, plus shared dictionaries of every user and group seen
 * along the way. DoProject first builds the site tree through a separate contractor and, when
 * display URLs are selected, turns them into a selection filter. It then drives an
 * EnumSiteTemplate that queues one task per web and per list on the task manager, and waits for
 * those tasks to finish. The tasks call DealWeb and DealList, which write into ClientObjToUsers,
 * UserDic and GroupDic, wrapping each write in LockWhile on that dictionary. After the wait,
 * pooled client contexts are released; the task manager, created in the constructor, is disposed
 * when DoProject ends.
 */
using Pellara.Office365.Concurrent;
using Pellara.Office365.Exchange.EwsApi.CSOM.DataAccess.Model;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.CSOM.DataStruct;
using Pellara.Office365.SharePoint.Context;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Threading;
using File = Microsoft.SharePoint.Client.File;
using Pellara.Office365.SharePoint.Util;
using TaskType = Pellara.Office365.SharePoint.Util.TaskType;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class GetUserContractor : Contractor
    {
        /// <summary>
        /// siteUrl must be non-empty, because its last character is read. Only one trailing slash
        /// is removed, so "a/b/" becomes "a/b" and "a/b//" becomes "a/b/".
        /// </summary>
        public GetUserContractor(string userName, string password, string siteUrl)
        {
            _taskManager = TaskManagerFactory.NewEnumSiteTreeTaskManager(Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.SharepointGetUserThreadCount, "GetUser", "");
            this._userName = userName;
            this._password = password;
            this._siteUrl = (siteUrl[siteUrl.Length - 1] == '/') ? siteUrl.Substring(0, siteUrl.Length - 1) : siteUrl;
        }

        /// <summary>
        /// Certificate variant: the stored values are passed on to the tree contractor and the site
        /// template when _authtype is "ClientCertificate".
        /// </summary>
        public GetUserContractor(string userName, string password, string siteUrl, string  clientid, string tenantid, string certificatepath, string certificatepassword, string authtype)
        {
            _taskManager = TaskManagerFactory.NewEnumSiteTreeTaskManager(Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.SharepointGetUserThreadCount, "GetUser", "");
            this._userName = userName;
            this._password = password;
            this._siteUrl = (siteUrl[siteUrl.Length - 1] == '/') ? siteUrl.Substring(0, siteUrl.Length - 1) : siteUrl;
            this._clientid = clientid;
            this._certificatepath = certificatepath;
            this._certificatepassword = certificatepassword;
            this._authtype = authtype;
            // A tenant id that is missing is taken from the part of userName after the first '@'.
            // Because the split stops at two parts, "u@t" gives "t" and "u@t@x" gives "t@x". With
            // no '@', the given tenantid (possibly null or empty) is kept.
            char[] delimiterChars = { '@' };
            string[] words = userName.Split(delimiterChars, 2);
            this._tenantid = (string.IsNullOrEmpty(tenantid) && words.Length > 1) ? words[1] : tenantid;
        }

        /// <summary>
        /// Serialized UrlAndGuid entries that limit which webs and lists are processed. When null,
        /// no selection filter is built and every web under _siteUrl is treated as DirectSelect.
        /// </summary>
        public List<string> SelectDisplayUrl { get; set; }

        protected string _siteUrl;
        protected string _userName;
        protected string _password;
        protected string _clientid;
        protected string _certificatepath;
        protected string _certificatepassword;
        protected string _authtype;
        protected string _tenantid;

        /// <summary>
        /// Permission entries per web or list, keyed by the Guid from
        /// SharePointTreeNodeDataWithGuid.GetGuid. Filled concurrently by the queued tasks and read
        /// through GetUsersByCondition.
        /// </summary>
        protected Dictionary<Guid, ClientObjectPermission> ClientObjToUsers = new Dictionary<Guid, ClientObjectPermission>();
        /// <summary>
        /// Every user seen, keyed by SharePoint user Id. The first ArcUser stored for an Id is
        /// kept.
        /// </summary>
        protected Dictionary<int, ArcUser> UserDic = new Dictionary<int, ArcUser>();
        /// <summary>
        /// Every group seen, keyed by group Id. A group's users are copied into UserDic only the
        /// first time the group is added.
        /// </summary>
        protected Dictionary<int, ArcGroup> GroupDic = new Dictionary<int, ArcGroup>();

        protected Dictionary<int, ArcUser> SecurityGroupDic = new Dictionary<int, ArcUser>();

        protected HashSet<Microsoft.SharePoint.Client.User> securityGroupUserCollection = new HashSet<Microsoft.SharePoint.Client.User>();

        protected Dictionary<string, string> guidGroupMailboxList = new Dictionary<string, string>();

        /// <summary>
        /// Set in DoProject only when both the tree and SelectDisplayUrl are present.
        /// EnumerableAllUser uses it to choose between the filtered and the unfiltered callbacks.
        /// </summary>
        protected SelectItemWithDisplayUrlForGetUser _selectItemForGetUser
        {
            get;
            set;
        }

        /// <summary>
        /// Order matters here. The tree must exist before the selection filter can be built, and
        /// the filter must be set before enumeration reads it. AfterEnumUsers runs only after
        /// EnumerableAllUsers has waited for all queued tasks.
        /// </summary>
        public override void DoProject()
        {

            try
            {

                BeforeEnumUsers();
                GetSiteTreeContractor tree = DoGetTree();
                LogFactory.LogInstance.WriteLog(LogLevel.Info, "Start Get User ");

                LogFactory.LogInstance.WriteLog(LogLevel.Info, "");

                // The cast below yields null if an override of DoGetTree returns a different
                // GetSiteTreeContractor type. The selection object then receives null for that
                // argument.
                if (tree != null && SelectDisplayUrl != null)
                {
                    var items = new List<UrlAndGuid>(SelectDisplayUrl.Count);
                    foreach (var t in SelectDisplayUrl)
                    {
                        items.Add(UrlAndGuid.Deserialize(t));
                        LogFactory.LogInstance.WriteProg(t);
                    }
                    _selectItemForGetUser = new SelectItemWithDisplayUrlForGetUser(tree.SiteTree, tree as GetSiteTreeContractorWithDisplayUrl, items);
                }

                EnumerableAllUsers();

                AfterEnumUsers();
            }

            finally
            {
                // Runs even if any step throws, so worker resources are freed after a failed run
                // as well.
                _taskManager.Dispose();
            }
        }

        /// <summary>
        /// Builds the site tree synchronously, using the same credentials and the same auth choice
        /// as the enumeration. Subclasses may override it to supply a different tree.
        /// </summary>
        protected virtual GetSiteTreeContractor DoGetTree()
        {
            LogFactory.LogInstance.WriteLog(LogLevel.Info, "Start Get Tree ");
            LogFactory.LogInstance.WriteLog(LogLevel.Info, "");
            GetSiteTreeContractorWithDisplayUrl contractor = null;
            // The string comparison is exact. Any other value, including null, falls back to the
            // user name and password constructor.
            if (_authtype == "ClientCertificate")
            {
                contractor = new GetSiteTreeContractorWithDisplayUrl(_userName, _password, _siteUrl, _clientid, _tenantid, _certificatepath, _certificatepassword, _authtype);
            }
            else
            {
                contractor = new GetSiteTreeContractorWithDisplayUrl(_userName, _password, _siteUrl);
            }
            
            contractor.DoProject();
            return contractor;
        }

        /// <summary>
        /// Enumeration only queues tasks. The finally block then blocks the caller until the task
        /// manager signals that its work is finished. The wait runs even when enumeration throws,
        /// so tasks already queued still complete before the exception leaves.
        /// </summary>
        public void EnumerableAllUsers(string siteUrl = null)
        {
            try
            {
                EnumerableAllUser(siteUrl);
            }
            finally
            {
                using (AutoResetEvent autoResetEvent = new AutoResetEvent(false))
                {
                    // The handle is registered and only then waited on. WaitOne has no timeout, so
                    // this call returns only when the task manager sets the event.
                    _taskManager.SetFinishedWaitHandle(autoResetEvent);
                    autoResetEvent.WaitOne();
                }
            }
        }

        protected virtual void BeforeEnumUsers() { }
        /// <summary>
        /// Called after all tasks have finished. Overrides that skip base leave the pooled client
        /// contexts held.
        /// </summary>
        protected virtual void AfterEnumUsers()
        {
            SharePointClientContextPool.Instance.ReleaseAllClientContext();
        }

        /// <summary>
        /// Hands the live dictionary to the callback without taking its lock. The contents are
        /// complete only after DoProject has returned.
        /// </summary>
        public void GetUsersByCondition(Action<Dictionary<Guid, ClientObjectPermission>> DoForUsers)
        {
            DoForUsers(ClientObjToUsers);
        }

        /// <summary>
        /// Per-object permission record holding the object wrapped by ArcClientObjectFactory and
        /// its collected groups, users and role assignments. It is created lazily on the first
        /// write for an object.
        /// </summary>
        public class ClientObjectPermission
        {
            public ClientObjectPermission(ClientObject obj)
            {
                GroupUsers = new ClientObjectGroupUser();
                Obj = ArcClientObjectFactory.Instance.GetClientObject(obj);
            }
            public Guid Id { get; set; }

            public IArcClientObject Obj { get; set; }

            public IArcClientObject ParentObj { get; set; }

            public Guid ParentId { get; set; }

            public bool HasUniqueRoleAssignment { get; set; }

            public ClientObjectGroupUser GroupUsers { get; set; }

            void AddGroup(Group group)
            {
                GroupUsers.AddGroup(group);
            }

            void AddUser(Microsoft.SharePoint.Client.User user)
            {
                GroupUsers.AddUser(user);
            }

            void AddRoleAssignment(RoleAssignment role)
            {
                GroupUsers.AddRoleAssignment(role);
            }

            /// <summary>
            /// Get-or-create by the object's Guid. It adds to the dictionary, so callers invoke it
            /// only inside the LockWhile of the static Add helpers below.
            /// </summary>
            static ClientObjectPermission GetClientObjectPermissionFromDic(Dictionary<Guid, ClientObjectPermission> clientObjToUsers, Microsoft.SharePoint.Client.ClientObject clientObj)
            {
                var clientObjId = SharePointTreeNodeDataWithGuid.GetGuid(clientObj, false);
                ClientObjectPermission permission = null;
                if (!clientObjToUsers.TryGetValue(clientObjId, out permission))
                {
                    permission = new ClientObjectPermission(clientObj);
                    clientObjToUsers.Add(clientObjId, permission);
                }
                return permission;
            }
            /// <summary>
            /// Records one user against the given web or list, creating its entry if needed. The
            /// lookup and the add happen within a single LockWhile on clientObjToUsers.
            /// </summary>
            internal static void AddUsers(Dictionary<Guid, ClientObjectPermission> clientObjToUsers, Microsoft.SharePoint.Client.ClientObject clientObj, Microsoft.SharePoint.Client.User uniqueUser)
            {
                using (clientObjToUsers.LockWhile(() =>
                {
                    var permission = GetClientObjectPermissionFromDic(clientObjToUsers, clientObj);
                    permission.AddUser(uniqueUser);
                }))
                {
                }
            }

            /// <summary>
            /// Appends one role assignment to the object's entry. Repeated calls for the same
            /// assignment append again, since RoleAssignments is a list.
            /// </summary>
            internal static void AddRoleAssignment(Dictionary<Guid, ClientObjectPermission> clientObjToUsers, Microsoft.SharePoint.Client.ClientObject clientObj, Microsoft.SharePoint.Client.RoleAssignment p)
            {
                using (clientObjToUsers.LockWhile(() =>
                {
                    var permission = GetClientObjectPermissionFromDic(clientObjToUsers, clientObj);
                    permission.AddRoleAssignment(p);
                }))
                {
                }
            }

            /// <summary>
            /// Records all given groups against one object in a single LockWhile, instead of one
            /// call per group.
            /// </summary>
            internal static void AddGroups(Dictionary<Guid, ClientObjectPermission> clientObjToUsers, Microsoft.SharePoint.Client.ClientObject clientObj, IEnumerable<Microsoft.SharePoint.Client.Group> uniqueGroups)
            {
                using (clientObjToUsers.LockWhile(() =>
                {
                    var permission = GetClientObjectPermissionFromDic(clientObjToUsers, clientObj);
                    foreach (var group in uniqueGroups)
                    {
                        permission.AddGroup(group);
                    }
                }))
                {
                }
            }




        }

        /// <summary>
        /// Ids of users and groups attached to one object. Site admins are also kept as ArcUser
        /// snapshots.
        /// </summary>
        public class ClientObjectGroupUser
        {
            public ClientObjectGroupUser()
            {
                Users = new HashSet<int>();
                Groups = new HashSet<int>();
                RoleAssignments = new List<ArcRoleAssignment>();
                AdminUsers = new Dictionary<int, ArcUser>();
            }

            public HashSet<int> Users { get; private set; }

            public HashSet<int> Groups { get; private set; }

            public List<ArcRoleAssignment> RoleAssignments { get; private set; }

            /// <summary>
            /// Filled only with users whose IsSiteAdmin is true; the first snapshot per Id is kept.
            /// </summary>
            public Dictionary<int, ArcUser> AdminUsers { get; private set; }

            internal void AddGroup(Group group)
            {
                if (!this.Groups.Contains(group.Id))
                {
                    this.Groups.Add(group.Id);
                }
            }

            /// <summary>
            /// The user Id is stored whether or not the user is an admin. The admin snapshot is
            /// taken from the same user object at the moment of the call.
            /// </summary>
            internal void AddUser(Microsoft.SharePoint.Client.User user)
            {
                if (!this.Users.Contains(user.Id))
                {
                    this.Users.Add(user.Id);
                }
                if (user.IsSiteAdmin)
                {
                    if(!AdminUsers.ContainsKey(user.Id))
                    {
                        AdminUsers.Add(user.Id, new ArcUser(user));
                    }
                }
            }

            internal void AddRoleAssignment(RoleAssignment roleAssignment)
            {
                this.RoleAssignments.Add(new ArcRoleAssignment(roleAssignment));
            }
        }

        /// <summary>
        /// For each group not yet in GroupDic, its users are added to UserDic and then the group
        /// itself is stored. Because AddUsersToUserDic takes UserDic's LockWhile, and for site
        /// admins ClientObjToUsers', the calls nest in the order GroupDic, UserDic,
        /// ClientObjToUsers. New locked sections should keep that order.
        /// </summary>
        protected void AddGroupsToGroupDic(GroupCollection groups, ClientObject clientObj, bool isWeb)
        {
            var tempIndent = isWeb ? "  " : "    ";
            var tempPath = isWeb ? "[Site-Permission]" : "[List-Permission]";

            using (GroupDic.LockWhile(() =>
            {
                foreach(var group in groups)
                {
                    
                    // A group already seen is skipped together with its users. Callers that need
                    // each group's users registered, such as ForeachGroupUsers, add them
                    // separately.
                    if (GroupDic.ContainsKey(group.Id))
                        continue;

                    AddUsersToUserDic(group.Users, clientObj, isWeb, false);

                    GroupDic.Add(group.Id, new ArcGroup(group));
                }
            }))
            {
            }
        }

        /// <summary>
        /// Adds unseen users to UserDic. When called for a web, every site admin in the collection
        /// is also attached to that web's permission entry.
        /// </summary>
        protected void AddUsersToUserDic(Microsoft.SharePoint.Client.UserCollection users, Microsoft.SharePoint.Client.ClientObject clientObj, bool isWeb, bool isOutput = true)
        {
            var tempIndent = isWeb ? "  " : "    ";
            var tempPath = isWeb ? "[Site-Permission]" : "[List-Permission]";

            using (UserDic.LockWhile(() =>
            {
                foreach(var u in users)
                {
                    // This runs before the duplicate check, so an admin already in UserDic is
                    // still attached to each further web where the admin appears.
                    if (isWeb && u.IsSiteAdmin)
                    {
                        ClientObjectPermission.AddUsers(ClientObjToUsers, clientObj, u);
                    }

                    if (UserDic.ContainsKey(u.Id))
                        continue;

                    UserDic.Add(u.Id, new ArcUser(u));
                }
            }))
            {
            }
        }

        /// <summary>
        /// Attaches the role assignment groups, all their members and every role assignment to the
        /// given web or list. Web versus list is decided by the object's runtime type. The three
        /// log lines report the group count, the distinct member count and the role assignment
        /// count.
        /// </summary>
        private void AddRoleAssignmentUserGroup(string url, Microsoft.SharePoint.Client.ClientObject clientObj, Microsoft.SharePoint.Client.RoleAssignmentCollection roleAssignment)
        {
            var isWeb = clientObj is Microsoft.SharePoint.Client.Web;
            var tempIndent = isWeb ? " " : "     ";
            var tempPath = isWeb ? "[Site-Permission]" : "[List-Permission]";
            LogFactory.LogInstance.WriteLog(LogLevel.Info, String.Format("{0} {1} enum groups (count:[{2}]) in site [{3}].", tempIndent, tempPath, roleAssignment.Groups.Count, url));
            ClientObjectPermission.AddGroups(ClientObjToUsers, clientObj, roleAssignment.Groups);
            // The callback attaches every member of every group to clientObj. A user who is in two
            // groups is attached twice, and the Id set in ClientObjectGroupUser absorbs the
            // repeat.
            int userCount = ForeachGroupUsers(roleAssignment.Groups, clientObj, (g, u) =>
            {
                ClientObjectPermission.AddUsers(ClientObjToUsers, clientObj, u);

            }, isWeb);
            LogFactory.LogInstance.WriteLog(LogLevel.Info, String.Format("{0} {1} enum users (count:[{2}]) in site [{3}].", tempIndent, tempPath, userCount, url));
            LogFactory.LogInstance.WriteLog(LogLevel.Info, String.Format("{0} {1} enum roleDefinitions (count:[{2}]) in site [{3}].", tempIndent, tempPath, roleAssignment.Count, url));
            ForeachRoleAssignment(roleAssignment, (p) =>
            {
                ClientObjectPermission.AddRoleAssignment(ClientObjToUsers, clientObj, p);

            });
        }

        /// <summary>
        /// First registers the groups and their users in the shared dictionaries, then calls action
        /// for each group and member pair. The result counts distinct user Ids across all groups.
        /// For example, groups {1,2} and {2,3} call action four times and return 3.
        /// </summary>
        private int ForeachGroupUsers(GroupCollection groups, ClientObject clientObj, Action<Group, Microsoft.SharePoint.Client.User> action, bool isWeb)
        {
            AddGroupsToGroupDic(groups, clientObj, isWeb);
            var userRef = new HashSet<int>();
            foreach (Group group in groups)
            {
                AddUsersToUserDic(group.Users, clientObj, isWeb, true);
                foreach (var u in group.Users)
                {
                    action(group, u);
                    if (!userRef.Contains(u.Id))
                    {
                        userRef.Add(u.Id);
                    }
                }
            }
            return userRef.Count;
        }
        private void ForeachRoleAssignment(RoleAssignmentCollection roles, Action<RoleAssignment> action)
        {
            foreach (RoleAssignment p in roles)
            {
                action(p);
            }
        }

        /// <summary>
        /// Lists are always handled as directly selected. Their role assignments are attached to
        /// the list's own entry, while the log prefix reuses the site wording.
        /// </summary>
        protected virtual void DealList(Microsoft.SharePoint.Client.Web web, Microsoft.SharePoint.Client.List list)
        {
            AddRoleAssignmentUserGroup(web.Url, list, list.RoleAssignments);
            OutputGroups("    ", "[Site-Permission]", web, list.RoleAssignments.Groups, true);
            OutputMember("    ", "[Site-Permission]", web, list.RoleAssignments, true);
        }

        /// <summary>
        /// Role assignments are attached to the web only when it is selected itself or through a
        /// parent. A web selected only because a child is selected still feeds its site groups and
        /// users into the shared dictionaries. UnSelect and None do nothing here.
        /// </summary>
        protected virtual void DealWeb(Microsoft.SharePoint.Client.Web web, SelectType selectType)
        {
            if (selectType == SelectType.ItsParentSelected || selectType == SelectType.DirectSelect)
            {
                AddRoleAssignmentUserGroup(web.Url, web, web.RoleAssignments);
                OutputGroups("    ", "[Site-Permission]", web, web.RoleAssignments.Groups, true);
                OutputMember("    ", "[Site-Permission]", web, web.RoleAssignments, true);
            }
            if (selectType == SelectType.ItsChildSelected || selectType == SelectType.DirectSelect || selectType == SelectType.ItsParentSelected)
            {
                OutputGroups("    ", "[Site-Permission]", web, web.SiteGroups, false);
                OutputUser("    ", "[Site-Permission]", web, web.SiteUsers, false);
                // Passing true for isWeb means any site admin among SiteUsers (and among site
                // group members) is attached to this web's permission entry, even when selectType
                // is ItsChildSelected.
                AddGroupsToGroupDic(web.SiteGroups, web, true);
                AddUsersToUserDic(web.SiteUsers, web, true);
            }
        }

        /// <summary>
        /// Formats one group member line: email, Id and title of the user, then the group's title
        /// and Id, then the object description from GetMessage.
        /// </summary>
        private void OutputGroupUsers(string ident, string logPrefixTitle, Microsoft.SharePoint.Client.ClientObject obj, Group group, Microsoft.SharePoint.Client.User u, bool isUnique)
        {
            string message = GetMessage(obj);
            OutputMessage(String.Format("{0}  {1} {2} user:[{3}][{4}][{5}] in group [{6}][{7}] in {8}", ident, logPrefixTitle, isUnique ? "Unique" : "NoUnique", u.Email, u.Id, u.Title, group.Title, group.Id, message), obj);
        }

        /// <summary>
        /// Writes a line for each group and then one line for each of its members.
        /// </summary>
        private void OutputGroups(string ident, string logPrefixTitle, Microsoft.SharePoint.Client.ClientObject obj, GroupCollection groups, bool isUnique)
        {
            string message = GetMessage(obj);
            foreach (Group group in groups)
            {
                
                OutputMessage(String.Format("{0} {1} {2} group [{3}][{4}] in {5}", ident, logPrefixTitle, isUnique ? "Unique" : "NoUnique", group.Title, group.Id, message), obj);
                foreach (var u in group.Users)
                {
                    OutputGroupUsers(ident, logPrefixTitle, obj, group, u, isUnique);
                }


            }
        }
        private void OutputUser(string ident, string logPrefixTitle, Microsoft.SharePoint.Client.ClientObject obj, Microsoft.SharePoint.Client.UserCollection users, bool isUnique)
        {
            string message = GetMessage(obj);
            foreach (var u in users)
                OutputMessage(String.Format("{0} {1} {2} user:[{3}][{4}][{5}] in {6}", ident, logPrefixTitle, isUnique ? "Unique" : "NoUnique", u.Email, u.Id, u.Title, message), obj);
        }
        /// <summary>
        /// Writes a line for each role assignment member with its Id, title and principal type.
        /// </summary>
        private void OutputMember(string ident, string logPrefixTitle, Microsoft.SharePoint.Client.ClientObject obj, RoleAssignmentCollection roleAssignment, bool isUnique)
        {
            string message = GetMessage(obj);
            foreach (var ra in roleAssignment)
            {
                var m = ra.Member;

                OutputMessage(String.Format("{0} {1} {2} member:[{3}][{4}][{5}] in {6}", ident, logPrefixTitle, isUnique ? "Unique" : "NoUnique", m.Id, m.Title, m.PrincipalType, message), obj);


            }
        }

        /// <summary>
        /// Configures an EnumSiteTemplate with selection callbacks, loaders and per-web and
        /// per-list actions, then starts it. The actions do not process objects inline; they queue
        /// tasks, so DealWeb and DealList run on the task manager and EnumerableAllUsers must wait
        /// afterwards.
        /// </summary>
        private void EnumerableAllUser(string siteUrl = null)
        {
            EnumSiteTemplate template = null;
            if (_authtype == "ClientCertificate")
            {
                template = new EnumSiteTemplate(_userName, _password, _taskManager, _clientid, _tenantid, _certificatepath, _certificatepassword, _authtype);
            }
            else
            {
                template = new EnumSiteTemplate(_userName, _password, _taskManager);
            }

            if (_selectItemForGetUser != null)
            {
                template.FuncGetWebSelectType = _selectItemForGetUser.GetSelectType;
                template.FuncGetListSelectType = _selectItemForGetUser.GetSelectType;

                template.FuncIsWebInvalid = (w, s) =>
                {

                    // A web whose URL does not contain _siteUrl anywhere is always invalid. Inside
                    // it, a web is invalid when it is UnSelect or None. The check uses _siteUrl
                    // even when EnumerableAllUsers starts from a different siteUrl.
                    return (w.Url.IndexOf(_siteUrl) >= 0) ? (s == SelectType.UnSelect || s == SelectType.None) : true;
                };
                // A list is processed when either it or its web is selected directly or through a
                // parent; ItsChildSelected alone is not enough.
                template.FuncIsListInvalid = (Web w, SelectType wselectType, List l, SelectType lselectType) =>
                {
                    if (lselectType == SelectType.DirectSelect || lselectType == SelectType.ItsParentSelected)
                        return false;
                    if (wselectType == SelectType.DirectSelect || wselectType == SelectType.ItsParentSelected)
                        return false;
                    return true;
                };
            }
            else
            {
                // Without a selection, every web and list counts as DirectSelect. Only webs whose
                // URL lacks _siteUrl are skipped, and no list is skipped.
                template.FuncGetWebSelectType = (Web web) => { return SelectType.DirectSelect; };
                template.FuncGetListSelectType = (Web web, List list) => { return SelectType.DirectSelect; };
                template.FuncIsWebInvalid = (w, s) =>
                {
                    return (w.Url.IndexOf(_siteUrl) >= 0) ? false : true;
                };
                template.FuncIsListInvalid = (w, wt, l, lt) => false;
            }

            template.IsLoadList = true;
            
            
            // The permission-specific queries load the web and its lists for permission
            // processing.
            template.FuncLoadWeb = (url) => { return ClientObjectLoaderFactory.Instance.QueryWebForPermission(url); };
            template.FuncLoadList = (url) => { return ClientObjectLoaderFactory.Instance.QueryWebListsForPermission(url); };

            // The web and selectType are captured by the queued action, so each task works on the
            // objects handed to it at enumeration time.
            template.ActionForWebBySelectType = (url, web, selectType) =>
            {
                template.InsertTask(new Action(() =>
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.Info, String.Format("[Site-Permission] Start [{0}][{1}].", web.Url, web.Id));
                    DealWeb(web, selectType);
                }), TaskType.Site, "action for site {0} {1}", new object[] { web.Url, web.Id });
            };
            template.ActionForList = (web, list) =>
            {
                template.InsertTask(new Action(() => {
                    LogFactory.LogInstance.WriteLog(LogLevel.Info, String.Format("{0}[List-Permission] Start [{1}][{2}] in web [{3}].", "     ", list.Id, list.Title, web.Url));
                    DealList(web, list);
                }), TaskType.List, "action for list {0} {1} {2}", new object[] { web.Url, web.Id, list.Title });
            };

            // Called after every callback above is set, so a subclass override can replace any of
            // them before enumeration begins.
            SetSiteTemplateProperties(template);

            // A null argument starts from the constructor's normalized _siteUrl. A supplied URL is
            // used as given, without trimming.
            template.EnumerableSite(siteUrl == null ? _siteUrl : siteUrl);
        }



        protected virtual void SetSiteTemplateProperties(EnumSiteTemplate template)
        {

        }

        /// <summary>
        /// Describes a Web by URL and Id, and a List by title, Id and parent web URL. Any other
        /// object yields an empty string.
        /// </summary>
        protected string GetMessage(ClientObject obj)
        {
            string message = String.Empty;
            var web = obj as Web;
            if (web != null)
                message = string.Format(" site:[{0}][{1}].", web.Url, web.Id);
            else
            {
                var list = obj as List;
                if (list != null)
                    message = string.Format(" list:[{0}][{1}] in site [{2}].", list.Title, list.Id, list.ParentWebUrl);
            }
            return message;
        }

        /// <summary>
        /// Same text as the ClientObject overload, read from the ArcWeb and ArcList wrappers stored
        /// in permission entries.
        /// </summary>
        protected string GetMessage(IArcClientObject obj)
        {
            string message = String.Empty;
            var web = obj as ArcWeb;
            if (web != null)
                message = string.Format(" site:[{0}][{1}].", web.Url, web.Id);
            else
            {
                var list = obj as ArcList;
                if (list != null)
                    message = string.Format(" list:[{0}][{1}] in site [{2}].", list.Title, list.Id, list.ParentWebUrl);
            }
            return message;
        }

        private void OutputMessage(string message, ClientObject obj)
        {
        }

    }
}
