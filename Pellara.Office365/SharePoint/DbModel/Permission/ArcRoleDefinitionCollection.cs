using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Permission
{
    /// <summary>
    /// A role definition represent a scheme object that defined a certain role type for permissions.
    /// 角色定义将代表某一个特定角色进行定义的scheme对象，此对象为权限定义特定角色类型
    /// </summary>
    
    public class ArcRoleDefinition
    {
        /// <summary>
        /// The description of the role definition for principal.
        /// 用户主体对象角色定义描述。
        /// 
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Whether this is hidden which controled by UI.
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// The key is (Id, RoleTypeKind), so the same Id may appear once for each kind.
        /// ArcWebRoleDefinition adds WebPId at order 2 to this key.
        /// </summary>
        [Key, Column(Order = 0)]
        /// <summary>
        /// This is the role definition ID which related with RoleAssignment.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// This is name of role name which would be displayed for perference.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// This is the order number for this role definition
        /// </summary>
        public int RoleOrder { get; set; }

        /// <summary>
        /// Part of the key, so changing it on a saved row changes that row's identity.
        /// </summary>
        [Key, Column(Order = 1)]
        /// <summary>
        /// This is the role definition kind
        /// 在角色签入的时候，每一个角色都应该定义一个角色类型
        /// </summary>
        public int RoleTypeKind { get; set; }
    }
}
