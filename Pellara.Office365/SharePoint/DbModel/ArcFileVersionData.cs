using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// The field values of a list item at one version of its file, as JSON (list catalog).
    /// </summary>
    [Table("ArcFileVersionData")]
    public class ArcFileVersionData
    {
        [Key]
        [Column(Order = 0)]
        public int ListItemId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int VersionId { get; set; }

        public Guid ListId { get; set; }

        public long ListPId { get; set; }

        public Guid FileId { get; set; }

        public string FieldValues { get; set; }
    }
}
