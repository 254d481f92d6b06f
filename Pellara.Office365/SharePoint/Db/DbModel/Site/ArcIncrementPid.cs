/*
 * Maps the ArcIncrementPid table, with one row per database name holding its incremental PID value
 * as a string, exposed through IIncrementalPid.
 */
using Pellara.Office365.Exchange.DbUtil;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Pellara.Office365.SharePoint.Db.DbModel.Site
{
    [Table("ArcIncrementPid")]
    public class ArcIncrementPid : IIncrementalPid
    {
        [Key]
        public string DbName { get; set; }
        public string DbIncrementStringValue { get; set; }
    }
}
