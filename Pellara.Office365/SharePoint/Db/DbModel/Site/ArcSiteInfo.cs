/*
 * Maps the ArcSiteInfo table, with one row per site Guid holding its URL, title and stored change
 * token.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Pellara.Office365.SharePoint.Db.DbModel.Site
{
    [Table("ArcSiteInfo")]
    public class ArcSiteInfo
    {
        [Key]
        public Guid Id { get; set; }
        public string ChangeToken { get; set; }
        public string Url { get; set; }
        public string Title { get; set; }
    }
}
