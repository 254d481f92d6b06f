using System;
using System.Globalization;
using System.Net;

namespace Pellara.Office365.Exchange.Ex
{
    /// <summary>The administrator's account may not act as (impersonate) the mailbox: it lacks the ApplicationImpersonation role.</summary>
    public class AccountImpersonateException : Office365Exception
    {
        public AccountImpersonateException(Exception innerException)
            : base(Resource.Message.Account_Not_Impersonate, innerException)
        {
            NeedRetry = RetryStatus.No;
        }
    }

    /// <summary>
    /// The server is busy (HTTP 503 or 429 with a Retry-After header) and asked to wait BackOffMilliseconds before the
    /// next request.
    /// </summary>
    public class MyServerBusyException : Office365Exception
    {
        private MyServerBusyException(string message, int backOffMilliseconds, Exception innerException)
            : base(message, innerException)
        {
            BackOffMilliseconds = backOffMilliseconds;
            NeedRetry = RetryStatus.Retry;
        }

        public int BackOffMilliseconds { get; private set; }

        /// <summary>
        /// Makes the exception from a busy answer: status 503 (Service Unavailable) or 429 (Too Many Requests) whose
        /// Retry-After header gives seconds or a date. False for any other answer; a header that cannot be read
        /// comes back in <paramref name="parseException"/>.
        /// </summary>
        public static bool TryNewException(HttpWebResponse response, out MyServerBusyException exception, out Exception parseException)
        {
            exception = null;
            parseException = null;
            if (response == null) return false;
            if (response.StatusCode != HttpStatusCode.ServiceUnavailable && response.StatusCode != (HttpStatusCode)429) return false;
            string retryAfter = response.Headers == null ? null : response.Headers["Retry-After"];
            if (string.IsNullOrWhiteSpace(retryAfter)) return false;
            try
            {
                int seconds;
                double milliseconds;
                if (int.TryParse(retryAfter.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                {
                    milliseconds = seconds * 1000.0;
                }
                else
                {
                    DateTime date = DateTime.Parse(retryAfter.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    milliseconds = (date - DateTime.UtcNow).TotalMilliseconds;
                }
                int backOff = (int)Math.Max(0, Math.Min(int.MaxValue, milliseconds));
                exception = new MyServerBusyException(
                    string.Format("The server is busy ({0}); retry after {1} ms.", (int)response.StatusCode, backOff), backOff, null);
                return true;
            }
            catch (FormatException e)
            {
                parseException = e;
                return false;
            }
        }
    }
}
