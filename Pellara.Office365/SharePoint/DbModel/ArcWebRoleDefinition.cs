using Pellara.Office365.SharePoint.Db.DbModel;
using Pellara.Office365.SharePoint.DbModel.Permission;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// Stores the role definition columns from ArcRoleDefinition once per web.
    /// </summary>
    [Table("ArcWebRoleDefinitionCollection")]
    public class ArcWebRoleDefinition : ArcRoleDefinition, IKeyOper
    {
        /// <summary>
        /// This attribute belongs to WebPId below despite the comment in between. With Id at order
        /// 0 and RoleTypeKind at order 1 from the base class, the key is (Id, RoleTypeKind,
        /// WebPId), so a role definition can appear once per web.
        /// </summary>
        [Key, Column(Order = 2)]

        /// <summary>
        /// Web PID means Primary Key in Web Schema.
        /// </summary>
        public Int64 WebPId { get; set; }

        [Index]
        /// <summary>
        /// Web Held this role definition.
        /// </summary>
        public Guid WebId { get; set; }

        /// <summary>
        /// This method get hash code from Db data instance
        /// In this scheme, hash code made from WebPId, Id and RoleTypeKind.
        /// 此方法用来从DB的数据实例对象上提取Hash Code
        /// 在本scheme中，Hash Code是通过WebPId、Id和RoleTypeKind值算出
        /// </summary>
        /// <returns>hash code based on webpid, Id and RoleTypeKind value</returns>
        public Int64 GetKeyHashCodeOfDb()
        {
            // Three parts joined by underscores: WebPId 7, Id 3 and RoleTypeKind 2 give "7_3_2".
            return $"{WebPId}_{Id}_{RoleTypeKind}".GetHashCode();
        }

        /// <summary>
        /// This method get hash code from Server site data instance
        /// In this scheme, hash code made from WebId, Id and RoleTypeKind.
        /// 此方法用来从服务器端的数据实例对象上提取Hash Code
        /// 在本scheme中，Hash Code是通过WebId、Id和RoleTypeKind值算出
        /// </summary>
        /// <returns>hash code made from webid, Id and RoleTypeKind</returns>
        public Int64 GetKeyHashCodeOfServer()
        {
            return $"{WebId}_{Id}_{RoleTypeKind}".GetHashCode();
        }

        /// <summary>
        /// Implement Database Primary Key specific information from db data instance, pass it with new instance from Server Site
        /// Below API won't effect the save in the existing instance on server site since it only send back server site instance again.
        /// But it is important to this model because the server site and db model might not provide a consistent key structure,
        /// The this API give a chance to Sync their instance ability.
        /// 此方法用来从数据库保存的数据实例对象上提取数据库的Key值，并给当前从服务器端保存新实例对象赋值
        /// 此API对当前的scheme不影响，但是在需要确保数据库和服务器对象呈现一致性的时候就需要此API提供此类机制保证数据操作一致性
        /// </summary>
        /// <param name="oldObj">old instance of scheme from db.</param>
        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            var oldWebRoleDefinition = oldObj as ArcWebRoleDefinition;

            // Only WebPId is copied; Id and RoleTypeKind come from the server instance and are
            // part of both the key and the hashes, so they must already equal the stored ones.
            this.WebPId = oldWebRoleDefinition.WebPId;
        }
    }
}
