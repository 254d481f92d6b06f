using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// This scheme object implemented the WorkflowAssociations belongs to listitem, every instance of scheme object represent the listitem and its workflow assicociation relation.
    /// 这个脚本对象实现了这方表的工作流关联，这样每个场景对象代表的对象和工作流关联关系。
    /// </summary>
    [Table("ArcListWorkflowAssociationCollection")]
    public class ArcListWorkflowAssociationCollection
    {
        /// <summary>
        /// The Id to identify the current list item instance.
        /// 用ID来分辨一个指定的列表实例
        /// </summary>
        public Guid ListId { get; set; }

        /// <summary>
        /// The workflow association Id to identify the current list item instance.
        /// 使用这个工作流Id来分辨一个指定的列表实例
        /// </summary>
        public Guid WorkflowAssociationId { get; set; }
    }

    /// <summary>
    /// This scheme object implemented the WorkflowAssociations associated content type for default workflow instanced.
    /// 这个脚本对象实现了工作流关联内容类型的来实例化默认的工作流.
    /// </summary>
    [Table("ArcContentTypeWorkflowAssociationCollection")]
    public class ArcContentTypeWorkflowAssociationCollection
    {
        /// <summary>
        /// The content type Id to identify the current list item instance.
        /// 使用内容类型Id来分辨一个指定的列表实例
        /// </summary>
        [Key]
        public string ContentTypeId { get; set; }

        /// <summary>
        /// The workflow association Id to identify the current list item instance.
        /// 使用这个工作流Id来分辨一个指定的列表实例
        /// </summary>
        [Key]
        public Guid WorkflowAssociationId { get; set; }
    }
}
