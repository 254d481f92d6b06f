using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.SharePoint.Db.DbModel;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// An attachment of a list item (list catalog), keyed by the item and the file name.
    /// </summary>
    [Table("ArcAttachment")]
    public class ArcAttachment : IKeyOper
    {
        [Key]
        [Column(Order = 0)]
        public int ListItemId { get; set; }

        [Key]
        [Column(Order = 1)]
        public string FileName { get; set; }

        public Guid ListId { get; set; }

        public long ListPId { get; set; }

        public int OrderN { get; set; }

        public string ServerRelativeUrl { get; set; }

        public string FileNameAsPathDecodeUrl { get; set; }

        public string ServerRelativePathDecodeUrl { get; set; }

        public long GetKeyHashCodeOfDb()
        {
            return string.Format("{0}_{1}", this.ListItemId, this.FileName).GetHashCode();
        }

        public long GetKeyHashCodeOfServer()
        {
            return string.Format("{0}_{1}", this.ListItemId, this.FileName).GetHashCode();
        }

        public void SetDbKeyByOldObj(IKeyOper oldObj)
        {
            var old = (ArcAttachment)oldObj;
            this.ListItemId = old.ListItemId;
            this.FileName = old.FileName;
        }
    }
}
