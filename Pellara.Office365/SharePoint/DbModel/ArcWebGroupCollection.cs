using System;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using Pellara.Office365.SharePoint.Db.DbModel;
using Pellara.Office365.SharePoint.DbModel.Permission;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// This scheme defines the list of Group belongs to Web, every instance of scheme object represent the Web and Group relation.
    /// Since cause Group of web is Multimap with Group inforamtion, so we should use existing table structure and add an additional data access table.
    /// 这个scheme定义了属于Web的Group列表，每个scheme对象实例代表Web和Group的关系。
    /// 由于Web指向Group是Multimap，是Group数据信息多对1，所以我们应该会现有表结构上添加额外的数据访问表。
    /// </summary>
    [Table("ArcWebGroupCollection")]
    public class ArcWebGroupCollection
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
        /// This is the Group Id which defined in GroupScheme.
        /// 这是Group的Id，是从Sharepoint的API中获取得到，对应GroupScheme中的GroupId
        /// </summary>
        [Key, Column(Order = 2)]
        public int GroupId { get; set; }
    }
}
