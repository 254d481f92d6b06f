/*
 * Turns DisplayItemType values into the numeric strings that item type codes are compared against,
 * and tests such strings for the folder type or either site type. FolderTypeStr is computed once
 * when the class is first used. The site set is built on first access behind a lock and then
 * reused. IsInValidListBaseTemplate is a separate range check on an integer list template code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Resource;
using Microsoft.SharePoint.Client;

namespace SharePointCom
{
    /// Extensions for DisplayItemType
    public static class DisplayItemTypeEx
    {
        /// <summary>
        /// Cached so that IsFolder compares against one string instead of formatting the enum on
        /// each call.
        /// </summary>
        public static readonly string FolderTypeStr = DisplayItemType.Folder.GetTypeString();

        private static object _obj = new object();
        private static HashSet<string> _siteTypeHash;

        public static string GetTypeString(this DisplayItemType type)
        {
            // Formats the enum's underlying integer with the invariant culture, so a member with
            // value 1 always yields "1" whatever the thread's culture is.
            return ((int)type).ToString(CultureInfo.InvariantCulture);
        }

        public static HashSet<string> SiteTypeHash
        {
            get
            {
                // The first null test skips the lock once the set exists; the second test, inside
                // the lock, keeps a thread that was waiting from building the set again.
                if (_siteTypeHash == null)
                {
                    lock (_obj)
                    {
                        if (_siteTypeHash == null)
                        {
                            _siteTypeHash = new HashSet<string>();
                            _siteTypeHash.Add(DisplayItemType.RootSite.GetTypeString());
                            _siteTypeHash.Add(DisplayItemType.SubSite.GetTypeString());
                        }
                    }
                }

                return _siteTypeHash;
            }
        }

        public static bool IsSite(this string typeStr)
        {
            // Only the RootSite and SubSite codes match; the string must be the numeric form
            // produced by GetTypeString, not the enum name.
            return SiteTypeHash.Contains(typeStr);
        }

        public static bool IsFolder(this string typeStr)
        {
            return FolderTypeStr == typeStr;
        }

        // currently above 8000 is invalid
        public static bool IsInValidListBaseTemplate(this int baseTemplateType)
        {
            // The bound is exclusive, so 8000 counts as valid and 8001 as invalid.
            return baseTemplateType > 8000;
        }
    }
}
