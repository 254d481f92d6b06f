/*
 * Builds SharePoint client object model queries that fetch webs, lists, users, groups and list
 * items with fixed property sets. Each query runs through a context that
 * SharePointClientContextPool provides for a given URL. ClientObjectLoaderFactory holds static
 * arrays of property expressions that decide which fields each kind of query asks the server for.
 * Its instance methods, reached through the shared Instance, pass a delegate to the pool, capture
 * the loaded result in a local and return it. The generic Loader class queues a load of an object
 * or collection with those expressions, executes it, and for collections falls back to an empty
 * list when the context reports failure. List items are read page by page through CAML queries
 * until the server returns no further position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using Pellara.Office365.Util;
using Pellara.Office365.Log;
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace Pellara.Office365.SharePoint.Context
{
    /// <summary>
    /// Methods that take a URL hand a delegate to SharePointClientContextPool.Instance.ExecuteQuery
    /// and return what that delegate stored in a captured local. For the methods whose local starts
    /// as null, a delegate that never assigns it leaves the caller with null.
    /// </summary>
    public class ClientObjectLoaderFactory
    {
        /// <summary>
        /// Web fields for a general web query; AllProperties brings the web's property bag back
        /// along with the scalar fields.
        /// </summary>
        private static Expression<Func<Web, object>>[] WebProperties = new Expression<Func<Web, object>>[] 
        {
            p => p.Url,
            p => p.HasUniqueRoleAssignments,
            p => p.IsMultilingual,
            p => p.Id,
            p => p.Title,
            p => p.Description,
            p => p.Created,
            p => p.AllProperties,
            p => p.LastItemUserModifiedDate,
            p => p.MasterUrl,
        };

        /// <summary>
        /// List fields for a general list query; ParentWeb.ServerRelativeUrl reaches through to the
        /// parent web, so the list's location comes back in the same request.
        /// </summary>
        private static Expression<Func<List, object>>[] ListProperties = new Expression<Func<List, object>>[] 
        {
            p => p.Id,
            p => p.Title,
            p => p.Description,
            p => p.DefaultViewUrl,
            p => p.BaseType,
            p => p.BaseTemplate,
            p => p.AllowMultiResponses,
            p => p.EnableAttachments,
            p => p.EnableAssignToEmail,
            p => p.EnableModeration,
            p => p.EnableVersioning,
            p => p.HasUniqueRoleAssignments,
            p => p.Hidden,
            p => p.ItemCount,
            p => p.ParentWeb.ServerRelativeUrl,
            p => p.LastItemModifiedDate,
            p => p.LastItemUserModifiedDate
        };

        /// <summary>
        /// Column metadata describing a field: internal name, type kind, display format, the
        /// read-only, required and hidden flags, and LookupField for lookup columns.
        /// </summary>
        private static Expression<Func<Field, object>>[] FieldProperties = new Expression<Func<Field, object>>[] 
        {
            p=>p.Title,
            p=>p.InternalName,
            p=>p.ReadOnlyField,
            p=>p.FieldTypeKind,
            p=>p.DisplayFormat,
            p=>p.Id,
            p=>p.Required,
            p=>p.Hidden,
            p=>p.LookupField
        };

        /// <summary>
        /// Paired with IncludeWithDefaultProperties on item pages, so each item brings its Id and
        /// Modified value on top of the defaults. Modified is read through the field indexer
        /// because it is a column value, not a typed property.
        /// </summary>
        private static Expression<Func<ListItem, object>>[] ListItemCommonProperties = new Expression<Func<ListItem, object>>[] 
        {
            p => p.Id,
            p => p["Modified"]
        };

        /// <summary>
        /// User fields requested by QueryWebUsers and QueryUsers; ParentWeb is included as an
        /// object reference.
        /// </summary>
        public static Expression<Func<User, object>>[] UserProperties = new Expression<Func<User, object>>[] 
        {
            p=>p.Email,
            p=>p.Id,
            p=>p.IsHiddenInUI,
            p=>p.IsShareByEmailGuestUser,
            p=>p.IsSiteAdmin,
            p=>p.LoginName,
            p=>p.Title,
            p=>p.ParentWeb,
        };

        /// <summary>
        /// Group fields requested by QueryWebGroups and QueryGroups, including membership rules and
        /// PrincipalType.
        /// </summary>
        public static Expression<Func<Group, object>>[] GroupProperties = new Expression<Func<Group, object>>[] 
        {
            p=>p.Id,
            p=>p.IsShareByEmailGuestUsersGroup,
            p=>p.LoginName,
            p=>p.OwnerTitle,
            p=>p.Title,
            p=>p.OnlyAllowMembersViewMembership,
            p=>p.AllowMembersEditMembership,
            p=>p.AutoAcceptRequestToJoinLeave,
            p=>p.PrincipalType
        };

        /// <summary>
        /// Small set of web fields requested by QueryWebForPermission; ParentWeb.Url returns the
        /// parent site's URL in the same request.
        /// </summary>
        public static Expression<Func<Web, object>>[] WebPermissionProperties = new Expression<Func<Web, object>>[] 
        {
            p => p.Url,
            p => p.HasUniqueRoleAssignments,
            p => p.Title,
            p => p.Id,
            p => p.ServerRelativeUrl,
            p => p.ParentWeb.Url,
        };

        /// <summary>
        /// Web fields plus the RoleAssignments collection itself, so a load with this array also
        /// fetches the web's assignments.
        /// </summary>
        public static Expression<Func<Web, object>>[] WebRoleAssignmentProperties = new Expression<Func<Web, object>>[] 
        {
            p => p.Url,
            p => p.Title,
            p => p.Id,
            p => p.ServerRelativeUrl,
            p => p.Created,
            p => p.LastItemUserModifiedDate,
            p => p.HasUniqueRoleAssignments,
            p => p.RoleAssignments
        };

        /// <summary>
        /// Web fields requested by QueryWebForTree; it leaves out the unique-role flag and the
        /// property bag.
        /// </summary>
        private static Expression<Func<Web, object>>[] WebPropertiesForTree = new Expression<Func<Web, object>>[] 
        {
            p => p.Url,
            p => p.Title,
            p => p.Id,
            p => p.ServerRelativeUrl,
            p => p.Created,
            p => p.LastItemUserModifiedDate
        };

        /// <summary>
        /// Same list fields as ListPropertiesForTree with RootFolder added;
        /// QueryWebListsForPermission uses this set.
        /// </summary>
        private static Expression<Func<List, object>>[] ListPropertiesForPermission = new Expression<Func<List, object>>[] 
        {
            p => p.Id,
            p => p.Title,
            p => p.Description,
            p => p.DefaultViewUrl,
            p => p.BaseType,
            p => p.BaseTemplate,
            p => p.AllowMultiResponses,
            p => p.EnableAttachments,
            p => p.EnableAssignToEmail,
            p => p.EnableModeration,
            p => p.EnableVersioning,
            p => p.HasUniqueRoleAssignments,
            p => p.Hidden,
            p => p.ItemCount,
            p => p.ParentWeb.ServerRelativeUrl,
            p => p.LastItemModifiedDate,
            p => p.LastItemUserModifiedDate,
            p => p.RootFolder,
        };

       /// <summary>
       /// Used by QueryWebListsForTree, and by LoadListItemForId when it reloads a list that
       /// belongs to another client context.
       /// </summary>
       private static Expression<Func<List, object>>[] ListPropertiesForTree = new Expression<Func<List, object>>[] 
        {
            p => p.Id,
            p => p.Title,
            p => p.Description,
            p => p.DefaultViewUrl,
            p => p.BaseType,
            p => p.BaseTemplate,
            p => p.AllowMultiResponses,
            p => p.EnableAttachments,
            p => p.EnableAssignToEmail,
            p => p.EnableModeration,
            p => p.EnableVersioning,
            p => p.HasUniqueRoleAssignments,
            p => p.Hidden,
            p => p.ItemCount,
            p => p.ParentWeb.ServerRelativeUrl,
            p => p.LastItemModifiedDate,
            p => p.LastItemUserModifiedDate
        };

        /// <summary>
        /// The tree list fields plus the list's RoleAssignments collection.
        /// </summary>
        private static Expression<Func<List, object>>[] ListPropertiesForRoleAssignment = new Expression<Func<List, object>>[] 
        {
            p => p.Id,
            p => p.Title,
            p => p.Description,
            p => p.DefaultViewUrl,
            p => p.BaseType,
            p => p.BaseTemplate,
            p => p.AllowMultiResponses,
            p => p.EnableAttachments,
            p => p.EnableAssignToEmail,
            p => p.EnableModeration,
            p => p.EnableVersioning,
            p => p.HasUniqueRoleAssignments,
            p => p.Hidden,
            p => p.ItemCount,
            p => p.ParentWeb.ServerRelativeUrl,
            p => p.LastItemModifiedDate,
            p => p.LastItemUserModifiedDate,
            p => p.RoleAssignments
        };

        /// <summary>
        /// A single expression for a role assignment collection. It keeps the default assignment
        /// properties and adds each member's login name, hidden flag and principal type, plus the
        /// role definition bindings, so one query shows who holds which roles.
        /// </summary>
        public static Expression<Func<RoleAssignmentCollection , object>>[] RoleAssignmentsForMember = new Expression<Func<RoleAssignmentCollection , object>>[]
        {
            l=>l.IncludeWithDefaultProperties(ra=>ra.Member.LoginName,ra=>ra.Member.IsHiddenInUI,ra=>ra.Member.PrincipalType,ra=>ra.RoleDefinitionBindings)   
        };

        /// <summary>
        /// Shared instance; the class keeps no per-instance state, so one object can serve all
        /// callers.
        /// </summary>
        public static readonly ClientObjectLoaderFactory Instance = new ClientObjectLoaderFactory();

        /// <summary>
        /// Role kinds that make a group count in QuerySiteAssociatedGroups. RoleType.None is the
        /// kind SharePoint reports for custom role definitions, so groups bound only to custom
        /// roles are counted too.
        /// </summary>
        private static HashSet<RoleType> AllValidRolesTypes = new HashSet<RoleType>() {
            RoleType.None, RoleType.Guest, RoleType.Reader, RoleType.Administrator, RoleType.WebDesigner, RoleType.Contributor
        };

        public Web QueryWebForPermission(UriEx url)
        {
            Web web = null;
            SharePointClientContextPool.Instance.ExecuteQuery(url, delegate(SharePointClientContext context)
            {
                // Loads only WebPermissionProperties on the web the pooled context points at, in a
                // single round trip.
                web = Loader<Web>.QueryItem(context, context.ClientContext.Web,WebPermissionProperties);
            });
            return web;
        }

        /// <summary>
        /// Finds the site groups that hold at least one role from AllValidRolesTypes on the web,
        /// then returns their members whose PrincipalType is SecurityGroup. Round trips are
        /// separate: one for the groups, one per group for its filtered assignments, one per
        /// assignment for member and bindings, and one per qualifying group for its users. Example:
        /// 3 groups with 1 assignment each, 2 of them qualifying, give 1+3+3+2 = 9 ExecuteQuery
        /// calls.
        /// </summary>
        public HashSet<User> QuerySiteAssociatedGroups(UriEx url)
        {
            HashSet<User> result = new HashSet<User>();

            // Any exception that reaches here is logged at info level with its message only, and
            // the set collected so far is returned. Callers therefore get an empty or partial set
            // instead of an error.
            try
            {
                List<string> getGroupName = new List<string>();

                SharePointClientContextPool.Instance.ExecuteQuery(url, delegate (SharePointClientContext context)
                {
                    var sitegroups = context.ClientContext.Web.SiteGroups;
                    context.ClientContext.Load(sitegroups);
                    context.ClientContext.ExecuteQuery();
                    foreach (Group group in sitegroups)
                    {
                        var roleAssignments = context.ClientContext.Web.RoleAssignments;
                        // The Where filter limits the loaded assignments to those whose member
                        // login name equals this group's, so the loop below sees only this group's
                        // assignments.
                        context.ClientContext.Load(context.ClientContext.Web, w => w.RoleAssignments.Where(ra => ra.Member.LoginName == group.LoginName));
                        context.ClientContext.ExecuteQuery();
                        foreach (RoleAssignment roleAssignment in roleAssignments)
                        {
                            // Member and bindings are loaded per assignment, each costing its own
                            // round trip.
                            context.ClientContext.Load(roleAssignment.Member);
                            context.ClientContext.Load(roleAssignment.RoleDefinitionBindings);
                            context.ClientContext.ExecuteQuery();
                            foreach (RoleDefinition roleDefinition in roleAssignment.RoleDefinitionBindings)
                            {
                                // One matching binding is enough; break stops after adding the
                                // group once for this assignment, though another assignment for
                                // the same group can add the name again.
                                if (AllValidRolesTypes.Contains(roleDefinition.RoleTypeKind))
                                {
                                    getGroupName.Add(group.LoginName);
                                    break;
                                }
                            }
                        }
                    }

                    // Removes duplicate names gathered from several assignments, so each group's
                    // users are fetched only once.
                    HashSet<string> hashGroupName = new HashSet<string>(getGroupName);

                    if (hashGroupName!= null)
                    {
                        foreach(string groupName in hashGroupName)
                        {
                            // The group's LoginName is passed as the name to GetByName.
                            var users = context.ClientContext.Web.SiteGroups.GetByName(groupName).Users;
                            context.ClientContext.Load(users);
                            context.ClientContext.ExecuteQuery();

                            foreach (User u in users)
                            {
                                // Only security-group principals are kept; individual user
                                // accounts in the group are skipped.
                                if (u.PrincipalType == PrincipalType.SecurityGroup) result.Add(u);
                            }
                        }
                    }
                });
            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the stack trace.
                LogFactory.LogInstance.WriteInfo(String.Format("Not able to query security group permissions {0}", e.Message));

            }
            return result;
        }

        /// <summary>
        /// query the web for tree.
        /// </summary>
        /// <param name="url">Url.</param>
        public Web QueryWebForTree(UriEx url)
        {
            Web web = null;
            SharePointClientContextPool.Instance.ExecuteQuery(url, delegate(SharePointClientContext context)
            {
                web = Loader<Web>.QueryItem(context, context.ClientContext.Web, WebPropertiesForTree);
                // Reads Id from the newly loaded web inside the pooled call; the value itself is
                // discarded.
                Guid empty = web.Id;
            });

            return web;
        }

        /// <summary>
        /// Queries the web lists for tree.
        /// </summary>
        /// <returns>The web lists for tree.</returns>
        /// <param name="url">Url.</param>
        public IEnumerable<List> QueryWebListsForTree(UriEx url)
        {
            IEnumerable<List> lists = null;
            SharePointClientContextPool.Instance.ExecuteQuery(url, delegate(SharePointClientContext context)
            {
                // Lists come from the web at the URL with ListPropertiesForTree; on a failed query
                // Loader returns an empty sequence rather than null.
                lists = Loader<List>.QueryCollection<List>(context, context.ClientContext.Web.Lists, ListPropertiesForTree);
            });

            return lists;
        }

        /// <summary>
        /// Queries the web lists for permission.
        /// </summary>
        /// <returns>The web lists for permission.</returns>
        /// <param name="url">Url.</param>
        public IEnumerable<List> QueryWebListsForPermission(UriEx url)
        {
            IEnumerable<List> lists = null;
            SharePointClientContextPool.Instance.ExecuteQuery(url, delegate (SharePointClientContext context)
            {
                // Same as QueryWebListsForTree, except that each list's RootFolder is loaded too.
                lists = Loader<List>.QueryCollection<List>(context, context.ClientContext.Web.Lists, ListPropertiesForPermission);
            });

            return lists;
        }

        /// <summary>
        /// Queries the users.
        /// </summary>
        /// <returns>The users.</returns>
        /// <param name="url">URL.</param>
        public IEnumerable<User> QueryWebUsers(UriEx url)
        {
            IEnumerable<User> users = null;
            SharePointClientContextPool.Instance.ExecuteQuery(url, delegate(SharePointClientContext context)
            {
                // SiteUsers is the user list of the whole site collection, not only the users with
                // rights on this web.
                users = Loader<User>.QueryCollection<User>(context, context.ClientContext.Web.SiteUsers, UserProperties);
            });
            return users;
        }

        /// <summary>
        /// Queries the users.
        /// </summary>
        /// <returns>The users.</returns>
        /// <param name="url">URL.</param>
        public IEnumerable<User> QueryUsers(UriEx url, UserCollection groupUsers)
        {
            IEnumerable<User> users = null;
            SharePointClientContextPool.Instance.ExecuteQuery(url, delegate(SharePointClientContext context)
            {
                // groupUsers must come from the same pooled context that the URL resolves to,
                // because a collection can only be loaded by the context that created it.
                // Otherwise an ArgumentException is thrown inside the delegate.
                if (!SharePointClientContext.IsEqual(context, groupUsers.Context))
                {
                    throw new ArgumentException("Context is not same!");
                }
                users = Loader<User>.QueryCollection<User>(context, groupUsers, UserProperties);
            });
            return users;
        }

        /// <summary>
        /// Queries the groups.
        /// </summary>
        /// <returns>The groups.</returns>
        /// <param name="url">URL.</param>
        public IEnumerable<Group> QueryWebGroups(UriEx url)
        {
            IEnumerable<Group> groups = null;
            SharePointClientContextPool.Instance.ExecuteQuery(url, delegate(SharePointClientContext context)
            {
                // SiteGroups holds every group of the site collection, with GroupProperties loaded
                // for each.
                groups = Loader<Group>.QueryCollection<Group>(context, context.ClientContext.Web.SiteGroups, GroupProperties);
            });
            return groups;
        }

        /// <summary>
        /// Queries the groups.
        /// </summary>
        /// <returns>The groups.</returns>
        /// <param name="url">URL.</param>
        public IEnumerable<Group> QueryGroups(UriEx url, GroupCollection  groups)
        {
            IEnumerable<Group> usergroups = null;
            SharePointClientContextPool.Instance.ExecuteQuery(url, delegate(SharePointClientContext context)
            {
                // Same context rule as QueryUsers: groups created by another context are rejected
                // with an ArgumentException.
                if (!SharePointClientContext.IsEqual(context, groups.Context))
                {
                    throw new ArgumentException("Context is not same!");
                }
                usergroups = Loader<Group>.QueryCollection<Group>(context, groups, GroupProperties);
            });
            return usergroups;
        }


        /// <summary>
        /// Gets all the list item modified users.
        /// </summary>
        public IEnumerable<ListItem> GetAllListItemModifiedUsers(List list, UriEx url)
        {
            IEnumerable<ListItem> items = null;
            SharePointClientContextPool.Instance.ExecuteQuery(url, delegate (SharePointClientContext context)
            {
                // GetById only builds a reference; nothing is fetched until the paging loop runs
                // its ExecuteQuery.
                List localList = context.ClientContext.Web.Lists.GetById(list.Id);
                items = GetAllListItemModifiedUsers(context, localList);
            });
            return items;
        }

        /// <summary>
        /// Gets all the list item modified users.
        /// </summary>
        public List<ListItem> GetAllListItemModifiedUsers(SharePointClientContext context, List list)
        {
            List<ListItem> totalItems = new List<ListItem>();
            ListItemCollectionPosition position = null;
            while (true)
            {
                CamlQuery caml = new CamlQuery();
                caml.ViewXml = @"<View Scope='RecursiveAll'>
                            <RowLimit>50</RowLimit>
                            <ViewFields>
                                <FieldRef Name='Modified' />
                                <FieldRef Name='Id' />
                            </ViewFields>
                      </View>";

                // Null on the first pass asks for the first page; later passes continue where the
                // previous page ended.
                caml.ListItemCollectionPosition = position;
                ListItemCollection itemCollection = list.GetItems(caml);
                // Loading the collection object brings back the ListItemCollectionPosition read
                // below; LoadQuery separately gives the item sequence with the extra properties.
                context.Load(itemCollection);
                IEnumerable<ListItem> items = context.LoadQuery(itemCollection.IncludeWithDefaultProperties<ListItem>(ListItemCommonProperties));
                context.ExecuteQuery();

                // The position is only advanced and items only added after a successful execute; a
                // failure ends the loop at once.
                if (context.IsSuccess)
                {
                    position = itemCollection.ListItemCollectionPosition;
                    totalItems.AddRange(items);
                   
                }
                else
                {
                    break;
                }
                if (position == null)
                    break;
            }

            return totalItems;
        }

        /// <summary>
        /// Same paging as GetAllListItemModifiedUsers, but without a ViewFields restriction. Every
        /// fetched item is also written to the debug output and to the general log.
        /// </summary>
        public List<ListItem> GetAllListItems(SharePointClientContext context, List list)
        {
             List<ListItem> totalItems = new List<ListItem>();
            ListItemCollectionPosition position = null;
            while (true)
            {
                CamlQuery caml = new CamlQuery();
                caml.ViewXml = @"<View Scope='RecursiveAll'><RowLimit>50</RowLimit></View>";
                caml.ListItemCollectionPosition = position;
                ListItemCollection itemCollection = list.GetItems(caml);
                context.Load(itemCollection);
                IEnumerable<ListItem> items = context.LoadQuery(itemCollection.IncludeWithDefaultProperties<ListItem>(ListItemCommonProperties));
                context.ExecuteQuery();

                if (context.IsSuccess)
                {
                    position = itemCollection.ListItemCollectionPosition;
                    totalItems.AddRange(items);

                    foreach(var item in items)
                    {
                        // Placeholders follow argument order: {0} item id, {1} list id, {2} list
                        // title, {3} context URL and {4} the item's FileRef, which appears second
                        // in the text.
                        string itemlog = String.Format("listItem: id:{0}, url:{4}, ParentListId:{1}, ParentListTitle:{2}, ParentWebUrl:{3}",
                                     item.Id, list.Id, list.Title, context.ClientContext.Url, item["FileRef"]);
                        Debug.WriteLine(itemlog);
                        LogFactory.LogInstance.WriteLog(LogLevel.GRENERAL, itemlog);
                    }
                }
                else
                {
                    break;
                }
                if (position == null)
                    break;
            }

            return totalItems;
        }

        /// <summary>
        /// The string url is cast to UriEx for the pool. If the list belongs to a different client
        /// context, it is fetched again by Id in the pooled one with ListPropertiesForTree before
        /// paging, because items must be requested through the context that owns the list.
        /// </summary>
        public IEnumerable<ListItem> LoadListItemForId(string url, List list)
        {
            IEnumerable<ListItem> items = null;
            SharePointClientContextPool.Instance.ExecuteQuery((UriEx)url, delegate(SharePointClientContext context)
            {
                List localList = list;
                if (!Object.ReferenceEquals(list.Context, context.ClientContext))
                {
                    context.ClientContext.Web.Lists.Include(ListPropertiesForTree);
                    localList = context.ClientContext.Web.Lists.GetById(list.Id);
                    Loader<List>.LoadProperties<List>(context, localList, ListPropertiesForTree);
                    // Runs the queued list load so the list's properties are present before
                    // GetAllListItems starts paging.
                    context.ExecuteQuery(false);
                }

                items = GetAllListItems(context, localList);
            });

            return items;
        }

    }

    /// <summary>
    /// Binds a SharePointClientContext to load-and-execute calls for one client object type. The
    /// static helpers build a throwaway instance per call, so nothing is shared between calls.
    /// </summary>
    public class Loader<TClientObj>
        where TClientObj : ClientObject
    {
        internal SharePointClientContext Context { get; private set; }

        internal Loader(SharePointClientContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Queues the listed properties on the object and executes at once; the same object is
        /// returned, now filled in.
        /// </summary>
        internal TClientObj QueryItem(TClientObj clientObject , Expression<Func<TClientObj, object>>[] properties)
        {
            Context.Load(clientObject, properties);
            Context.ExecuteQuery(false);

            return clientObject;
        }

        /// <summary>
        /// LoadQuery returns a separate sequence that the server fills on execute; the collection
        /// object itself is not populated. If the context reports failure, an empty list is
        /// returned so callers can enumerate without a null check.
        /// </summary>
        internal IEnumerable<TClientObj> QueryCollection(ClientObjectCollection<TClientObj> collections, Expression<Func<TClientObj, object>>[] properties)
        {
            IEnumerable<TClientObj> result = Context.LoadQuery<TClientObj>(collections.Include(properties));
            Context.ExecuteQuery(false);
            return Context.IsSuccess ? result : new List<TClientObj>(0);
        }


        /// <summary>
        /// Only queues the load; nothing is sent until the caller executes the context, as
        /// LoadListItemForId does right after calling it.
        /// </summary>
        internal void LoadProperties<T>(T obj, Expression<Func<T, object>>[] properties) where T : ClientObject
        {
            Context.Load(obj, properties);
        }

        public static T QueryItem<T>(SharePointClientContext context, T clientObject, Expression<Func<T, object>>[] properties) where T : ClientObject
        {
            Loader<T> loader = new Loader<T>(context);
            return loader.QueryItem(clientObject, properties);
        }

        /// <summary>
        /// T need not match the class's TClientObj, because the call builds its own
        /// Loader&lt;T&gt;; that is why callers write
        /// Loader&lt;List&gt;.QueryCollection&lt;List&gt;.
        /// </summary>
        public static IEnumerable<T> QueryCollection<T>(SharePointClientContext context, ClientObjectCollection<T> collections, Expression<Func<T, object>>[] properties) where T : ClientObject
        {
            Loader<T> loader = new Loader<T>(context);
            return loader.QueryCollection(collections, properties);
        }



        /// <summary>
        /// Static form of LoadProperties; like the instance method, it sends nothing to the server
        /// by itself.
        /// </summary>
        public static void LoadProperties<T>(SharePointClientContext context, T obj, Expression<Func<T, object>>[] properties) where T : ClientObject
        {
            Loader<T> loader = new Loader<T>(context);
            loader.LoadProperties<T>(obj, properties);
        }
    }
}
