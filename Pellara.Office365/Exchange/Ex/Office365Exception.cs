using System;
using Pellara.Office365.Log;
using Pellara.Office365.ThreadEx;

namespace Pellara.Office365.Exchange.Ex
{
    /// <summary>
    /// The exception of the Office 365 jobs. It carries whether the failed operation may be retried.
    /// </summary>
    public class Office365Exception : Exception
    {
        public Office365Exception()
        {
        }

        public Office365Exception(string message) : base(message)
        {
        }

        public Office365Exception(Exception innerException)
            : base(innerException == null ? null : innerException.Message, innerException)
        {
        }

        public Office365Exception(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Whether the operation that failed may be retried. Unknown unless the thrower says so.
        /// </summary>
        public RetryStatus NeedRetry { get; set; } = RetryStatus.DontKnow;

        /// <summary>
        /// Set when all retries are spent: nobody retries it again.
        /// </summary>
        public bool IsFinalException { get; set; }

        /// <summary>
        /// Writes the exception to the log with the message, and returns it wrapped in an Office365Exception
        /// with the given retry status, for the caller to throw if it wants to.
        /// </summary>
        public static Office365Exception CatchOffice365Exception(Exception e, string message, RetryStatus retryStatus)
        {
            var result = new Office365Exception(message, e) { NeedRetry = retryStatus };
            WriteToLog(message, e, retryStatus);
            return result;
        }

        /// <summary>
        /// Creates the exception, gives it the retry status, writes it to the log and returns it for the caller to throw.
        /// </summary>
        public static Office365Exception ThrowOffice365Exception(Func<Office365Exception> newException, RetryStatus retryStatus, string message = "")
        {
            var result = newException();
            result.NeedRetry = retryStatus;
            WriteToLog(string.IsNullOrEmpty(message) ? result.Message : message, result, retryStatus);
            return result;
        }

        static void WriteToLog(string message, Exception e, RetryStatus retryStatus)
        {
            var log = LogFactory.LogInstance;
            if (log == null)
            {
                return;
            }
            var text = string.Format("{0} RetryStatus:[{1}].", message, retryStatus);
            if (e == null)
            {
                log.WriteLog(LogLevel.ERR, text);
            }
            else
            {
                log.WriteException(null, LogLevel.ERR, text, e, true);
            }
        }
    }

    public static class Office365ExceptionExtension
    {
        /// <summary>
        /// The extension form of <see cref="Office365Exception.CatchOffice365Exception"/>.
        /// </summary>
        public static Office365Exception CatchOffice365Exception(this Exception e, string message, RetryStatus retryStatus)
        {
            return Office365Exception.CatchOffice365Exception(e, message, retryStatus);
        }
    }

    /// <summary>
    /// The job must stop (exit): the disk is full or dismounted, the job is terminated, ...
    /// </summary>
    public class Office365ExistException : Office365Exception
    {
        public Office365ExistException(string message, ThreadTerminateReason terminateReason) : base(message)
        {
            TerminateReason = terminateReason;
            NeedRetry = RetryStatus.No;
        }

        public Office365ExistException(Exception innerException, ExistReason existReason)
            : base(innerException == null ? string.Format("The job stops: {0}.", existReason) : innerException.Message, innerException)
        {
            ExistReason = existReason;
            NeedRetry = RetryStatus.No;
        }

        public Office365ExistException(Office365ExistException exception) : base(exception.Message, exception)
        {
            ExistReason = exception.ExistReason;
            TerminateReason = exception.TerminateReason;
            NeedRetry = exception.NeedRetry;
        }

        public ExistReason ExistReason { get; private set; }

        public ThreadTerminateReason TerminateReason { get; private set; }
    }

    /// <summary>
    /// The current mailbox must stop; the job goes on with the others.
    /// </summary>
    public class Office365MailboxExistException : Office365Exception
    {
        public Office365MailboxExistException(string message, MailboxExistReason reason, Exception innerException = null)
            : base(message, innerException)
        {
            MailboxExistReason = reason;
        }

        public MailboxExistReason MailboxExistReason { get; private set; }
    }

    /// <summary>
    /// The mailbox answered with too many internal server errors (HTTP 500).
    /// </summary>
    public class Office365TooMany500ErrorException : Office365MailboxExistException
    {
        public const string TooManyInternalServerErrorName = "Too_Many_Internal_Server_Error";

        public const string InternalServerErrorName = "Internal_Server_Error";

        public Office365TooMany500ErrorException(string message, Exception innerException = null)
            : base(message, MailboxExistReason.TooMany500Error, innerException)
        {
        }
    }

    /// <summary>
    /// The account cannot log in: the user does not exist or the password is wrong.
    /// </summary>
    public class AccountErrorException : Office365Exception
    {
        public AccountErrorException() : this(AccountError.UserOrPasswordError, null)
        {
        }

        public AccountErrorException(AccountError accountError, Exception innerException)
            : base(Resource.Message.Account_UserName_Or_Password_Invalid, innerException)
        {
            AccountError = accountError;
            NeedRetry = RetryStatus.No;
        }

        public AccountError AccountError { get; private set; }
    }
}
