using Pellara.Office365.SharePoint.Db.DbModel;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// This scheme defines the list of ContentTypes belongs to Web, every instance of scheme object represent the Web and ContentType relation.
    /// Since cause ContentType of web is Multimap with ContentType inforamtion, so we should use existing table structure and add an additional data access table.
    /// 这个scheme定义了属于Web的ContentType列表，每个scheme对象实例代表Web和ContentType的关系。
    /// 由于Web指向ContentType是Multimap，是ContentType数据信息多对1，所以我们应该会现有表结构上添加额外的数据访问表。
    /// </summary>
    [Table("ArcWebContentTypeCollection")]
    public class ArcWebContentTypeCollection : IKeyOper
    {
        /// <summary>
        /// This is primary key of Web
        /// 这是Web的主键
        /// </summary>
        [Key, Column(Order = 0)]
        public Int64 WebPId { get; set; }

        /// <summary>
        /// This is the Id from Web that obtained through Sharepoint API.
        /// 这是Web的Id，是从Sharepoint的API中获取得到
        /// </summary>
        [Index, Column(Order = 1)]
        public Guid WebId { get; set; }

        /// <summary>
        /// This is the primary key of ContentType
        /// 这是ContentType的主键
        /// </summary>
        [Key, Column(Order = 2)]
        public Int64 ContentTypePId { get; set; }

        /// <summary>
        /// This is the Id from ContentType that obtained through Sharepoint API.
        /// 这是ContentType的Id，是从Sharepoint的API中获取得到
        /// </summary>
        [Index, Column(Order = 3)]
        public string ContentTypeId { get; set; }

        /// <summary>
        /// The order index by data save in collection.
        /// 根据数据保存在集合中的顺序建立的索引
        /// </summary>
        public int OrderN { get; set; }

        /// <summary>
        /// This method get hash code from Db data instance
        /// In this scheme, hash code made from WebPId and ContentTypePId.
        /// 此方法用来从DB的数据实例对象上提取Hash Code
        /// 在本scheme中，Hash Code是通过WebPId和ContentTypePId值算出
        /// </summary>
        /// <returns>hash code based on webpid and contenttypepid value</returns>
        public long GetKeyHashCodeOfDb()
        {
            // The pair is joined with an underscore so neighbouring numbers cannot run together:
            // WebPId 1 with ContentTypePId 23 gives "1_23", while 12 with 3 gives "12_3". The int
            // from string.GetHashCode is widened to long, so only 32 bits vary and different pairs
            // can still share a value.
            return $"{WebPId}_{ContentTypePId}".GetHashCode();
        }

        /// <summary>
        /// This method get hash code from Server site data instance
        /// In this scheme, hash code made from WebId and ContentTypeId.
        /// 此方法用来从服务器端的数据实例对象上提取Hash Code
        /// 在本scheme中，Hash Code是通过WebId和ContentTypeId值算出
        /// </summary>
        /// <returns>hash code made from webid  and contenttypeid</returns>
        public Int64 GetKeyHashCodeOfServer()
        {
            // Matches a server instance by its SharePoint identifiers, since such an instance only
            // gets database keys through SetDbKeyByOldObj. A null ContentTypeId formats as an
            // empty string, leaving the Guid followed by a bare underscore.
            return $"{WebId}_{ContentTypeId}".GetHashCode();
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
            // oldObj must be an ArcWebContentTypeCollection; any other type makes the cast yield
            // null and the next line throw NullReferenceException. Only the two key columns are
            // copied, so WebId, ContentTypeId and OrderN keep the server values.
            var webContentTypeCollectionInstance = oldObj as ArcWebContentTypeCollection;
            this.WebPId = webContentTypeCollectionInstance.WebPId;
            this.ContentTypePId = webContentTypeCollectionInstance.ContentTypePId;
        }
    }
}
