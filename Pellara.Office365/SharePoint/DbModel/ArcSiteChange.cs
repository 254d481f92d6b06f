using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// The change token of a site collection at its last backup.
    /// </summary>
    [Table("ArcSiteChange")]
    public class ArcSiteChange
    {
        [Key]
        public Guid SiteId { get; set; }

        public string StringValue { get; set; }
    }
}
