using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// Where an attachment of a list item is stored on disk (list catalog).
    /// </summary>
    [Table("ArcListItemAttachmentDisk")]
    public class ArcListItemAttachmentDisk
    {
        [Key]
        [Column(Order = 0)]
        public int ListItemId { get; set; }

        [Key]
        [Column(Order = 1)]
        public string FileName { get; set; }

        public string LocalPath { get; set; }

        public DateTime ModifiedTime { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// The columns read to compare the stored attachments with the current ones.
        /// </summary>
        public static List<string> GetSelectFields()
        {
            return new List<string>() { "ListItemId", "FileName", "LocalPath" };
        }

        /// <summary>
        /// The columns an update writes.
        /// </summary>
        public static List<string> GetUpdateFields()
        {
            return new List<string>() { "LocalPath", "ModifiedTime", "IsDeleted" };
        }
    }
}
