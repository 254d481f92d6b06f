using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pellara.Office365.Exchange.Data.Mail;

namespace Pellara.Office365.Exchange.Data.Increment
{
    public static class ItemDataSyncExtension
    {
        private const string TimeFormat = "yyyyMMdd-HHmmss";

        /// <summary>
        /// The item's file name relative to the mailbox: its folders' display names, then the item's subject and
        /// creation time (<c>Inbox\Projects\Budget_20240301-091000</c>), each part made a valid file name.
        /// </summary>
        public static string GetRelativeFileName(this IItemDataSync item, List<string> folderDisplays)
        {
            var parts = new List<string>();
            if (folderDisplays != null)
            {
                parts.AddRange(folderDisplays.Where(f => !string.IsNullOrEmpty(f)).Select(ToFileName));
            }
            string name = ToFileName(string.IsNullOrWhiteSpace(item.DisplayName) ? item.ItemId ?? item.Id ?? string.Empty : item.DisplayName);
            if (item.CreateTime.HasValue)
            {
                name = name + "_" + item.CreateTime.Value.ToString(TimeFormat);
            }
            parts.Add(name);
            return string.Join("\\", parts);
        }

        /// <summary>
        /// Copies the catalog values of <paramref name="source"/> into <paramref name="target"/>: the item's ids,
        /// names, times, flags, addresses and other properties, and with <paramref name="withShowColumns"/> its
        /// eight show columns (which item kinds map onto their own properties).
        /// </summary>
        public static void CloneItemDataSync(this IItemDataSync target, IItemDataSync source, bool withShowColumns)
        {
            if (target == null) throw new ArgumentNullException("target");
            if (source == null) throw new ArgumentNullException("source");
            target.Id = source.Id;
            target.DisplayName = source.DisplayName;
            target.ItemKind = source.ItemKind;
            target.ParentFolderId = source.ParentFolderId;
            target.CreateTime = source.CreateTime;
            target.ItemId = source.ItemId;
            target.Data = source.Data;
            target.ItemClass = source.ItemClass;
            target.Size = source.Size;
            target.ActualSize = source.ActualSize;
            target.Location = source.Location;
            target.SyncStatus = source.SyncStatus;
            target.ChangeKey = source.ChangeKey;
            target.UniqueId = source.UniqueId;
            target.OtherProperties = source.OtherProperties;
            target.IsRead = source.IsRead;
            target.HasAttachment = source.HasAttachment;
            target.Important = source.Important;
            target.MailboxAddress = source.MailboxAddress;
            target.Sender = source.Sender;
            target.Receiver = source.Receiver;
            target.SendTime = source.SendTime;
            target.ReceiveTime = source.ReceiveTime;
            target.ItemStoreType = source.ItemStoreType;
            if (withShowColumns)
            {
                target.ShowColumn1 = source.ShowColumn1;
                target.ShowColumn2 = source.ShowColumn2;
                target.ShowColumn3 = source.ShowColumn3;
                target.ShowColumn4 = source.ShowColumn4;
                target.ShowColumn5 = source.ShowColumn5;
                target.ShowColumn6 = source.ShowColumn6;
                target.ShowColumn7 = source.ShowColumn7;
                target.ShowColumn8 = source.ShowColumn8;
            }
        }

        private static string ToFileName(string text)
        {
            char[] invalid = Path.GetInvalidFileNameChars().Concat(new[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }).ToArray();
            var chars = text.Trim().Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray();
            string result = new string(chars).TrimEnd('.', ' ');
            return result.Length == 0 ? "_" : result;
        }
    }
}
