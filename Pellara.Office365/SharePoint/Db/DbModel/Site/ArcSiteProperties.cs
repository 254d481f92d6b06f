/*
 * Maps the ArcSiteProperties table, keyed by site URL, holding site-level settings such as owner,
 * template and compatibility level, plus storage and user-code quota limits with their warning
 * thresholds.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Pellara.Office365.SharePoint.Db.DbModel.Site
{
    [Table("ArcSiteProperties")]
    public class ArcSiteProperties
    {
        [Key]
        public string Url { get; set; }
        public string Title { get; set; }
        public int CompatibilityLevel { get; set; }
        public string Owner { get; set; }
        public long StorageMaximumLevel { get; set; }
        public long StorageWarningLevel { get; set; }
        public double UserCodeMaximumLevel { get; set; }
        public double UserCodeWarningLevel { get; set; }
        public string Template { get; set; }
    }
}
