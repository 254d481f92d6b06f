
namespace Pellara.Office365.Exchange.Util.Setting
{
    /// <summary>
    /// each type of mailbox will create countinuous int pid.(column : Pid in MailboxSync table)
    /// 1.   exchange remote
    /// 2.   exchange archive : "A"*1+UserId
    /// </summary>
    public interface IMailboxAddress
    {
        // Exchange database, this mail address is in the databse.
        // this is primary key.
        string MailAddress
        {
            // Only a getter is declared, so callers using this interface cannot change the
            // address.
            get;
        }
    }
}
