/*
 * Defines two join tables that attach fields and views to a list. Each is keyed by the pair of
 * database PIds (list, then member), with the matching server Guids indexed beside them. OrderN is
 * an ordinary column outside the key.
 */
namespace Pellara.Office365.SharePoint.DbModel
{
    using System.Diagnostics.CodeAnalysis;
    using System;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.ComponentModel.DataAnnotations;
    using Newtonsoft.Json;
    using Pellara.Office365.SharePoint.Db.DbModel;
    using Pellara.Office365.Exchange.DbUtil;

    [Table("ArcListFieldCollection")]
    public class ArcListFieldCollection
    {
        [Key]
        [Column(Order = 0)]
        public long ListPId { get; set; }

        [Index]
        [Column(Order = 1)]
        public System.Guid ListId { get; set; }

        [Key]
        [Column(Order = 2)]
        public long FieldPId { get; set; }

        [Index]
        [Column(Order = 3)]
        public System.Guid FieldId { get; set; }

        /// <summary>
        /// OrderN is not part of the key, so a list holds a given field only once whatever its
        /// position, and changing OrderN does not change the row's identity.
        /// </summary>
        public int OrderN { get; set; }
    }


    [Table("ArcListViewCollection")]
    public class ArcListViewCollection
    {
        [Key]
        [Column(Order = 0)]
        public long ListPId { get; set; }

        [Index]
        [Column(Order = 1)]
        public System.Guid ListId { get; set; }

        [Key]
        [Column(Order = 2)]
        public long ViewPId { get; set; }

        [Index]
        [Column(Order = 3)]
        public System.Guid ViewId { get; set; }

        public int OrderN { get; set; }
    }
}
