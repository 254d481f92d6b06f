using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// The file of a list item in a document library (list catalog), one per item.
    /// </summary>
    [Table("ArcFile")]
    public class ArcFile
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ListItemId { get; set; }

        public long PID { get; set; }

        public Guid ListId { get; set; }

        public long ListPId { get; set; }

        [Index]
        public Guid UniqueId { get; set; }

        public string Name { get; set; }

        public string Title { get; set; }

        public string ServerRelativeUrl { get; set; }

        public string DecodedServerRelativePath { get; set; }

        public string LinkingUrl { get; set; }

        public Guid SiteId { get; set; }

        public int Level { get; set; }

        public long Length { get; set; }

        public bool IrmEnabled { get; set; }

        public bool Exists { get; set; }

        public string ETag { get; set; }

        public int CustomizedPageStatus { get; set; }

        public string ContentTag { get; set; }

        public int MajorVersion { get; set; }

        public int MinorVersion { get; set; }

        public int UIVersion { get; set; }

        public string UIVersionLabel { get; set; }

        public int PageRenderType { get; set; }

        public DateTime TimeCreated { get; set; }

        public DateTime TimeLastModified { get; set; }

        public int CheckOutType { get; set; }

        public string CheckInComment { get; set; }
    }
}
