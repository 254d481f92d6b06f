using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// Has no key or table attribute; Fields holds several fields as one string.
    /// </summary>
    public class ArcVisualizationStyleSet
    {
        /// <summary>
        /// The aspect ratio for multi-line form which specified by target user's login device metrics to determine.
        /// 由目标用户登录设备的视口比率决定多行表单指定的样式设置。
        /// </summary>
        public string AspectRatio { get; set; }

        /// <summary>
        /// The background color of the visualization.
        /// 可视化的背景颜色
        /// </summary>
        public string BackgroundColor { get; set; }

        /// <summary>
        /// The fields collection for a element such as div could has multi-elements
        /// </summary>
        public string Fields { get; set; }

        /// <summary>
        /// The minimum height of the visualization.
        /// </summary>
        public string MinHeight { get; set; }
    }

    /// <summary>
    /// Pairs an internal field name with its style text; it has no key.
    /// </summary>
    public class ArcVisualizationField
    {
        public string InternalName { get; set; }

        public string Style { get; set; }
    }
}
