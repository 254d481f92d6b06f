using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// This is a visualization type for web site.
    /// </summary>
    public class ArcVisualization
    {
        /// <summary>
        /// Default mobile-aware app screen
        /// </summary>
        public string DefaultScreen { get; set;}

        /// <summary>
        /// Suites app detail view humanized readable bits
        /// </summary>
        public string DetailView { get; set; }

        /// <summary>
        /// Suites app mobile-aware medium screen
        /// </summary>
        public string MediumScreen { get; set; }

        /// <summary>
        /// Suites app mobile-aware smallscreen
        /// </summary>
        public string SmallScreen { get; set; }

        /// <summary>
        /// This is a foreign key of Id which recorded in ArcVisualizationAppInfo
        /// </summary>
        public Guid VisualizationAppInfoId { get; set; }

        /// <summary>
        /// The visualization type.
        /// </summary>
        public int VisualizationType { get; set; }
    }

    /// <summary>
    /// This is a third level of View element bbrowser level for store html for control of request UI element.
    /// </summary>
    [Table("ArcVisualizationAppInfo")]
    public class ArcVisualizationAppInfo
    {
        /// <summary>
        /// The ms-excel protoco URI webclient to bind static resource of js library to view multi-inline forms components to  
        /// 使用ms-excel协议URI webclient绑定静态本地程序对象资源的js类库呈现多行内联表单对象
        /// </summary>
        public string DesignUri { get; set; }

        /// <summary>
        /// This is a html id of unique identity to associated ArcVisualization
        /// </summary>
        [Key]
        public Guid Id { get; set; }

        /// <summary>
        /// The ms-excel protocol URI webclient to bind static resource of js library to launch
        /// 使用ms-excel协议URI webclient绑定静态本地程序对象资源的js类库以启动程序资源
        /// </summary>
        public string RuntimeUri { get; set; }
    }

}
