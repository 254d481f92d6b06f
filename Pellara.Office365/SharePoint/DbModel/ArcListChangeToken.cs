using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.Exchange.DbUtil;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// The change token of a list at its last backup. The tree backup also keeps its per-catalog
    /// PID counters here (DbName, DbIncrementStringValue).
    /// </summary>
    [Table("ArcListChangeToken")]
    public class ArcListChangeToken : IIncrementalPid
    {
        [Key]
        public Guid ListId { get; set; }

        [Index]
        public long ListPId { get; set; }

        public string StringValue { get; set; }

        public string DbName { get; set; }

        public string DbIncrementStringValue { get; set; }
    }
}
