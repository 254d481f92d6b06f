// Writes an Exchange backup session, as the backup job (not in this repository) writes it, from a description: the
// catalog with 006's own backup-side writer CatalogDbAccess (the mailbox rows of CatalogEx.sqlite, each mailbox's folder
// tree and items in <mailbox id>.sqlite, the next UniqueIds, Version.log) and each item's data, its MIME text, in the file
// the catalog gives it (<data folder>\<mail address>\<folder path>\<subject>_<created>), in base64 (ItemStoreType 1) or as
// it is (0). The catalog and the data go to the same folder, the session's GRT folder.
//
// Command line: ExchangeSession.exe <description .json> <GRT folder>
// The description (camelCase keys): { "mailboxes": [ { "id" (guid), "address", "displayName", "type" (Office365MailboxType),
//   "rootFolderId", "folders": [ { "id", "displayName", "folderClass", "folders": [...], "items": [ { "id", "itemClass"
//   (IPM.Note), "subject", "from", "to", "created" (ISO time), "body", "storeType" (1) } ] } ] } ] }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.DataProtect.Interface.Backup;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.SqLite;
using Pellara.Office365.Exchange.StorageAccess.MountSession.Upgrade;

namespace ExchangeSession
{
    public static class Program
    {
        private const string CatalogDbAccessType = "Pellara.Office365.Exchange.StorageAccess.MountSession.EF.CatalogDbAccess";

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: ExchangeSession <description .json> <GRT folder>");
                return 2;
            }
            Write(JObject.Parse(File.ReadAllText(args[0])), args[1]);
            return 0;
        }

        public static void Write(JObject description, string grtFolder)
        {
            CatalogContextPool.InitPool(grtFolder, true);
            // CatalogDbAccess is internal to the library: the backup job makes it there
            var catalog = (ICatalogAccess<IJobProgress>)Activator.CreateInstance(typeof(CatalogContextPool).Assembly.GetType(CatalogDbAccessType), grtFolder);
            foreach (JObject mailboxNode in description["mailboxes"])
            {
                var mailbox = new MailboxSyncModel
                {
                    Id = (string)mailboxNode["id"],
                    MailAddress = (string)mailboxNode["address"],
                    Name = (string)mailboxNode["address"],
                    DisplayName = (string)mailboxNode["displayName"],
                    RootFolderId = (string)mailboxNode["rootFolderId"],
                    Type = (Office365MailboxType)Enum.Parse(typeof(Office365MailboxType), (string)mailboxNode["type"] ?? "User"),
                };
                var folders = new List<IFolderDataSync>();
                var items = new List<IItemDataSync>();
                AddFolders(mailbox, mailboxNode["folders"], mailbox.RootFolderId, string.Empty, folders, items);
                mailbox.TotalItemCount = items.Count;
                mailbox.MailboxSize = items.Sum(m => m.Size);

                catalog.UpdateMailbox(mailbox);
                catalog.UpdateFolderHierarchy(mailbox, new Dictionary<string, IFolderDataSync>(), folders, null, null);
                catalog.AddItemsToCatalog(items);
                foreach (ItemSyncModel item in items)
                {
                    string file = item.GetFilePath(grtFolder);
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllBytes(file, (byte[])item.Data);
                }
                Console.WriteLine("{0}: {1} folders, {2} items.", mailbox.MailAddress, folders.Count, items.Count);
            }
            CatalogContextPool.Instance.Dispose();
            DbVersion.InitDbVersion();
            DbVersion.WriteNewestDbVersionToFile(Path.Combine(grtFolder, "Version.log"));
        }

        private static void AddFolders(MailboxSyncModel mailbox, JToken nodes, string parentId, string parentLocation, List<IFolderDataSync> folders, List<IItemDataSync> items)
        {
            foreach (JObject node in nodes ?? new JArray())
            {
                var folder = new FolderSyncModel
                {
                    FolderId = (string)node["id"],
                    ParentFolderId = parentId,
                    DisplayName = (string)node["displayName"],
                    FolderType = (string)node["folderClass"] ?? "IPF.Note",
                    Location = parentLocation + "\\" + (string)node["displayName"],
                    MailboxAddress = mailbox.MailAddress,
                    MailboxId = mailbox.Id,
                };
                folders.Add(folder);
                foreach (JObject itemNode in node["items"] ?? new JArray())
                {
                    items.Add(NewItem(folder, itemNode));
                }
                folder.ChildItemCount = (node["items"] ?? new JArray()).Count();
                folder.ChildFolderCount = (node["folders"] ?? new JArray()).Count();
                AddFolders(mailbox, node["folders"], folder.FolderId, folder.Location, folders, items);
            }
        }

        private static ItemSyncModel NewItem(FolderSyncModel folder, JObject node)
        {
            DateTime created = DateTime.Parse((string)node["created"], null, System.Globalization.DateTimeStyles.AdjustToUniversal);
            string mime = string.Join("\r\n",
                "From: " + (string)node["from"],
                "To: " + (string)node["to"],
                "Subject: " + (string)node["subject"],
                "Date: " + created.ToString("r"),
                "Message-ID: <" + (string)node["id"] + "@contoso.com>",
                "MIME-Version: 1.0",
                "Content-Type: text/plain; charset=utf-8",
                string.Empty,
                (string)node["body"]);
            byte[] content = Encoding.UTF8.GetBytes(mime);
            int storeType = (int?)node["storeType"] ?? (int)ItemStorageType.NewWithBase64;
            var item = new ItemSyncModel
            {
                ItemId = (string)node["id"],
                ParentFolderId = folder.FolderId,
                DisplayName = (string)node["subject"],
                ItemClass = (string)node["itemClass"] ?? "IPM.Note",
                CreateTime = created,
                SendTime = created,
                ReceiveTime = created,
                Sender = (string)node["from"],
                Receiver = (string)node["to"],
                Size = content.Length,
                ActualSize = content.Length,
                MailboxAddress = folder.MailboxAddress,
                ItemStoreType = storeType,
                SyncStatus = string.Empty,
                Data = storeType == (int)ItemStorageType.NewWithBase64 ? Encoding.ASCII.GetBytes(Convert.ToBase64String(content)) : content,
            };
            item.Location = item.GetRelativeFileName(FolderPathUtil.GetFolderDisplays(folder.Location));
            return item;
        }
    }
}
