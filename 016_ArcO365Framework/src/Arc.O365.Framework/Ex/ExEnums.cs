namespace Pellara.Office365.Exchange.Ex
{
    public enum AccountError
    {
        UserNotExist,
        PasswordError,
        UserOrPasswordError,
    }

    public enum RetryStatus
    {
        No,
        Yes,
        DontKnow
    }

    public enum MailboxExistReason
    {
        TooMany500Error,
        MailboxExceedQuota,
    }

    public enum ExistReason
    {
        None,
        DiskNotEnough,
        DiskIsDismount,
        MailboxExceedQuota,
        DiskWriteFailed,
        Other
    }
}
