using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// The field values of a list item, as JSON (list catalog).
    /// </summary>
    [Table("ArcListItemData")]
    public class ArcListItemData
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ListItemId { get; set; }

        public Guid ListId { get; set; }

        public long ListPId { get; set; }

        public string FieldValues { get; set; }

        /// <summary>
        /// The columns that identify a list item's data.
        /// </summary>
        public static List<string> GetPrimaryKey()
        {
            return new List<string>() { "ListItemId" };
        }
    }
}
