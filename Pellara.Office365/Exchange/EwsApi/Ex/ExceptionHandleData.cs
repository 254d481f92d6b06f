/*
 * Describes how a caught exception should be handled: whether it is a recognised case, whether to
 * retry or suspend, which message and message ID to report, and whether to write it to the
 * activity log. The constructors are protected, so outside code builds instances through the
 * static factories. Each factory resolves a message name to an ID through
 * JobReportActivityLogArgs. When the case comes from a RetryExceptionElement, the result is an
 * ExceptionInConfig that keeps that element, and IsFolderNotFoundException uses it to recognise
 * invalid-name, missing-folder and missing-item errors.
 */
using System;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Util.Setting;
using Microsoft.Exchange.WebServices.Data;

namespace Pellara.Office365.Exchange.EwsApi.Ex
{
    public class ExceptionHandleData
    {
        /// <summary>
        /// These defaults favour retry and suspend, but every factory overrides the retry, suspend
        /// and message values. MessageID stays 0 unless a factory sets it.
        /// </summary>
        protected ExceptionHandleData()
        {
            IsToActivityLog = false;
            IsSpecificException = false;
            IsRetry = true;
            IsSuspend = true;
            Message = string.Empty;
            IsCanceled = false;
            IsExisted = false;
        }

        /// <summary>
        /// True for data built from a known case and false for data from NewNotHandled.
        /// </summary>
        public bool IsSpecificException { get; set; }

        public bool IsRetry { get; set; }

        public bool IsSuspend { get; set; }

        public string Message { get; set; }

        public int MessageID { get; set; }

        public bool IsCanceled { get; set; }

        public bool IsExisted { get; set; }

        public bool IsToActivityLog { get; set; }

        public static ExceptionHandleData NewNotHandled(RetryStatus retryStatus, Exception e)
        {
            // An unmatched exception retries unless the status is NonRetriable, never suspends,
            // and carries the exception's own message with the generic message ID. For example,
            // NonRetriable gives IsRetry false and any other status gives true.
            return new ExceptionHandleData
            {
                IsSpecificException = false,
                IsRetry = (RetryStatus.NonRetriable == retryStatus) ? false : true,
                IsSuspend = false,
                Message = e.Message,
                MessageID = JobReportActivityLogArgs.GetMessageIdByName("Unknow_message_2"),
            };
        }

        public static ExceptionHandleData NewHandledData(string message, bool isToActivityLog, bool isRetry, bool isSuspend,
            string messageName)
        {
            return new ExceptionHandleData
            {
                IsSpecificException = true,
                IsRetry = isRetry,
                IsSuspend = isSuspend,
                Message = message,
                IsToActivityLog = isToActivityLog,
                MessageID = JobReportActivityLogArgs.GetMessageIdByName(messageName),
            };
        }

        public static ExceptionHandleData NewHandledData(string message, bool isToActivityLog, bool isRetry, bool isSuspend,
            string messageName, int backOffMilliseconds)
        {
            // Only this overload assigns BackOffMilliseconds, because the setter is private and
            // every other factory leaves it at 0.
            var data = NewHandledData(message, isToActivityLog, isRetry, isSuspend, messageName);
            data.BackOffMilliseconds = backOffMilliseconds;
            return data;
        }

        public static ExceptionHandleData NewHandledData(string message, bool isToActivityLog, bool isRetry, bool isSuspend,
            RetryExceptionElement xElement)
        {
            // An element with a null or empty ResMessageKey falls back to the generic message
            // name.
            string messageName = string.IsNullOrEmpty(xElement.ResMessageKey) ? "Unknow_message_2" : xElement.ResMessageKey;
            return NewHandledData(message, isToActivityLog, isRetry, isSuspend, xElement, messageName);
        }

        /// <summary>How long the server asked to wait before a retry (server busy), in milliseconds; 0 when it did not say.</summary>
        internal int BackOffMilliseconds { get; private set; }

        public static ExceptionHandleData NewHandledData(string message, bool isToActivityLog, bool isRetry, bool isSuspend,
            RetryExceptionElement xElement, string messageName)
        {
            // Returning an ExceptionInConfig keeps the element for later checks such as
            // IsFolderNotFoundException. IsCanceled and IsExisted keep their false defaults.
            return new ExceptionInConfig(xElement)
            {
                IsSpecificException = true,
                IsRetry = isRetry,
                IsSuspend = isSuspend,
                Message = message,
                IsToActivityLog = isToActivityLog,
                MessageID = JobReportActivityLogArgs.GetMessageIdByName(messageName),
            };
        }
    }

    public class ExceptionInConfig : ExceptionHandleData
    {
        public RetryExceptionElement XElement { get; private set; }

        protected internal ExceptionInConfig(RetryExceptionElement xmlElement)
        {
            this.XElement = xmlElement;
        }

        public static bool IsFolderNotFoundException(ExceptionHandleData handleData)
        {
            // Data not built from a config element, or built with a null element, is never treated
            // as not-found.
            ExceptionInConfig data = handleData as ExceptionInConfig;
            if (data != null && data.XElement != null)
            {
                string errCode = data.XElement.ErrorCode;
                // ErrorCode: ErrorInvalidName = 108, ErrorFolderNotFound = 373, ErrorItemNotFound = 249
                if (errCode == ServiceError.ErrorInvalidName.ToString() ||
                    errCode == ServiceError.ErrorFolderNotFound.ToString() ||
                    errCode == ServiceError.ErrorItemNotFound.ToString())
                {
                    return true;
                }
            }
            return false;
        }
    }
}
