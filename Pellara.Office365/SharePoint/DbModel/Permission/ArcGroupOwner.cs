using Pellara.Office365.SharePoint.DbModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Permission
{
    /// <summary>
    /// A mapping between a group and the principal which owns it.
    /// 保存用户组和其所有者的关系。
    /// </summary>
    [Table("ArcGroupOwner")]
    public class ArcGroupOwner
    {
        /// <summary>
        /// The key spans all three columns, so one owner id may own a group under more than one
        /// principal type.
        /// </summary>
        [Key, Column(Order = 0)]
        /// <summary>
        /// The group which is owned.
        /// </summary>
        public int GroupId { get; set; }

        [Key, Column(Order = 1)]
        /// <summary>
        /// The principal which owns the group.
        /// </summary>
        public int GroupOwnerId { get; set; }

        [Key, Column(Order = 2)]
        /// <summary>
        /// The principal type of the owner.
        /// </summary>
        public int PrincipalType { get; set; }
    }

    /// <summary>
    /// A mapping between user and user group of web or user group and sub user group of web.
    /// 功能是保存表示Web和用户和用户组的从属关系。
    /// </summary>
    [Table("ArcGroupUserCollection")]
    public class ArcGroupUserCollection
    {
        /// <summary>
        /// The key is (GroupId, UserId), so a member appears once per group.
        /// </summary>
        [Key, Column(Order = 0)]
        /// <summary>
        /// A group name whose one of the users or another group is a member of.
        /// </summary>
        public int GroupId { get; set; }

        [Key, Column(Order = 1)]
        /// <summary>
        /// A user who is a member of the group.
        /// </summary>
        public int UserId { get; set; }
    }
}
