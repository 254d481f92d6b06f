using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Util;

namespace Pellara.Office365.Exchange.Data.Increment
{
    public static class MailboxDataSyncExtension
    {
        private const char UniqueIdSeparator = ',';

        /// <summary>The AllFolderUniqueIds value of a mailbox: its folders' UniqueIds, sorted, joined by ','.</summary>
        public static string GetFolderUniqueIds(this IEnumerable<long> folderUniqueIds)
        {
            return string.Join(UniqueIdSeparator.ToString(), folderUniqueIds.OrderBy(m => m));
        }

        /// <summary>The data folder of a mailbox in a session: &lt;data folder&gt;\&lt;mail address&gt;.</summary>
        public static string GetMailboxFolder(string dataFolder, string mailAddress)
        {
            return IOEx.PathCombine(dataFolder, mailAddress);
        }

        /// <summary>Whether a mailbox's OtherProperties say it is a public folder mailbox.</summary>
        public static bool IsPublicFolder(this string otherProperties)
        {
            string type;
            return OtherPropertyValues.Parse(otherProperties).TryGetValue("MailboxType", out type)
                && string.Equals(type, Office365MailboxType.PublicFolder.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The data directory of a folder: its Location under the data folder of its mailbox.</summary>
        public static string GetAbsoluteFolderPath(this IFolderData folder, string dataFolder)
        {
            return IOEx.PathCombine(GetMailboxFolder(dataFolder, folder.MailboxAddress), (folder.Location ?? string.Empty).TrimStart('\\'));
        }

        /// <summary>Whether two records of a folder hold the same values (its ids, name, place and counts).</summary>
        public static bool IsFolderEquals(this IFolderDataSync folder, IFolderDataSync other)
        {
            return folder.FolderId == other.FolderId && folder.ParentFolderId == other.ParentFolderId
                && folder.DisplayName == other.DisplayName && folder.FolderType == other.FolderType
                && folder.Location == other.Location && folder.ChildItemCount == other.ChildItemCount
                && folder.ChildFolderCount == other.ChildFolderCount && folder.ChangeKey == other.ChangeKey
                && folder.SyncStatus == other.SyncStatus && folder.OtherProperties == other.OtherProperties;
        }
    }
}
