using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// Where a list item's backup stands on disk and whether the item was deleted (list catalog).
    /// </summary>
    [Table("ArcListItemDisk")]
    public class ArcListItemDisk
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ListItemId { get; set; }

        public string LocalPath { get; set; }

        public DateTime ModifiedTime { get; set; }

        public bool IsDeleted { get; set; }
    }
}
