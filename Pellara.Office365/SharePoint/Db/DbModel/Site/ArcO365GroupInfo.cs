/*
 * Maps the ArcO365GroupInfo table, storing a group's display name keyed by its object id.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Pellara.Office365.SharePoint.Db.DbModel.Site
{
    [Table("ArcO365GroupInfo")]
    public class ArcO365GroupInfo
    {
        [Key]
        public string ObjectId { get; set; }
        public string DisplayName { get; set; }
    }
}
