using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Pellara.Office365.Exchange.DbUtil;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data
{
    /// <summary>
    /// A row of IncrementPid, in the public catalog file: the next UniqueIds of the session (for DbName "Sqlite", the JSON
    /// list of MailboxSync, FolderSync and ItemSync with their last id), shared by all mailbox files.
    /// </summary>
    [Table("IncrementPid")]
    public class IncrementPidModel : IIncrementalPid
    {
        [Key]
        [MaxLength(128)]
        public string DbName { get; set; }

        public string DbIncrementStringValue { get; set; }
    }
}
