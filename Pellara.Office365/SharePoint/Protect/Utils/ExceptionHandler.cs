/*
 * Static extension methods that classify exceptions by type, HTTP status, HResult or SharePoint
 * client error code, and that decide whether a failure is worth retrying. Most of the tests walk
 * the InnerException chain until they find a match, so a wrapped error is still recognized.
 * DoesRetry combines the other tests, and DefaultExceptionHandler uses them to choose retry
 * behaviour and activity log messages.
 */
using Microsoft.SharePoint.Client;
using System;
using System.Net;

namespace Pellara.Office365.SharePoint.Protect.Utils
{
    public static class ExceptionHandler
    {
        #region Error Code

        public const int PSACSERR_InvalidAddress = -2147024809;
        public const int PSACSERR_InvalidUserOrPsw = -2147186655;

        private const int HR_ERROR_HANDLE_DISK_FULL = -2147024857;
        private const int HR_ERROR_DISK_FULL = -2147024784;
        #endregion
        /// <summary>
        /// Check whether the exception should be retry or not
        /// </summary>
        /// <param name="e">exception</param>
        /// <returns></returns>
        public static bool DoesRetry(this Exception e)
        {
            // Any one of these conditions makes the error non-retryable, because repeating the
            // call would hit the same credentials, address, permission or disk problem.
            if (e.IsAccessDenied()) return false;
            if (e.IsInvalidUsernameOrPassword()) return false;
            if (e.IsLogonPasswordExpired()) return false;
            if (e.IsInvalidAddress()) return false;
            if (e.IsDiskFull()) return false;
            return true;
        }

        /// <summary>
        /// Always returns false, so expired passwords never block a retry.
        /// </summary>
        public static bool IsLogonPasswordExpired(this Exception ex)
        {
            return false;
        }

        /// <summary>
        /// Check whether this exception is cause by invalid username or password
        /// </summary>
        /// <param name="ex">exception</param>
        /// <returns></returns>
        public static bool IsInvalidUsernameOrPassword(this Exception ex)
        {
            // Only an IdcrlException whose ErrorCode equals PSACSERR_InvalidUserOrPsw matches;
            // otherwise the search moves on to the inner exception.
            var idcrlEx = ex as IdcrlException;
            if (idcrlEx != null && idcrlEx.ErrorCode == PSACSERR_InvalidUserOrPsw)
            {
                return true;
            }
            else if (ex.InnerException != null)
            {
                return IsInvalidUsernameOrPassword(ex.InnerException);
            }
            return false;
        }

        /// <summary>
        /// Check whether this exception is caused by invalid address
        /// </summary>
        /// <param name="ex">exception</param>
        /// <returns></returns>
        public static bool IsInvalidAddress(this Exception ex)
        {
            // Matches an HResult equal to PSACSERR_InvalidAddress on any exception in the chain.
            if (ex.HResult == PSACSERR_InvalidAddress)
            {
                return true;
            }
            else if (ex.InnerException != null)
            {
                return IsInvalidAddress(ex.InnerException);
            }
            return false;
        }

        /// <summary>
        /// Check whether this exception is caused by disk full
        /// </summary>
        /// <param name="ex">exception</param>
        /// <returns></returns>
        public static bool IsDiskFull(this Exception ex)
        {
            // Only the outer exception's HResult is compared, so a disk-full error wrapped inside
            // another exception is not detected.
            return ex.HResult == HR_ERROR_HANDLE_DISK_FULL || ex.HResult == HR_ERROR_DISK_FULL;
        }

        /// <summary>
        /// Check whether this exception is caused by error no permission
        /// </summary>
        /// <param name="ex">exception</param>
        /// <returns></returns>
        public static bool IsAccessDenied(this Exception ex)
        {
            // A WebException that carries an HttpWebResponse is decided by its status alone, 401
            // or 403, and its inner exceptions are not examined.
            WebException wex = ex as WebException;
            if (wex != null)
            {
                var response = wex.Response as HttpWebResponse;
                if (response != null)
                {
                    return response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden;
                }
            }
            if (ex.InnerException != null)
            {
                return IsAccessDenied(ex.InnerException);
            }
            else
            {
                // The ServerUnauthorizedAccessException check applies only to the last exception
                // in the chain, because any exception with an inner exception recurses before
                // reaching it.
                var uae = ex as ServerUnauthorizedAccessException;
                if (uae != null)
                {
                    return true;
                }
                return false;
            }
        }

        public static bool IsListNotFound(this Exception ex)
        {
            var se = ex as ServerException;
            // Matches a ServerException with this exact server error code anywhere in the chain.
            if (se != null && se.ServerErrorCode == -2130575322)
            {
                return true;
            }
            else if (ex.InnerException != null)
            {
                return IsListNotFound(ex.InnerException);
            }
            return false;
        }
    }
}
