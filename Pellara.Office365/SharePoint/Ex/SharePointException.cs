using System;
using System.Net;

namespace Pellara.Office365.SharePoint.Ex
{
    /// <summary>
    /// A SharePoint operation failed; says whether to retry it and whether to stop the job.
    /// </summary>
    public class SharePointException : Exception
    {
        public SharePointException(string message, Exception innerException) : base(message, innerException)
        {
            IsRetry = true;
        }

        public bool IsRetry { get; set; }

        public bool IsTerminate { get; set; }

        /// <summary>
        /// The HTTP status the server answered with.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; }
    }
}
