/*
 * Runs a SharePoint operation with retries. DoAction builds a helper whose constructor does all
 * the work: it runs the action through a new OneTaskBase for each attempt until the action
 * succeeds, a known skippable error is matched, or the attempts run out. OneTaskBase.Run catches
 * the action's exceptions. It turns HTTP 429, 503 and 500 responses into a
 * SharePointRetryException, together with any Retry-After seconds, and turns 401, 403 and 404 into
 * a non-retry SharePointException. The loop then asks ExceptionHandlerFactory whether to
 * terminate, retry or stop. Before retrying it sleeps by the Retry-After value or by a doubling
 * delay plus random jitter, and passes the last retry exception into the next attempt.
 */
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Ex;
using Microsoft.SharePoint.Client;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Pellara.Office365.SharePoint.Util
{
    /// <summary>
    /// Only the constructor does work, so the object that DoAction returns has already finished;
    /// Dispose is empty, so a using block around the call only scopes the returned object.
    /// </summary>
    public class RetryTimeOutHelper : IDisposable
    {
        #region APIs

        /// <summary>
        /// Shared by every helper and used only for the 30 to 1999 ms jitter added after each retry
        /// wait.
        /// </summary>
        public static Random _random = new Random();


        /// <summary>
        /// Blocks until the action succeeds or a skippable message is matched, and otherwise
        /// throws. A null parameter builder falls back to a fresh RetryTimeOutParamBuilder.Default
        /// read from CloudConfig. The action receives the retry flag and the
        /// SharePointRetryException from an earlier failed attempt, which is null on the first
        /// attempt.
        /// </summary>
        public static IDisposable DoAction(Action<bool, SharePointRetryException> actionToDo, string description, RetryTimeOutParamBuilder retryTimeOutParamters = null)
        {
            return new RetryTimeOutHelper(actionToDo, description, retryTimeOutParamters ?? RetryTimeOutParamBuilder.Default);
        }

        /// <summary>
        /// Do nothing now.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion APIs

        #region Constructor

        /// <summary>
        /// The attempt count starts at 1, and the loop breaks only once it exceeds RetryCount, so
        /// up to RetryCount + 1 attempts run. With RetryCount 3, attempts 1 to 4 run, and the
        /// fourth retryable failure leaves the loop.
        /// </summary>
        private RetryTimeOutHelper(Action<bool, SharePointRetryException> action, string description, RetryTimeOutParamBuilder retryTimeOutParamters)
        {
            var l_timeOutInSecond = retryTimeOutParamters.TimeOutInSeconds;
            int maxTryCount = retryTimeOutParamters.RetryCount;

            var l_tryCount = 1;
            var l_terminate = false;
            SharePointRetryException lastRetryEx = null;
            bool isRetry = false;

            // Base delay in ms for waits without a usable Retry-After header; it doubles after
            // each such wait, e.g. a setting of 5 gives 5000, then 10000, then 20000 ms.
            var nextRetrySleepTime = CloudConfig.Instance.SharePointRequestRetrySecond * 1000;

            OneTaskBase oneTask;
            while (true)
            {
                if (l_tryCount != 1)
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("{0} will start {1}th retry.", description, l_tryCount));
                }

                // A new task for each attempt, so LastException, the Retry-After value and the 429
                // flag never carry over; only lastRetryEx is handed forward, through LastRetryEx.
                oneTask = new OneTaskBase(action, retryTimeOutParamters.TimeOutInSeconds * 1000, description);
                oneTask.Retry = isRetry;
                oneTask.LastRetryEx = lastRetryEx;
                oneTask.Run();

                //success!!!
                if (oneTask.IsSuccess)
                {
                    // IsSuccess only means Run recorded no exception; a first-attempt success
                    // returns silently, while a later one logs how many attempts it took.
                    if (l_tryCount == 1)
                    {
                        return;
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("{0} is successful after {1} retry.", description, l_tryCount));
                        return;
                    }
                }

                // failed!!!
                if (oneTask.LastException != null)
                {
                    // These three substring matches on the message return normally, so the caller
                    // sees success and the failure is only logged; they depend on the exact server
                    // wording.
                    if (oneTask.LastException.Message.Contains("Content Type is still in use")
                        || oneTask.LastException.Message.Contains("The last content type on a list cannot be deleted."))
                    {
                        //MSDN: http://msdn.microsoft.com/en-us/library/microsoft.sharepoint.client.field.deleteobject_method.aspx
                        //      http://msdn.microsoft.com/en-us/library/microsoft.sharepoint.client.contenttype.deleteobject_method.aspx
                        //      IMPORTANT:There are a variety of scenarios in which a content type cannot be deleted. Common scenarios include the following: 
                        //                A list still has the content type associated with it. 
                        //                The content type is included in a usage collection. 
                        //                The content type is the default in the folder.

                        LogFactory.LogInstance.WriteWarning("Content type is in use and will be skipped.");
                        return;
                    }

                    if (oneTask.LastException.Message.Contains("List does not exist"))
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("List does not exist. Description: {0}", description));
                        return;
                    }

                    if (oneTask.LastException.Message.Contains("You cannot delete a hidden column."))
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Hidden column cannot be deleted and skipped."));
                        return;
                    }

                    // Any other failure is logged here and then classified by the handler factory
                    // below.
                    LogFactory.LogInstance.WriteException(LogLevel.Error, string.Empty, oneTask.LastException, true, false);
                }

                // Terminate?
                if (ExceptionHandlerFactory.Instance.TerminateTask(oneTask.LastException))
                {
                    // Termination is checked before retry, so an exception the factory marks for
                    // both terminates.
                    l_terminate = true;
                    LogFactory.LogInstance.WriteWarning(string.Format("{0} will exist in {1}th retry. details:{2}.", description, l_tryCount, string.Format("Message:{0}, StackTrace:{1}", oneTask.LastException.Message, oneTask.LastException.StackTrace)));
                }
                else if (ExceptionHandlerFactory.Instance.Retry(oneTask.LastException))
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("{0} is failed in {1}th retry. {2}. details:{3}.", description, l_tryCount, l_tryCount < maxTryCount ? string.Format("will start {0}th retry.", l_tryCount + 1) : string.Format("will throw exception after {0} retry.", l_tryCount), string.Format("Message:{0}, StackTrace:{1}", oneTask.LastException.Message, oneTask.LastException.StackTrace)));

                    // Only SharePointRetryException instances, which Run creates for 429, 503 and
                    // 500, are remembered for the next attempt; other retryable exceptions leave
                    // lastRetryEx as it was.
                    var e = oneTask.LastException as SharePointRetryException;
                    if (e != null)
                    {
                        lastRetryEx = e;
                    }
                }
                else
                {
                    // Neither terminate nor retry means failing at once with no more attempts;
                    // cancellation keeps its OperationCanceledException type, so callers that
                    // catch that type still see it, with the original as the inner exception.
                    LogFactory.LogInstance.WriteWarning("Will stop retry.");

                    if (oneTask.LastException is OperationCanceledException)
                    {
                        throw new OperationCanceledException(string.Format("can not complete [{0}]. and will not retry 1.", description), oneTask.LastException);
                    }
                    else
                    {
                        throw new Exception(string.Format("can not complete [{0}]. and will not retry 2.", description), oneTask.LastException);
                    }
                }

                if (l_terminate)
                {
                    // An Office365Exception already marked final is rethrown as is; anything else
                    // is wrapped once with IsFinalException set, which this same check then
                    // recognises.
                    var exception = oneTask.LastException as Office365Exception;
                    if (exception != null && exception.IsFinalException)
                    {
                        throw exception;
                    }

                    exception = new Office365Exception(oneTask.LastException)
                    {
                        IsFinalException = true
                    };
                    throw exception;
                }

                // next retry!
                if (l_tryCount > maxTryCount)
                {
                    // Retries exhausted: control falls to the log and throw after the loop.
                    break;
                }
                else
                {
                    // Retry-After is used only when it parsed as an integer greater than zero; a
                    // header of 0, a missing header or a non-numeric value falls back to the
                    // doubling delay.
                    if (oneTask.IsGetRetryTimeFor429 && oneTask.retryAfterIntervalSecond > 0)
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Will sleep by retry-header sleep time: {0}s", oneTask.retryAfterIntervalSecond));
                        
                        //Use while loops to control the modification (update loop check time to be less than or equal to 2 seconds)
                        var nowTick = Environment.TickCount;
                        // Unchecked addition and a signed difference keep the comparison right
                        // when Environment.TickCount wraps past int.MaxValue. The tick is read
                        // before each 2 s sleep, so the wait ends one sleep after the deadline: 5
                        // s requested gives about 8 s.
                        var nextTick = unchecked(nowTick + (oneTask.retryAfterIntervalSecond * 1000));
                        while (unchecked(nowTick - nextTick) < 0)
                        {
                            nowTick = Environment.TickCount;
                            System.Threading.Thread.Sleep(2000);
                        }
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("Will sleep without retry-header : {0}ms", nextRetrySleepTime));

                        //Use while loops to control the modification (update loop check time to be less than or equal to 2 seconds)
                        var nowTick = Environment.TickCount;                       
                        // Same wraparound-tolerant wait, using the backoff delay in ms.
                        var nextTick = unchecked(nowTick + nextRetrySleepTime);
                        while (unchecked(nowTick - nextTick) < 0)
                        {
                            nowTick = Environment.TickCount;
                            System.Threading.Thread.Sleep(2000);
                        }
                        // Doubling happens only on this path, so a Retry-After wait leaves the
                        // next backoff delay unchanged.
                        nextRetrySleepTime = nextRetrySleepTime * 2;

                    }
                    // Random.Next excludes its upper bound, so each wait gets 30 to 1999 ms extra,
                    // which spreads out retries from parallel callers.
                    Thread.Sleep(_random.Next(30, 2000));
                    l_tryCount++;
                }
            }

            LogFactory.LogInstance.WriteWarning(string.Format("{0} is failed after {1} retry.", description, maxTryCount));
            // oneTask holds the final attempt, so its failure becomes the inner exception.
            throw new Exception(string.Format("can not complete [{0}].", description), oneTask.LastException);
        }

        #endregion Constructor

        #region one task base class

        /// <summary>
        /// Wraps one attempt: Run catches the action's exceptions, records the failure in
        /// LastException and, for throttling responses, stores the Retry-After seconds that the
        /// loop reads.
        /// </summary>
        private class OneTaskBase
        {
            public Exception LastException;
            protected Action<bool, SharePointRetryException> _action;
            /// <summary>
            /// Seconds parsed from Retry-After; it stays 0 when the header is missing, and
            /// int.TryParse resets it to 0 when the header can't be parsed.
            /// </summary>
            public int retryAfterIntervalSecond = 0;
            public bool IsSuccess
            {
                get { return LastException == null; }
            }

            public string Description { get; private set; }

            public int TimeOutInMs { get; private set; }

            public bool Retry { get; set; }

            public ClientRequestWrapper LastWrapper { get; set; }

            public SharePointRetryException LastRetryEx { get; set; }

            public SharePointRetryException RetryExAfterRun { get; set; }

            /// <summary>
            /// True only when a Retry-After header parsed as an integer; the loop also requires
            /// that value to be positive.
            /// </summary>
            public bool IsGetRetryTimeFor429 { get; private set; }

            protected LockObject _lockObj = new LockObject();

            public OneTaskBase(Action<bool, SharePointRetryException> action, int timeOutInMs, string description)
            {
                Description = description;
                TimeOutInMs = timeOutInMs;
                IsGetRetryTimeFor429 = false;
                _action = action;
            }

            public virtual void Run()
            {
                try
                {
                    // The loop sets Retry and LastRetryEx after construction and before calling
                    // Run.
                    _action(Retry, LastRetryEx);
                }
                catch (WebException ex)
                {
                    LastException = ex;

                    //response null checking, for error message: NullReferenceException : Object reference not set to an instance of an object
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    // Without an HTTP response, e.g. when the connection itself failed, the
                    // WebException stays as LastException unchanged.
                    if (response != null)
                    {
                        // Logging the response sits in its own try, so a failure reading the
                        // headers or body doesn't stop the status-code classification below.
                        try
                        {
                            StringBuilder sb = new StringBuilder();

                            sb.Append("Response details: Message:").Append(ex.Message).Append("; stack:").Append(ex.StackTrace).AppendLine();

                            WebHeaderCollection header = response.Headers;
                            var responseStream = response.GetResponseStream();
                            if (header != null)
                            {
                                sb.Append("Header:").AppendLine();

                                foreach (string headerKey in header.AllKeys)
                                {
                                    sb.Append("  Key:").Append(headerKey)
                                        .Append(", value:").Append(header[headerKey]).AppendLine();
                                }
                            }

                            if (responseStream != null)
                            {
                                // Seek may fail on a non-seekable response stream; the error is
                                // noted and the body is read from its current position instead.
                                try { responseStream.Seek(0, SeekOrigin.Begin); } catch (Exception error) { sb.Append(" seek stream error:").AppendLine(error.Message).AppendLine(); }
                                StreamReader reader = new StreamReader(responseStream);
                                string responseText = reader.ReadToEnd();

                                sb.Append("Content:").AppendLine();
                                sb.Append("  ").Append(responseText);
                            }

                            LogFactory.LogInstance.WriteError(sb.ToString());
                        }
                        catch (Exception error2)
                        {
                            LogFactory.LogInstance.WriteError(string.Format("Parse 429 error {0}, failed: {1}, stack:{2}.", ex.Message, error2.Message, ex.StackTrace));
                        }

                        // 429, 503 and 500 become a SharePointRetryException carrying the status
                        // and the ClientRequestWrapper stored under the exception's
                        // "ClientRequest" Data key, replacing the WebException as LastException.
                        if (response.StatusCode == (HttpStatusCode)429 //Too many requests
                            || response.StatusCode == HttpStatusCode.ServiceUnavailable //server busy
                            || response.StatusCode == HttpStatusCode.InternalServerError //Task cancellation needs to wait or will be completing timeout or failure soon.)
                            )
                        {
                            var wrapper = (ClientRequestWrapper)ex.Data["ClientRequest"];
                            RetryExAfterRun = new SharePointRetryException(ex.Message, response.StatusCode, wrapper);
                            LastException = RetryExAfterRun;

                            LogFactory.LogInstance.WriteLog(LogLevel.Warning, "RetryTimeOUtHelper: Get status code: " + response.StatusCode.ToString());

                            // Only whole seconds are read; the HTTP-date form of Retry-After fails
                            // TryParse and leaves the interval at 0.
                            string retryA = response.GetResponseHeader("Retry-After");
                            if (string.IsNullOrEmpty(retryA))
                            {
                                LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("RetryTimeOutHelper: Can't get retry time from header, so the retry sleep time(ms) is:{0}ms", this.retryAfterIntervalSecond));
                            }
                            else
                            {
                                if (!int.TryParse(retryA, out this.retryAfterIntervalSecond))
                                {
                                    LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("RetryTimeOutHelper: Can't parse retry time from header, so the retry sleep time is:{0}ms ", this.retryAfterIntervalSecond));
                                }
                                else
                                {
                                    IsGetRetryTimeFor429 = true;
                                    LogFactory.LogInstance.WriteLog(LogLevel.Warning, string.Format("RetryTimeOutHelper: Get retry time from header, so the retry sleep time(ms) is:{0}ms ", this.retryAfterIntervalSecond));
                                }
                            }
                        }
                        else if (response.StatusCode == HttpStatusCode.Unauthorized
                            || response.StatusCode == HttpStatusCode.Forbidden
                            || response.StatusCode == HttpStatusCode.NotFound
                            )
                        {
                            // 401, 403 and 404 are wrapped with IsRetry and IsTerminate both
                            // false; other status codes keep the raw WebException.
                            var oe = new SharePointException(string.Format("operation {0} failed.", Description), ex);
                            oe.IsRetry = false;
                            oe.IsTerminate = false;
                            oe.StatusCode = response.StatusCode;
                            LastException = oe;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every non-WebException failure, cancellation included, is stored as is for
                    // the loop to classify.
                    LastException = ex;
                }
            }
        }

        #endregion one task base class

    }
}
