using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// The content types of a list, in order.
    /// </summary>
    [Table("ArcListContentTypeCollection")]
    public class ArcListContentTypeCollection
    {
        [Key]
        [Column(Order = 0)]
        public long ListPId { get; set; }

        [Index]
        [Column(Order = 1)]
        public Guid ListId { get; set; }

        [Key]
        [Column(Order = 2)]
        public long ContentTypePId { get; set; }

        [Index]
        [Column(Order = 3)]
        public string ContentTypeId { get; set; }

        public int OrderN { get; set; }
    }
}
