using System;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// The disk scheme that save the Web meta memory consumption on client disk
    /// 这是保存Web元数据的对象scheme，此对象存储在客户端磁盘
    /// </summary>
    [Table("ArcWebDisk")]
    public class ArcWebDisk
    {
        /// <summary>
        /// Get the primary key from database item
        /// 获取数据库Web条目的主键
        /// </summary>
        [Key]
        public Int64 PID { get; set; }

        /// <summary>
        /// The ID of Web that created when backup
        /// 此Web条目唯一ID标识，是备份索引时产生，可以通过Web属性获得
        /// </summary>
        public System.Guid Id { get; set; }

        /// <summary>
        /// The modified time that can be get from Web scheme.
        /// 此Web条目的最后修改时间，可以通过Web属性获得
        /// </summary>
        public System.DateTime ModifiedTime { get; set; }

        /// <summary>
        /// The local file path of archive on disk
        /// 归档文件存储于磁盘的本地路径
        /// </summary>
        public string LocalPath { get; set; }

        /// <summary>
        /// This field is for GlobalGC that point the web that already uploaded should be removed.
        /// 此数据项服务于GlobalGC，用来指定那些已经上传的Web条目应该被删除
        /// </summary>
        public bool IsDeleted { get; set; }
    }
}
