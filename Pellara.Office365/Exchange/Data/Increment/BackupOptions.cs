/*
 * Holds two flags, fixed at construction, that say whether the archive mailbox and in-place-hold
 * content are included in a backup, and renders them as one short text line.
 */
namespace Pellara.Office365.Exchange.Data.Increment
{
    /// <summary>
    /// backup options
    /// </summary>
    public class BackupOptions
    {
        public BackupOptions(bool isbackupArchive, bool isBackupInPlaceHold)
        {
            IsBackupArchieveMailbox = isbackupArchive;
            IsBackupInPlaceHold = isBackupInPlaceHold;
        }

        public bool IsBackupInPlaceHold { get; private set; }
        public bool IsBackupArchieveMailbox { get; private set; }


        public override string ToString()
        {
            // With the archive flag true and the hold flag false, this yields "IsArchieve:True,
            // IsPlaceHold:False.".
            return $"IsArchieve:{IsBackupArchieveMailbox}, IsPlaceHold:{IsBackupInPlaceHold}.";
        }
    }

}
