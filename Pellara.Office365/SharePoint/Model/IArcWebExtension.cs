/*
 * IsSupport returns true only when the string form of rootUrl occurs anywhere inside the web's
 * Url, for example as its prefix.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public static class IArcWebExtension
    {
        public static bool IsSupport(this IArcWeb web, Pellara.Office365.Util.UriEx rootUrl, string adminName)
        {
            if (web.Url.IndexOf((string)rootUrl) < 0)
            {
                return false;
            }

            return true;
        }
    }
}
