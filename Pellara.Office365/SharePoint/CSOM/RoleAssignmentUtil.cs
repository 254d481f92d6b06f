/*
 * Resolves the principal behind a SharePoint role assignment into concrete users and groups, using
 * lookup dictionaries keyed by principal Id, and checks whether a user's email is in a given
 * domain. Each operation exists twice with identical logic: once for the CSOM RoleAssignment, User
 * and Group types and once for the Arc types. GetValidUsersByRoleTypes chains the steps: it checks
 * the assignment's role definitions against a set of allowed RoleType values, resolves the member,
 * and turns any lookup failure into a readable message through GetErrMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using Pellara.Office365.Data.Account;
using Pellara.Office365.Exchange.EwsApi.CSOM.DataAccess.Model;

namespace Pellara.Office365.SharePoint.CSOM
{
    public static class RoleAssignmentUtil
    {
        #region Principal Services

        /// <summary>
        /// Expands role.Member into the users and groups it stands for, looking it up by Id in
        /// userDic or groupDic; a member absent from its dictionary counts as not found. Every path
        /// assigns all out values: users and groups are lists that may be empty, and
        /// notFindPrinciple holds at most one entry because role.Member is the only principal ever
        /// added.
        /// </summary>
        public static bool GetGroupAndUsersInRole(this RoleAssignment role,
            Dictionary<int, User> userDic,
            Dictionary<int, Group> groupDic,
            out List<Group> groups,
            out List<User> users,
            out List<Principal> notFindPrinciple,
            out Principal notSupportPrincipal)
        {
            Dictionary<int, User> userResultDic = new Dictionary<int, User>();
            Dictionary<int, Group> groupResultDic = new Dictionary<int, Group>();
            List<Principal> notFind = new List<Principal>();

            // result starts true; each failing branch sets it to false and nothing sets it back.
            bool result = true;
            notSupportPrincipal = null;
            switch (role.Member.PrincipalType)
            {
                case PrincipalType.User:
                    // The first callback receives the User found under the member's Id, and the
                    // second receives the missing key and records the member as not found.
                    CollectionUtil.Dic_DoThings(userDic,
                        role.Member.Id,
                        (u) =>
                        {
                            CollectionUtil.Dic_AddToDictionary(u,
                                userResultDic,
                                (user) => user.Id
                                );
                        },
                        (k) =>
                        {
                            notFind.Add(role.Member);
                            result = false;
                        });
                    break;
                case PrincipalType.SharePointGroup:
                    CollectionUtil.Dic_DoThings(groupDic,
                        role.Member.Id,
                        (g) =>
                        {
                            CollectionUtil.Dic_AddToDictionary(g,
                                groupResultDic,
                                (group) => group.Id
                                );
                            // A SharePoint group contributes itself and each of its users, so
                            // users reached through a group end up in the same users result as
                            // directly assigned users.
                            CollectionUtil.Enum_ForEachWithBreak(g.Users,
                                (u) =>
                                {
                                    CollectionUtil.Dic_AddToDictionary(u,
                                        userResultDic,
                                        (user) => user.Id
                                        );
                                    return false;
                                }
                                );
                        },
                        (k) =>
                        {
                            result = false;
                            notFind.Add(role.Member);
                        }
                        );
                    break;
                // Any other principal type, such as a security group or distribution list, is not
                // expanded: it is logged as a warning and handed back in notSupportPrincipal, and
                // the method returns false.
                default:
                    notSupportPrincipal = role.Member;
                    Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format("{0} not support.",
                        role.Member.PrincipalType));
                    result = false;
                    break;
            }

            notFindPrinciple = notFind;
            groups = groupResultDic.Values.ToList();
            users = userResultDic.Values.ToList();
            return result;
        }

        /// <summary>
        /// Same expansion as the RoleAssignment overload, applied to ArcRoleAssignment, ArcUser and
        /// ArcGroup, with the same guarantees for the out values.
        /// </summary>
        public static bool GetGroupAndUsersInRole(this ArcRoleAssignment role,
            Dictionary<int, ArcUser> userDic,
            Dictionary<int, ArcGroup> groupDic,
            out List<ArcGroup> groups,
            out List<ArcUser> users,
            out List<ArcPrincipal> notFindPrinciple,
            out ArcPrincipal notSupportPrincipal)
        {
            Dictionary<int, ArcUser> userResultDic = new Dictionary<int, ArcUser>();
            Dictionary<int, ArcGroup> groupResultDic = new Dictionary<int, ArcGroup>();
            List<ArcPrincipal> notFind = new List<ArcPrincipal>();

            bool result = true;
            notSupportPrincipal = null;
            switch (role.Member.PrincipalType)
            {
                case PrincipalType.User:
                    CollectionUtil.Dic_DoThings(userDic,
                        role.Member.Id,
                        (u) =>
                        {
                            CollectionUtil.Dic_AddToDictionary(u,
                                userResultDic,
                                (user) => user.Id
                                );
                        },
                        (k) =>
                        {
                            notFind.Add(role.Member);
                            result = false;
                        });
                    break;
                case PrincipalType.SharePointGroup:
                    CollectionUtil.Dic_DoThings(groupDic,
                        role.Member.Id,
                        (g) =>
                        {
                            CollectionUtil.Dic_AddToDictionary(g,
                                groupResultDic,
                                (group) => group.Id
                                );
                            // As in the CSOM overload, the ArcGroup's Users are added to the users
                            // result alongside the group itself.
                            CollectionUtil.Enum_ForEachWithBreak(g.Users,
                                (u) =>
                                {
                                    CollectionUtil.Dic_AddToDictionary(u,
                                        userResultDic,
                                        (user) => user.Id
                                        );
                                    return false;
                                }
                                );
                        },
                        (k) =>
                        {
                            result = false;
                            notFind.Add(role.Member);
                        }
                        );
                    break;
                default:
                    notSupportPrincipal = role.Member;
                    Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format("{0} not support.",
                        role.Member.PrincipalType));
                    result = false;
                    break;
            }

            notFindPrinciple = notFind;
            groups = groupResultDic.Values.ToList();
            users = userResultDic.Values.ToList();
            return result;
        }
        #endregion

        /// <summary>
        /// Writes one sentence for each not-found principal and one for an unsupported principal,
        /// each with a leading space; a missing group with Id 5 titled Owners gives " Principal
        /// [5][Owners][SharePointGroup] not found.". The result is an empty string when the list is
        /// null or empty and no unsupported principal is given.
        /// </summary>
        public static string GetErrMessage(this RoleAssignment role,
            List<Principal> notFindPrinciples,
            Principal notSupportPrincipal)
        {
            StringBuilder sb = new StringBuilder();
            if (notFindPrinciples != null && notFindPrinciples.Count > 0)
            {
                foreach (var p in notFindPrinciples)
                    sb.AppendFormat(" Principal [{0}][{1}][{2}] not found.",
                        p.Id,
                        p.Title,
                        p.PrincipalType
                        );
            }
            if (notSupportPrincipal != null)
            {
                sb.AppendFormat(" Principal [{0}][{1}][{2}] not support.",
                    notSupportPrincipal.Id,
                    notSupportPrincipal.Title,
                    notSupportPrincipal.PrincipalType
                    );
            }
            return sb.ToString();
        }

        /// <summary>
        /// Same message format for the Arc principal types; a null notFindPrinciples list is
        /// accepted.
        /// </summary>
        public static string GetErrMessage(this ArcRoleAssignment role,
            List<ArcPrincipal> notFindPrinciples,
            ArcPrincipal notSupportPrincipal)
        {
            StringBuilder sb = new StringBuilder();
            if (notFindPrinciples != null && notFindPrinciples.Count > 0)
            {
                foreach (var p in notFindPrinciples)
                    sb.AppendFormat(" Principal [{0}][{1}][{2}] not found.",
                        p.Id,
                        p.Title,
                        p.PrincipalType
                        );
            }
            if (notSupportPrincipal != null)
            {
                sb.AppendFormat(" Principal [{0}][{1}][{2}] not support.",
                    notSupportPrincipal.Id,
                    notSupportPrincipal.Title,
                    notSupportPrincipal.PrincipalType
                    );
            }
            return sb.ToString();
        }

        /// <summary>
        /// Check whether the role is in any roleType in roleTypeHashes
        /// </summary>
        /// <param name="role"></param>
        /// <param name="roleTypeHashes"></param>
        /// <returns></returns>
        public static bool IsRoleInRoleTypes(this RoleAssignment role,
            HashSet<RoleType> roleTypeHashes)
        {
            // result is set only inside the callback when a binding matches and is never reset, so
            // one matching binding among several is enough; with no bindings it stays false.
            bool result = false;
            CollectionUtil.Enum_ForEachWithBreak(role.RoleDefinitionBindings,
                (d) =>
                {
                    if (roleTypeHashes.Contains(d.RoleTypeKind))
                    {
                        result = true;
                        return true;
                    }
                    return false;
                }
                );
            return result;
        }

        /// <summary>
        /// Check whether the role is in any roleType in roleTypeHashes
        /// </summary>
        /// <param name="role"></param>
        /// <param name="roleTypeHashes"></param>
        /// <returns></returns>
        public static bool IsRoleInRoleTypes(this ArcRoleAssignment role,
            HashSet<RoleType> roleTypeHashes)
        {
            // Same check over the Arc role's bindings; roleTypeHashes holds CSOM RoleType values
            // in both overloads.
            bool result = false;
            CollectionUtil.Enum_ForEachWithBreak(role.RoleDefinitionBindings,
                (d) =>
                {
                    if (roleTypeHashes.Contains(d.RoleTypeKind))
                    {
                        result = true;
                        return true;
                    }
                    return false;
                }
                );
            return result;
        }

        /// <summary>
        /// A role whose bindings match none of validRoleTypes returns false with users empty,
        /// groups null and errMessage empty. A failed lookup returns false with a non-empty
        /// errMessage, because each failing path records either a not-found or an unsupported
        /// principal, so a caller can tell a filtered-out role from a lookup failure.
        /// </summary>
        public static bool GetValidUsersByRoleTypes(this RoleAssignment role,
            HashSet<RoleType> validRoleTypes,
            Dictionary<int, User> userDic,
            Dictionary<int, Group> groupDic,
            out List<User> users,
            out List<Group> groups,
            out string errMessage)
        {
            bool result = role.IsRoleInRoleTypes(validRoleTypes);
            errMessage = string.Empty;
            groups = null;
            users = new List<User>(0);
            if (result)
            {
                List<Principal> notFindPrinciple;
                Principal notSupportPrincipal;

                // On success, users and groups are replaced by the lookup's lists. On failure both
                // are empty, because no failing path collects anything.
                result = role.GetGroupAndUsersInRole(userDic,
                    groupDic,
                    out groups,
                    out users,
                    out notFindPrinciple,
                    out notSupportPrincipal);
                if (!result)
                    errMessage = role.GetErrMessage(notFindPrinciple,
                                    notSupportPrincipal
                                    );
            }
            return result;
        }

        /// <summary>
        /// Arc version with the same flow and the same rules for the out values.
        /// </summary>
        public static bool GetValidUsersByRoleTypes(this ArcRoleAssignment role,
            HashSet<RoleType> validRoleTypes,
            Dictionary<int, ArcUser> userDic,
            Dictionary<int, ArcGroup> groupDic,
            out List<ArcUser> users,
            out List<ArcGroup> groups,
            out string errMessage)
        {
            bool result = role.IsRoleInRoleTypes(validRoleTypes);
            errMessage = string.Empty;
            groups = null;
            users = new List<ArcUser>(0);
            if (result)
            {
                List<ArcPrincipal> notFindPrinciple;
                ArcPrincipal notSupportPrincipal;

                result = role.GetGroupAndUsersInRole(userDic,
                    groupDic,
                    out groups,
                    out users,
                    out notFindPrinciple,
                    out notSupportPrincipal);
                if (!result)
                    errMessage = role.GetErrMessage(notFindPrinciple,
                                    notSupportPrincipal
                                    );
            }
            return result;
        }

        /// <summary>
        /// return true, if user mail domain name equals to domainName
        /// return false, if user email is null, or domain name of email is not equals to domainName
        /// </summary>
        /// <param name="user"></param>
        /// <param name="domainName"></param>
        /// <returns></returns>
        public static bool IsUserInDomain(this User user, string domainName)
        {
            if (string.IsNullOrEmpty(user.Email)) return false;
            string mail = user.Email.ToLower();
            // The email is lowercased before GetDomain, while domainName is compared as passed,
            // using case-sensitive string equality.
            if (mail.GetDomain() == domainName)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// return true, if user mail domain name equals to domainName
        /// return false, if user email is null, or domain name of email is not equals to domainName
        /// </summary>
        /// <param name="user"></param>
        /// <param name="domainName"></param>
        /// <returns></returns>
        public static bool IsUserInDomain(this ArcUser user, string domainName)
        {
            if (string.IsNullOrEmpty(user.Email)) return false;
            string mail = user.Email.ToLower();
            // Uses the same lowercase-then-compare rule as the User overload.
            if (mail.GetDomain() == domainName)
            {
                return true;
            }
            return false;
        }
    }
}
