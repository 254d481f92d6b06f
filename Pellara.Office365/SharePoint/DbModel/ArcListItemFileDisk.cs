using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// Where a file version of a list item is stored on disk (list catalog). Id is the version id, 0 for the current file.
    /// </summary>
    [Table("ArcListItemFileDisk")]
    public class ArcListItemFileDisk
    {
        [Key]
        [Column(Order = 0)]
        public int ListItemId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int Id { get; set; }

        public string FileVersionLable { get; set; }

        public string LocalPath { get; set; }

        public DateTime ModifiedTime { get; set; }

        public bool IsDeleted { get; set; }

        /// <summary>
        /// The columns read to compare the stored files with the current ones.
        /// </summary>
        public static List<string> GetSelectFields()
        {
            return new List<string>() { "ListItemId", "Id", "FileVersionLable", "LocalPath" };
        }

        /// <summary>
        /// The columns an update writes.
        /// </summary>
        public static List<string> GetUpdateFields()
        {
            return new List<string>() { "FileVersionLable", "LocalPath", "ModifiedTime", "IsDeleted" };
        }
    }
}
