/*
 * WebException that carries the HTTP status code and the ClientRequestWrapper of the request it
 * concerns; both stay settable after construction.
 */
using Microsoft.SharePoint.Client;
using System.Net;

namespace Pellara.Office365.SharePoint.Ex
{
    public class SharePointRetryException : WebException
    {
        public ClientRequestWrapper Wrapper { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public SharePointRetryException(string message, HttpStatusCode statusCode, ClientRequestWrapper wrapper) :
            base(message)
        {
            StatusCode = statusCode;
            Wrapper = wrapper;
        }
    }
}
