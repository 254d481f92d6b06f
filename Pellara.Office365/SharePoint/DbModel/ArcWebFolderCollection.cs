using System;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using Pellara.Office365.SharePoint.Db.DbModel;
using Pellara.Office365.SharePoint.DbModel.Permission;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// This scheme defines the list of Folder belongs to Web, every instance of scheme object represent the Web and Folder relation.
    /// Since cause Folder of web is Multimap with Folder inforamtion, so we should use existing table structure and add an additional data access table.
    /// 这个scheme定义了属于Web的文件夹列表，每个scheme对象实例代表Web和文件夹的关系。
    /// 由于Web指向Folder是Multimap，是文件夹数据信息多对1，所以我们应该会现有表结构上添加额外的数据访问表。
    /// </summary>
    [Table("ArcWebFolderCollection")]
    public class ArcWebFolderCollection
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
        /// This is the primary key of Folder
        /// 这是Folder的主键
        /// </summary>
        [Key, Column(Order = 2)]
        public Int64 FolderPId { get; set; }


        /// <summary>
        /// This is the Id from Folder that obtained through Sharepoint API.
        /// 这是Folder的Id，是从Sharepoint的API中获取得到
        /// </summary>
        [Index, Column(Order = 3)]
        public Guid FolderId { get; set; }
    }
}
