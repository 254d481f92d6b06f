/*
 * Copies chosen properties of SharePoint CSOM objects (users, webs, lists, groups, principals,
 * role assignments and role definitions) into plain classes. Each wrapper reads its source in its
 * constructor, so the CSOM properties it touches must already be loaded. Nested collections are
 * copied only when their items are available, and otherwise become empty lists.
 * ArcClientObjectFactory turns a generic ClientObject into the matching IArcClientObject wrapper
 * for webs and lists.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.Exchange.EwsApi.CSOM.DataAccess.Model
{
    // USER
    public class ArcUser
    {
        /// <summary>
        /// Reads Id, Email and Title at once; in CSOM, reading a property that was not loaded
        /// through the context throws, so load them before wrapping.
        /// </summary>
        public ArcUser(User user)
        {
            Id = user.Id;
            Email = user.Email;
            Title = user.Title;
        }

        /// <summary>
        /// Builds a user from raw values without any CSOM object.
        /// </summary>
        public ArcUser(int id, string email, string title)
        {
            Id = id;
            Email = email;
            Title = title;
        }

        public int Id { get; set; }
        public string Email { get; internal set; }
        public string Title { get; internal set; }
    }

    // WEB
    public interface IArcClientObject
    {
    }

    public class ArcWeb : IArcClientObject
    {
        public ArcWeb(Web web)
        {
            Url = web.Url;
            Id = web.Id;
        }

        public string Url { get; internal set; }

        public Guid Id { get; internal set; }
    }

    // lIST
    public class ArcList : IArcClientObject
    {
        public ArcList(List list)
        {
            Title = list.Title;
            Id = list.Id;
            ParentWebUrl = list.ParentWebUrl;
        }

        public string Title { get; internal set; }

        public Guid Id { get; internal set; }

        public string ParentWebUrl { get; internal set; }
    }

    // GROUP
    public class ArcGroup
    {
        public int Id { get; set; }
        public ArcGroup(Group group)
        {
            Id = group.Id;
            Title = group.Title;
            // Users are copied only when the collection exists, the server has not reported it as
            // null, and its items were loaded. A ServerObjectIsNull with no value counts as not
            // null. Any other case gives an empty list, so Users is never null after construction.
            if (group.Users != null && !(group.Users.ServerObjectIsNull.HasValue && group.Users.ServerObjectIsNull.Value) && group.Users.AreItemsAvailable)
            {
                Users = new List<ArcUser>(group.Users.Count);

                foreach (User user in group.Users)
                {
                    Users.Add(new ArcUser(user));
                }
            }
            else
                Users = new List<ArcUser>(0);
        }

        public List<ArcUser> Users { get; internal set; }

        public string Title { get; internal set; }
    }

    // ROLEASSIGNMENT
    public class ArcPrincipal
    {
        public ArcPrincipal(Principal p)
        {
            PrincipalType = p.PrincipalType;
            Id = p.Id;
            Title = p.Title;
        }

        public Microsoft.SharePoint.Client.Utilities.PrincipalType PrincipalType { get; internal set; }

        public int Id { get; internal set; }

        public string Title { get; internal set; }
    }
    public class ArcRoleAssignment
    {
        public ArcRoleAssignment(RoleAssignment roleAssignment)
        {
            Member = new ArcPrincipal(roleAssignment.Member);
            // Same fallback as the user copy in ArcGroup, but without the ServerObjectIsNull
            // check; when the bindings were not loaded, the list is empty rather than null.
            if (roleAssignment.RoleDefinitionBindings != null && roleAssignment.RoleDefinitionBindings.AreItemsAvailable)
            {
                RoleDefinitionBindings = new List<ArcRoleDefinition>(roleAssignment.RoleDefinitionBindings.Count);

                foreach (RoleDefinition rd in roleAssignment.RoleDefinitionBindings)
                {
                    RoleDefinitionBindings.Add(new ArcRoleDefinition(rd));
                }
            }
            else
            {
                RoleDefinitionBindings = new List<ArcRoleDefinition>(0);
            }
        }

        public List<ArcRoleDefinition> RoleDefinitionBindings { get; internal set; }

        public ArcPrincipal Member { get; internal set; }
    }
    public class ArcRoleDefinition
    {
        public ArcRoleDefinition(RoleDefinition rd)
        {
            RoleTypeKind = rd.RoleTypeKind;
            Name = rd.Name;
            Order = rd.Order;
        }

        public RoleType RoleTypeKind { get; internal set; }

        public string Name { get; internal set; }

        public int Order { get; internal set; }
    }

    public class ArcClientObjectFactory
    {
        /// <summary>
        /// Single shared instance; the factory holds no state.
        /// </summary>
        public static readonly ArcClientObjectFactory Instance = new ArcClientObjectFactory();

        /// <summary>
        /// Chooses the wrapper by runtime type: a Web becomes ArcWeb, a List becomes ArcList, and
        /// any other ClientObject, such as a Group, throws NotSupportedException.
        /// </summary>
        public IArcClientObject GetClientObject(ClientObject clientObject)
        {
            if (clientObject is Web)
                return new ArcWeb((Web)clientObject);
            else if (clientObject is List)
                return new ArcList((List)clientObject);
            else
                throw new NotSupportedException();
        }
    }
}
