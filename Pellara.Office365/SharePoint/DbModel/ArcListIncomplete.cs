using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// A list whose backup did not complete; the next backup takes it again (web catalog).
    /// </summary>
    [Table("ArcListIncomplete")]
    public class ArcListIncomplete
    {
        [Key]
        public Guid ListId { get; set; }

        public long ListPId { get; set; }

        public Guid WebId { get; set; }

        /// <summary>
        /// The changes that were not backed up (serialized).
        /// </summary>
        public string ChangeHistory { get; set; }
    }
}
