namespace Pellara.Office365.SharePoint.Protect.Backup
{
    /// <summary>
    /// Exception strings
    /// </summary>
    public static class ExceptionStrings
    {
        /// <summary>
        /// Site path cannot be found.
        /// </summary>
        public const string SitePathNotFound = "The system cannot find the path specified";

        /// <summary>
        /// Text for a missing site; "404" is the HTTP not-found status code.
        /// </summary>
        public const string SiteNotPresent = "404";
    }
}
