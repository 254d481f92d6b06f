using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// A web whose backup did not complete; the next backup takes it again (site catalog).
    /// </summary>
    [Table("ArcWebIncomplete")]
    public class ArcWebIncomplete
    {
        [Key]
        public Guid WebId { get; set; }

        public long WebPId { get; set; }

        public string SiteUrl { get; set; }

        /// <summary>
        /// The changes that were not backed up (serialized).
        /// </summary>
        public string ChangeHistory { get; set; }
    }
}
