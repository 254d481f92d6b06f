using Pellara.Office365.SharePoint.Db.DbModel;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// This scheme defines the list of Fields belongs to Web, every instance of scheme object represent the Web and Field relation.
    /// Since cause Fields of web is Multimap with Field inforamtion, so we should use existing table structure and add an additional data access table.
    /// 这个scheme定义了属于Web的Field列表，每个scheme对象实例代表Web和Field的关系。
    /// 由于Web指向Field是Multimap，是Field数据信息多对1，所以我们应该会现有表结构上添加额外的数据访问表。
    /// </summary>
    [Table("ArcWebFieldsCollection")]
    public class ArcWebFieldsCollection : IKeyOper
    {
        /// <summary>
        /// This is primary key of Web
        /// 这是Web的主键
        /// </summary>
        public Int64 WebPId { get; set; }

        /// <summary>
        /// This is the Id from Web that obtained through Sharepoint API.
        /// 这是Web的Id，是从Sharepoint的API中获取得到
        /// </summary>
        public Guid WebId { get; set; }

        /// <summary>
        /// This is the primary key of Field
        /// 这是Field的主键
        /// </summary>
        [Key]
        public Int64 FieldPId { get; set; }

        /// <summary>
        /// This is the Id from Field that obtained through Sharepoint API.
        /// 这是Field的Id，是从Sharepoint的API中获取得到
        /// </summary>
        [Index, Column(Order = 1)]
        public Guid FieldId { get; set; }


        /// <summary>
        /// The order index by data save in collection.
        /// 根据数据保存在集合中的顺序建立的索引
        /// </summary>
        public int OrderN { get; set; }

        /// <summary>
        /// This method get hash code from Db data instance
        /// In this scheme, hash code made from WebPId and FieldPId.
        /// 此方法用来从DB的数据实例对象上提取Hash Code
        /// 在本scheme中，Hash Code是通过WebPId和FieldPId值算出
        /// </summary>
        /// <returns>hash code based on webpid and fieldpid value</returns>
        public Int64 GetKeyHashCodeOfDb()
        {
            // WebPId is folded in although only FieldPId carries [Key]: WebPId 4 with FieldPId 57
            // gives "4_57". The underscore keeps 45 with 7 ("45_7") apart, but the widened int
            // hash can still collide.
            return $"{WebPId}_{FieldPId}".GetHashCode();
        }

        /// <summary>
        /// This method get hash code from Server site data instance
        /// In this scheme, hash code made from WebId and FieldId.
        /// 此方法用来从服务器端的数据实例对象上提取Hash Code
        /// 在本scheme中，Hash Code是通过WebId和FieldId值算出
        /// </summary>
        /// <returns>hash code made from webid  and fieldid</returns>
        public Int64 GetKeyHashCodeOfServer()
        {
            // Uses only SharePoint identifiers, both Guids, so the string is always two
            // 36-character Guids around an underscore. OrderN takes no part, so reordering a field
            // does not change its identity.
            return $"{WebId}_{FieldId}".GetHashCode();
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
            // oldObj must be an ArcWebFieldsCollection, otherwise the cast gives null and this
            // line throws NullReferenceException before anything is assigned. Only WebPId and
            // FieldPId are taken from the stored row.
            this.WebPId = (oldObj as ArcWebFieldsCollection).WebPId;
            this.FieldPId = (oldObj as ArcWebFieldsCollection).FieldPId;
        }
    }
}
