using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// This is a third level of View element bbrowser level for enable thgee appartus to meeting the business relation with current listitem instance for activity.
    /// </summary>
    [Table("ArcViewVisualization")]
    public class ArcViewVisualization:ArcVisualization
    {
        /// <summary>
        /// The identity of the view.
        /// </summary>
        [Key]
        public Guid ViewId { get; set; }
    }
}
