/*
 * String extension methods that take parts out of a mail address. GetTenant and GetDomain both
 * return the text after the at sign, but they differ on odd input: GetTenant falls back to the
 * whole string or to the configured tenant name, while GetDomain and GetName log a warning and
 * return an empty string.
 */
using System;
using Newtonsoft.Json;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;

namespace Pellara.Office365.Data.Account
{
    public static class OrganizationExtension
    {
        public static string GetOrganization(this string mailAddress)
        {
            // Returns the same constant for any input, including null.
            return "Office365";
        }

        public static string GetTenant(this string mailAddress)
        {
            if (!string.IsNullOrWhiteSpace(mailAddress))
            {
                if (mailAddress.Contains("@"))
                {
                    // Only the second piece is returned, so "a@b@c" gives "b" and "a@" gives an
                    // empty string.
                    return mailAddress.Split('@')[1];
                }
                else
                {
                    return mailAddress;
                }
            }
            else
            {
                // Null, empty or whitespace input falls back to the configured tenant name.
                return CloudConfig.Instance.TenantName;
            }
        }

        private static readonly char[] split = ("@").ToCharArray();
        public static string GetDomain(this string mailAddress)
        {
            // Empty pieces are dropped, so "a@b" gives two pieces, while "@b", "a@" and "a@b@c"
            // take the warning path; a null address throws here.
            var strs = mailAddress.Split(split, StringSplitOptions.RemoveEmptyEntries);

            if (strs.Length == 2)
            {
                return strs[1];
            }
            LogFactory.LogInstance.WriteWarning(string.Format("{0} is not valid mailaddress. can't get domain.", mailAddress));
            return string.Empty;
        }

        public static string GetName(this string mailAddress)
        {
            var strs = mailAddress.Split(split, StringSplitOptions.RemoveEmptyEntries);

            if (strs.Length == 2)
            {
                return strs[0];
            }
            LogFactory.LogInstance.WriteWarning(string.Format("{0} is not valid mailaddress. can't get name.", mailAddress));
            return string.Empty;
        }
    }
}
