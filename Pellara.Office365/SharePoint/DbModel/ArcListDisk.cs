using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// Where a list's backup stands on disk and whether the list was deleted (web catalog).
    /// </summary>
    [Table("ArcListDisk")]
    public class ArcListDisk
    {
        public long PID { get; set; }

        [Key]
        public Guid Id { get; set; }

        public DateTime ModifiedTime { get; set; }

        public string LocalPath { get; set; }

        public bool IsDeleted { get; set; }
    }
}
