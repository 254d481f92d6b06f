using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// One row per list item: ListId with ListItemId forms the key, and the compliance fields of
    /// ArcComplianceInfo are stored alongside.
    /// </summary>
    [Table("ArcListItemComplianceInfo")]
    /// <summary>
    /// This is an item for a ComplianceItem that contains a file or folder that has policy information associated with it.
    /// 这是与它相关联的包含文件或文件夹并具有 policy 信息的 ComplianceItem 的项目。
    /// </summary>
    public class ArcListItemComplianceInfo : ArcComplianceInfo
    {
       
        [Key]
        public Guid ListId { get; set; }
        [Key]
        public int ListItemId { get; set; }
    }

    /// <summary>
    /// Has no table of its own; its fields are stored by the derived classes.
    /// </summary>
    public class ArcComplianceInfo
    {
        /// <summary>
        /// Gets the name of the compliance tag that is applied to this Item.
        /// 获取应用于此项目的严格策略名称
        /// </summary>
        public string ComplianceTag { get; set; }

        /// <summary>
        /// Gets a value that indicates whether this Item is bound by an event-based policy.
        /// 获取一个确定该条目是否受基于事件的策略约束的值。
        /// </summary>
        public bool TagPolicyEventBased { get; set; }

        /// <summary>
        /// Gets a value that indicates whether item is on policy hold.
        /// 获取一个确定该项目是否具有策略保持功能的值
        /// </summary>
        public bool TagPolicyHold { get; set; }

        /// <summary>
        ///  Gets a value that indicates whether item is marked as a record.
        /// 获取一个确定该项目是否属于某种record的值
        /// </summary>
        public bool TagPolicyRecord { get; set; }
    }
}
