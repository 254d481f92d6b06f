using System;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using Pellara.Office365.SharePoint.Db.DbModel;
using Pellara.Office365.SharePoint.DbModel.Permission;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// This scheme defines the list of WebUser belongs to Web, every instance of scheme object represent the Web and WebUser relation.
    /// Since cause WebUser of web is Multimap with WebUser inforamtion, so we should use existing table structure and add an additional data access table.
    /// 这个scheme定义了属于Web的WebUser列表，每个scheme对象实例代表Web和WebUser的关系。
    /// 由于Web指向WebUser是Multimap，是WebUser数据信息多对1，所以我们应该会现有表结构上添加额外的数据访问表。
    /// </summary>
    [Table("ArcWebUserCollection")]
    public class ArcWebUserCollection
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
        public Guid WebId { get; set; }

        /// <summary>
        ///  This is the Id from WebUser that obtained through Sharepoint API.
        /// 这是WebUser的Id，是从Sharepoint的API中获取得到
        /// </summary>
        [Key, Column(Order = 1)]
        public int UserId { get; set; }
    }
}
