using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.SharePoint.Db.DbModel;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// An earlier version of a list item's file (list catalog), keyed by the item and the version id.
    /// </summary>
    [Table("ArcFileVersion")]
    public class ArcFileVersion : IKeyOper
    {
        [Key]
        [Column(Order = 0)]
        public int ListItemId { get; set; }

        [Key]
        [Column(Order = 1)]
        public int ID { get; set; }

        public Guid ListId { get; set; }

        public long ListPId { get; set; }

        public Guid FileId { get; set; }

        public long FilePId { get; set; }

        public string VersionLabel { get; set; }

        public string Url { get; set; }

        public string CheckInComment { get; set; }

        public DateTime Created { get; set; }

        public int CreatedById { get; set; }

        public bool IsCurrentVersion { get; set; }

        public long Length { get; set; }

        public long Size { get; set; }

        /// <summary>
        /// The path of the stored copy, relative to the backup folder.
        /// </summary>
        public string DiskRelativePath { get; set; }

        public long GetKeyHashCodeOfDb()
        {
            return string.Format("{0}_{1}", this.ListItemId, this.ID).GetHashCode();
        }

        public long GetKeyHashCodeOfServer()
        {
            return string.Format("{0}_{1}", this.ListItemId, this.ID).GetHashCode();
        }

        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            var old = (ArcFileVersion)oldObj;
            this.ListItemId = old.ListItemId;
            this.ID = old.ID;
        }
    }
}
