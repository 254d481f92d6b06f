using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.Exchange.Data.Mail
{
    public static class FolderPathUtil
    {
        /// <summary>
        /// Splits a folder location (display names joined by '\', e.g. "\Inbox\Projects") into its display names,
        /// from the top folder down. Returns null when the location is empty.
        /// </summary>
        public static List<string> GetFolderDisplays(string location)
        {
            if (string.IsNullOrWhiteSpace(location))
            {
                return null;
            }
            List<string> result = location.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            return result.Count == 0 ? null : result;
        }
    }
}
