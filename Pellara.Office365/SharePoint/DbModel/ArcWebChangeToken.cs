using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// The change token of a web at its last backup.
    /// </summary>
    [Table("ArcWebChangeToken")]
    public class ArcWebChangeToken
    {
        [Key]
        public Guid WebId { get; set; }

        [Index]
        public long WebPId { get; set; }

        public string StringValue { get; set; }
    }
}
