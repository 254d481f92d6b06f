/*
 * Status and reason codes for account errors, retries and stopping. Most of these enums give
 * several names to one value, so comparisons and switches see only the underlying numbers.
 */
namespace Pellara.Office365.Exchange.Ex
{
    public enum AccountError
    {
        UserNotExist,
        PasswordError,
        UserOrPasswordError,
        InvalidAdminCred = UserOrPasswordError,
    }

    public enum RetryStatus
    {
        No,
        Yes,
        DontKnow,
        /// <summary>
        /// Every name on this line equals No (0), so a switch cannot have a case for No alongside
        /// any of these, and ToString on 0 may print any one of them.
        /// </summary>
        NoNeedRetry = No, NonRetriable = No, Nothing = No, Disabled = No, Finished = No, NoRetryReturnUnknown = No,
        Retry = Yes, NeedRetry = Yes, RetryImmediate = Yes,
        None = DontKnow, Normal = DontKnow,
        NeedSuspend = 3,
        CatchExceptionList = 4,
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
        Other,
        NONE = None,
        DiskIsFull = DiskNotEnough, DiskFull = DiskNotEnough, OutOfDiskSpace = DiskNotEnough,
        VolumeDismount = DiskIsDismount, DiskDismount = DiskIsDismount, Dismount = DiskIsDismount,
        RunException = Other, UnknownRestoreError = Other,
        /// <summary>
        /// Explicit values continue after Other (5), keeping these reasons distinct from the
        /// aliased names above.
        /// </summary>
        OutOfMemory = 6,
        ItemBreak = 7,
    }
}
