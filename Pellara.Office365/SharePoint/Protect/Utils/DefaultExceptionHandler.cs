/*
 * Implements IExceptionHandler for a running task: it records cancellation and termination state,
 * exposes one CancellationToken that both are signalled through, decides whether an exception
 * should be retried, and builds activity log messages without repeats. CancelTask and
 * TerminateTask set the flags and cancel the token source. IsCanceled and IsTerminateTask then
 * turn that state into exceptions at the points where the task checks it. Retry, TerminateTask and
 * IsFileNotFound each follow the InnerException chain, and use ExceptionHandler's tests to
 * classify failures. GetActivityLogInfo picks a message id from the exception kind and returns
 * each distinct message only once per handler instance.
 */
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Ex;
using Pellara.Office365.SharePoint.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Pellara.Office365.SharePoint.Protect.Utils
{
    public class DefaultExceptionHandler : IExceptionHandler
    {
        /// <summary>
        /// The source behind GetCancelToken; CancelTask and both terminating cases in TerminateTask
        /// cancel it, so work waiting on the token stops.
        /// </summary>
        private CancellationTokenSource _cts;

        #region ActivityLog

        /// <summary>
        /// String forms of every message already returned, guarded by a lock on the set itself so
        /// concurrent callers do not both return the same message.
        /// </summary>
        private HashSet<string> _activityLogs = new HashSet<string>();
        /// <summary>
        /// Each array has five entries indexed by the integer value of ResouceType; only the
        /// access-denied array holds a different id per resource type, the others repeat one id.
        /// </summary>
        private static string[] NoAccessMessageId = new string[] { SPConstants.TopicKey_MSG_SPNoAccessForSite, SPConstants.TopicKey_MSG_SPNoAccessForWeb, SPConstants.TopicKey_MSG_SPNoAccessForWebSubLists, SPConstants.TopicKey_MSG_SPNoAccessForWebSubWebs, SPConstants.TopicKey_MSG_SPNoAccessForList };
        private static string[] InvalidUserNamePassword = new string[] { SPConstants.TopicKey_MSG_InvalidUseNamePswd, SPConstants.TopicKey_MSG_InvalidUseNamePswd, SPConstants.TopicKey_MSG_InvalidUseNamePswd, SPConstants.TopicKey_MSG_InvalidUseNamePswd, SPConstants.TopicKey_MSG_InvalidUseNamePswd };
        private static string[] InvalidUrl = new string[] { SPConstants.TopicKey_MSG_InvalidUrl, SPConstants.TopicKey_MSG_InvalidUrl, SPConstants.TopicKey_MSG_InvalidUrl, SPConstants.TopicKey_MSG_InvalidUrl, SPConstants.TopicKey_MSG_InvalidUrl };
        private static string[] DiskFull = new string[] { SPConstants.TopicKey_MSG_DiskFull, SPConstants.TopicKey_MSG_DiskFull, SPConstants.TopicKey_MSG_DiskFull, SPConstants.TopicKey_MSG_DiskFull, SPConstants.TopicKey_MSG_DiskFull };
        private static string[] CommonError = new string[] { SPConstants.TopicKey_MSG_CommandMsg, SPConstants.TopicKey_MSG_CommandMsg, SPConstants.TopicKey_MSG_CommandMsg, SPConstants.TopicKey_MSG_CommandMsg, SPConstants.TopicKey_MSG_CommandMsg };


        #endregion
        public DefaultExceptionHandler()
        {
            _cts = new CancellationTokenSource();
        }

        private bool _isCanceled { get; set; }
        private bool _isTerminateTask { get; set; }
        private Exception _terminateException { get; set; }

        private ExistReason _reason { get; set; }
        #region IExceptionHandler
        public void CancelTask()
        {
            // Logs only on the first cancel; repeated calls still set the flags and cancel the
            // token again.
            if (_isCanceled == false)//first time only
            {
                LogFactory.LogInstance.WriteInfo(string.Format("CancelTask, Job is Canceld!!!"));
            }
            _isCanceled = true;
            _isTerminateTask = true;
            _cts.Cancel();
        }

        /// <summary>
        /// Returns true only when the stored reason is OutOfMemory, OutOfDiskSpace or ItemBreak,
        /// and outputs that reason; any other reason gives NONE and false.
        /// </summary>
        public bool GetExistReason(out ExistReason existReason)
        {
            if (!(this._reason != ExistReason.OutOfMemory && this._reason != ExistReason.OutOfDiskSpace) || this._reason == ExistReason.ItemBreak)
            {
                existReason = _reason;
                return true;
            }
            else
            {
                existReason = ExistReason.NONE;
                return false;
            }
        }

        public bool GetCanceledFlag()
        {
            return _isCanceled;
        }
        public void IsCanceled()
        {
            if (_isCanceled)
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Cancellation is checked first, so a cancelled task throws OperationCanceledException
        /// even when a termination reason was also stored.
        /// </summary>
        public void IsTerminateTask()
        {
            if (_isCanceled)
                throw new OperationCanceledException();

            if (_isTerminateTask)
            {
                throw new Office365ExistException(_terminateException, _reason);
            }
        }

        /// <summary>
        /// The order of the checks decides the result: cancellation and exist exceptions are never
        /// retried, SharePointRetryException always is, and SharePointException uses its own
        /// IsRetry. Any other exception that ExceptionHandler marks as non-retryable stops here;
        /// otherwise the inner exception decides, and an exception with no inner exception is
        /// retried. Example: a WebException whose response is 401 is access denied, so DoesRetry is
        /// false and Retry returns false.
        /// </summary>
        public bool Retry(Exception ex)
        {
            if (ex is OperationCanceledException) return false;
            if (ex is Office365ExistException)
            {
                return false;
            }
            if (ex is SharePointRetryException) return true;
            if (ex is SharePointException)
            {
                return ((SharePointException)ex).IsRetry;
            }
            if (!ExceptionHandler.DoesRetry(ex)) return false;
            if (ex.InnerException != null)
                return Retry(ex.InnerException);
            return true;

        }

        /// <summary>
        /// Returns true when the exception, or any exception in its inner chain, should end the
        /// task. Cancellation sets both flags, while an exist exception sets only the terminate
        /// flag plus its reason, so later IsTerminateTask calls throw the matching exception.
        /// </summary>
        public bool TerminateTask(Exception ex)
        {
            if (ex is OperationCanceledException)
            {
                _isCanceled = true;
                _isTerminateTask = true;
                _terminateException = ex;
                _cts.Cancel();
                return true;
            }
            if (ex is Office365ExistException)
            {
                _isCanceled = false;
                _isTerminateTask = true;
                _terminateException = ex;
                _reason = ((Office365ExistException)ex).ExistReason;
                _cts.Cancel();
                return true;
            }
            if(ex.InnerException != null)
                return TerminateTask(ex.InnerException);
            return false;
        }
        public CancellationToken GetCancelToken()
        {
            return this._cts.Token;
        }
        #endregion
        /// <summary>
        /// check whether this exception is caused by file not found on sharepoint server.
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        public bool IsFileNotFound(Exception e)
        {
            // A ProtocolError WebException whose response is 400 or 404 counts as file not found;
            // every other WebException is logged. Logging does not stop the search, which
            // continues into the inner exception.
            if (e is System.Net.WebException)
            {
                var ee = e as System.Net.WebException;
                if (ee.Status == System.Net.WebExceptionStatus.ProtocolError)
                {
                    if (ee.Response != null && ee.Response is System.Net.HttpWebResponse)
                    {
                        var hwr = ee.Response as System.Net.HttpWebResponse;
                        if (hwr.StatusCode == System.Net.HttpStatusCode.BadRequest ||
                            hwr.StatusCode == System.Net.HttpStatusCode.NotFound)
                        {
                            return true;
                        }
                        else
                        {
                            LogFactory.LogInstance.WriteError(string.Format("WebException, HResult:{0}, Status:{1}, Message:{2}, Response: statusCode:{3}, StatusDescription:{4}.",
                                ee.HResult, ee.Status, ee.Message, hwr.StatusCode, hwr.StatusDescription));
                        }
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteError(string.Format("WebException, HResult:{0}, Status:{1}, Message:{2}.", ee.HResult, ee.Status, ee.Message));
                    }
                }
                else
                {
                    LogFactory.LogInstance.WriteError(string.Format("WebException, HResult:{0}, Status:{1}, Message:{2}.", ee.HResult, ee.Status, ee.Message));
                }
            }
            if (e.InnerException != null)
            {
                return IsFileNotFound(e.InnerException);
            }
            return false;
        }

        #region Activity Log

        private MessageInfo GetActivityLogEx(Exception e, string rootUrl, ResouceType resourceType, string messageID = "", params object[] args)
        {
            string[] messageIDs = null;
            // The root URL is always the first message argument, followed by the string form of
            // each extra argument.
            List<string> argList = new List<string>(3);
            argList.Add(rootUrl);

            if (args != null)
            {
                foreach (var arg in args)
                {
                    argList.Add(arg.ToString());
                }
            }



            // The checks run in a fixed precedence, so an exception that is both access denied and
            // disk full gets the access-denied message.
            if (e != null && ExceptionHandler.IsAccessDenied(e))
            {
                messageIDs = NoAccessMessageId;
            }
            else if (e != null && ExceptionHandler.IsInvalidUsernameOrPassword(e))
            {
                messageIDs = InvalidUserNamePassword;
            }
            else if (e != null && ExceptionHandler.IsInvalidAddress(e))
            {
                messageIDs = InvalidUrl;
            }
            else if (e != null && ExceptionHandler.IsDiskFull(e))
            {
                messageIDs = DiskFull;
            }
            else
            {
                if (messageID.Length > 0)
                {
                    // Builds an array just long enough to index by resourceType. Example: a
                    // resource type whose value is 2 gives three copies of messageID, and index 2
                    // selects one of them.
                    messageIDs = Enumerable.Repeat(messageID, (int)resourceType + 1).ToArray();
                }
                else
                {
                    messageIDs = CommonError;
                    // The generic message gets one more argument, the message of the innermost
                    // exception in the chain.
                    argList.Add(GetInnerExceptionMessage(e));
                }
            }

            return new MessageInfo() { MessageId = messageIDs[(int)resourceType], MessageArgs = argList.ToArray() };
        }

        /// <summary>
        /// Follows InnerException to the end of the chain and returns that last exception's
        /// message.
        /// </summary>
        string GetInnerExceptionMessage(Exception ex)
        {
            if (ex.InnerException != null)
            {
                return GetInnerExceptionMessage(ex.InnerException);
            }
            return ex.Message;
        }
        /// <summary>
        /// Get the MessageInfo
        /// </summary>
        /// <param name="e"></param>
        /// <param name="resourceType"></param>
        /// <returns></returns>
        public MessageInfo GetActivityLogInfo(Exception e, string rootUrl, ResouceType resourceType, string messageID = "", params object[] args)
        {
            // Returns null when a message with the same string form was already returned by this
            // handler, so each distinct message is reported once.
            var info = GetActivityLogEx(e, rootUrl, resourceType, messageID, args);
            lock (_activityLogs)
            {
                var msg = info.ToString();
                if (_activityLogs.Contains(msg) == false)
                {
                    _activityLogs.Add(msg);
                    return info;
                }
                else
                {
                    return null;
                }
            }
        }
        #endregion

    }
}
