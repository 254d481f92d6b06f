using System;

namespace SharePointCom
{
    internal partial class PellaraSharePointNew
    {
        /// <summary>
        /// the status code for an exception of a call that has only a url (no user name to report).
        /// </summary>
        private int AnalysisException(Exception ex, string url)
        {
            // Passes an empty string as the user name, so callers that only have a url share the
            // three-argument status mapping.
            return AnalysisException(ex, url, string.Empty);
        }

        /// <summary>
        /// the tenant's SharePoint admin url, found with a user name and password (no application, no certificate).
        /// </summary>
        private string GetSharePointAdminUrl(string username, string password)
        {
            // Empty strings fill the three application and certificate slots of the five-argument
            // overload.
            return GetSharePointAdminUrl(username, password, string.Empty, string.Empty, string.Empty);
        }
    }
}
