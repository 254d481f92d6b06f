using Pellara.Office365.SharePoint.DbModel.Permission;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Pellara.Office365.SharePoint.DbModel.Permission
{
    /// <summary>
    /// The role assigment for web that inherited to all objects except some with specific role assignment
    /// 被所有对象继承的Web角色分配信息
    /// </summary>
    public class ArcRoleAssignmentGroup
    {
        /// <summary>
        /// This is the Primary key of every Group
        /// 这是Group的唯一主键
        /// </summary>
        [Key, Column(Order = 0)]
        public int GroupId { get; set; }
    }

    /// <summary>
    /// This class save relationship of Web and 3seperate groups
    /// </summary>
    [Table("ArcWebRoleAssignmentGroup")]
    public class ArcWebRoleAssignmentGroup : ArcRoleAssignmentGroup
    {
        /// <summary>
        /// The web that has Role Assignment which defined 3 seperate groups.
        /// </summary>
        [Key, Column(Order = 1)]
        public Guid WebId { get; set; }
    }

    /// <summary>
    /// The role assigment for list that inherited to all list items except some with specific role assignment
    /// 被所有列表条目继承的List角色分配信息
    /// </summary>
    public class ArcListRoleAssignmentGroup : ArcRoleAssignmentGroup
    {
        /// <summary>
        /// The list that has this role assignment.
        /// 拥有此角色分配的List
        /// </summary>
        [Key, Column(Order = 1)]
        public Guid ListId { get; set; }
    }

    /// <summary>
    /// This is the schema for list which has unique role assignment 3 groups
    /// 是List中具有独特角色分配3个Group的scheme
    /// </summary>
    [Table("ArcListItemRoleAssignmentGroup")]
    public class ArcListItemRoleAssignmentGroup : ArcRoleAssignmentGroup
    {
        /// <summary>
        /// This is the Primary key of ListId in List table, which define the list where three seperate groups belongs.
        /// 这是ListId是在List表中的主键，该属性定义了3个分开的groups属于哪个list
        /// </summary>
        [Key, Column(Order = 1)]
        public Guid ListId { get; set; }

        /// <summary>
        /// The composite key is GroupId (0), ListId (1), ListItemId (2), so a group is recorded
        /// once per list item.
        /// </summary>
        [Key, Column(Order = 2)]
        /// <summary>
        /// This is the primary key of ListItem.
        /// 这是ListItem的主键
        /// </summary>
        public int ListItemId { get; set; }
    }

    /// <summary>
    /// This is the schema to save Web, Group, Principals and Role Definitions relationship.
    /// 此scheme功能是保存Web和Group和Principals与Role Definitions的关系。
    /// </summary>
    [Table("ArcWebRoleAssignmentPrincipal")]
    public class ArcWebRoleAssignmentPrincipal
    {
        /// <summary>
        /// The key is WebPId with PrincipalPId. WebId is not part of the key and is carried only as
        /// data.
        /// </summary>
        [Key, Column(Order = 0)]
        public int WebPId { get; set; }
        /// <summary>
        /// The SharePoint web id. Rows are not unique by this value.
        /// </summary>
        public Guid WebId { get; set; }
        [Key, Column(Order = 1)]
        public int PrincipalPId { get; set; }
    }

    /// <summary>
    /// This is the schema to save List, Group, Principals and Role Definitions relationship.
    /// 此scheme功能是保存ListItem和Group和Principals与Role Definitions的关系。
    /// </summary>
    [Table("ArcListRoleAssignmentPrincipal")]
    public class ArcListRoleAssignmentPrincipal
    {
        /// <summary>
        /// The key is ListPId with PrincipalPId. ListId is carried as data only.
        /// </summary>
        [Key, Column(Order = 0)]
        public int ListPId { get; set; }
        public Guid ListId { get; set; }
        [Key, Column(Order = 1)]
        public int PrincipalPId { get; set; }
    }

    /// <summary>
    /// This scheme define the combination of Principal Id, Type and Role Type.
    /// </summary>
    public class ArcRoleAssignmentRoleDefinitionBindItem : ArcRoleDefinition
    {
        /// <summary>
        /// This is principal ID which related with RoleAssignment.
        /// </summary>
        [Key, Column(Order = 2)]
        public int PrincipalId { get; set; }

        /// <summary>
        /// This is the principal type from Connector.
        /// 主体类型，一般是User和group Type
        /// </summary>
        [Key, Column(Order = 3)]
        public int PrincipalType { get; set; }
    }

    /// <summary>
    /// This scheme will indicate the relationship of
    /// 此scheme功能是保存Web和Principal和Role Definitions的关系。
    /// </summary>
    [Table("ArcWebRoleAssignmentRoleDefinition")]
    public class ArcWebRoleAssignmentRoleDefinition : ArcRoleAssignmentRoleDefinitionBindItem
    {
        /// <summary>
        /// Order 4 follows PrincipalId (2) and PrincipalType (3) from the base, so the web comes
        /// last in the composite key.
        /// </summary>
        [Key, Column(Order = 4)]
        /// <summary>
        /// The web owns this RoleAssignment.
        /// </summary>
        public int WebPId { get; set; }

        //The unique key from sharepoint
        public Guid WebId { get; set; }
    }

    /// <summary>
    /// This scheme will indicate the relationship of
    /// 此scheme功能是保存List和Principal和Role Definitions的关系。
    /// </summary>
    [Table("ArcListRoleAssignmentRoleDefinition")]
    public class ArcListRoleAssignmentRoleDefinition : ArcRoleAssignmentRoleDefinitionBindItem
    {
        /// <summary>
        /// Order 4 places the list after the principal columns of the base key.
        /// </summary>
        [Key, Column(Order = 4)]
        /// <summary>
        /// The list which owns this role assignment.
        /// </summary>
        public int ListPId { get; set; }

        //The unique key from sharepoint
        public Guid ListId { get; set; }
    }

    /// <summary>
    /// This scheme will indicate the relationship of
    /// 此scheme功能是保存ListItem和Principal和Role Definitions的关系。
    /// </summary>
    [Table("ArcListItemRoleAssignmentRoleDefinition")]
    public class ArcListItemRoleAssignmentRoleDefinition : ArcRoleAssignmentRoleDefinitionBindItem
    {
        /// <summary>
        /// The key ends with ListPId (4), then ListItemId (5), so one principal binding is stored
        /// per item.
        /// </summary>
        [Key, Column(Order = 4)]
        /// <summary>
        /// The list which owns the list item which has role assignment.
        /// </summary>
        public int ListPId { get; set; }

        //The unique key from sharepoint
        public Guid ListId { get; set; }

        /// <summary>
        /// Item ids are unique only within their list, which is why ListPId comes before this in
        /// the key.
        /// </summary>
        [Key, Column(Order = 5)]
        public int ListItemId { get; set; }
    }

    /// <summary>
    /// A member of a role assignment, which is a user or a group.
    /// 角色分配的成员，一般是User或Group
    /// </summary>
    public class RoleAssignmentMember
    {
        /// <summary>
        /// The principal ID of the member.
        /// </summary>
        [Key, Column(Order = 0)]
        public int Id { get; set; }

        /// <summary>
        /// Whether the member is hidden in UI.
        /// </summary>
        public bool IsHiddenInUI { get; set; }

        /// <summary>
        /// The login name of the member.
        /// </summary>
        public string LoginName { get; set; }

        /// <summary>
        /// The display title of the member.
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// The principal type of the member.
        /// </summary>
        public int PrincipalType { get; set; }
    }

    /// <summary>
    /// The role assignment members of a web.
    /// </summary>
    [Table("ArcWebRoleAssignmentMember")]
    public class ArcWebRoleAssignmentMember : RoleAssignmentMember
    {
        /// <summary>
        /// The key is member Id (0) then WebPId (1), so one principal is stored once per web.
        /// </summary>
        [Key, Column(Order = 1)]
        public int WebPId { get; set; }

        //The unique key from sharepoint
        public Guid WebId { get; set; }
    }

    /// <summary>
    /// The role assignment members of a list.
    /// </summary>
    [Table("ArcListRoleAssignmentMember")]
    public class ArcListRoleAssignmentMember : RoleAssignmentMember
    {
        /// <summary>
        /// The key is member Id with ListPId. ListId is not part of the key.
        /// </summary>
        [Key, Column(Order = 1)]
        public int ListPId { get; set; }

        //The unique key from sharepoint
        public Guid ListId { get; set; }
    }

    /// <summary>
    /// The role assignment members of a list item.
    /// </summary>
    [Table("ArcListItemRoleAssignmentMember")]
    public class ArcListItemRoleAssignmentMember : RoleAssignmentMember
    {
        /// <summary>
        /// The key is member Id, ListPId, then ListItemId.
        /// </summary>
        [Key, Column(Order = 1)]
        public int ListPId { get; set; }

        //The unique key from sharepoint
        public Guid ListId { get; set; }

        [Key, Column(Order = 2)]
        public int ListItemId { get; set; }
    }
}
