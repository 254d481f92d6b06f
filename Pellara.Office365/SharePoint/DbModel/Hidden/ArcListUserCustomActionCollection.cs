using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// This scheme object implemented the UserCustomActionCollection belongs to list, every instance of scheme object represent the list and UserCustomAction relation.
    /// Every ActionCollection included CustomAction for web client browser list design that arranged in a specific Polariums way.
    /// 该脚本对象实现UserCustomActionCollection列表，每个实例场面对象代表的列表和UserCustomAction关系。
    /// 每组 包含UserCustomAction，web客户端浏览器列表操作的设计会在特定的排序方式对其整理
    /// </summary>
    [Table("ArcListUserCustomActionCollection")]
    public class ArcListUserCustomActionCollection
    {
        /// <summary>
        /// The list ID to identify the current list item instance.
        /// 列表Id用于列表中定位标识被操作的实例
        /// </summary>
        [Key]
        public Guid ListId { get; set; }

        /// <summary>
        /// The client-side component ID to identify the user custom action.
        /// 用于标识用户自定义操作的客户端组件Id
        /// </summary>
        [Key]
        public Guid ClientSideComponentId { get; set; }
    }
}
