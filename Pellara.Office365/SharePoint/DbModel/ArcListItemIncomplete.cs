using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// A list item whose backup did not complete; the next backup takes it again.
    /// </summary>
    [Table("ArcListItemIncomplete")]
    public class ArcListItemIncomplete
    {
        [Key]
        [Column(Order = 0)]
        public Guid ListId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int ListItemId { get; set; }

        public long ListPId { get; set; }

        public Guid WebId { get; set; }

        /// <summary>
        /// The changes that were not backed up (serialized).
        /// </summary>
        public string ChangeHistory { get; set; }
    }
}
