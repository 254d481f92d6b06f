using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// The folder of a list item that is a folder (list catalog).
    /// </summary>
    [Table("ArcListItemFolder")]
    public class ArcListItemFolder
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int ListItemId { get; set; }

        [Index]
        public Guid UniqueId { get; set; }

        public string Name { get; set; }

        public string ServerRelativeUrl { get; set; }

        public string DecodedServerRelativePath { get; set; }

        public Guid ParentFolderId { get; set; }

        public string ProgID { get; set; }

        public int ItemCount { get; set; }

        public bool Exists { get; set; }

        public bool IsWOPIEnabled { get; set; }

        public string WelcomePage { get; set; }

        public DateTime TimeCreated { get; set; }

        public DateTime TimeLastModified { get; set; }
    }
}
