using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Com;
using Pellara.Office365.Exchange.Com.Impl;
using Pellara.Office365.Exchange.Util;

namespace Backend.Tests.ExchangeCom
{
    /// <summary>
    /// The base of the Exchange restore (001) tests: a copy of the sample tenant (stubs/standin: tenant.json, the mailboxes
    /// of exchange/, the sample backup session and the PowerShell modules the tenant and prerequisite checks use) in a temp
    /// folder that O365_STANDIN_ROOT points at, the restore XML as the agent writes it, a run of a COM class with a listener
    /// that keeps what it is told, and the stand-in mailboxes' folders and items by path.
    /// </summary>
    public abstract class ExchangeRestoreStandIn : IDisposable
    {
        /// <summary>
        /// Parsed with new Guid in Item, so each of these must stay a valid GUID string.
        /// </summary>
        public const string Alice = "9f3b2d6e-71a4-4c85-b0e2-0000000000c2";
        public const string Bob = "9f3b2d6e-71a4-4c85-b0e2-0000000000c3";
        public const string PublicFolders = "9f3b2d6e-71a4-4c85-b0e2-0000000000c8";
        public const string Admin = "admin@contoso.onmicrosoft.com";
        public const string AdminPassword = "Passw0rd!";
        private static readonly string[] Modules = { "AzureAD", "ExchangeOnlineManagement", "PowerShellGet" };

        /// <summary>
        /// Field initializers run before the constructor body, so these hold the values from before
        /// the copy, and Dispose puts them back.
        /// </summary>
        private readonly string _oldRoot = Environment.GetEnvironmentVariable("O365_STANDIN_ROOT");
        private readonly string _oldModules = Environment.GetEnvironmentVariable("O365_STANDIN_MODULES");

        protected ExchangeRestoreStandIn()
        {
            // Each instance gets a new folder name, so a test never sees what another test wrote.
            Root = Path.Combine(Path.GetTempPath(), "exchange-restore-tests-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(StandInFolders.RepoFolder(), "stubs", "standin");
            StandInFolders.CopyFolder(Path.Combine(source, "exchange"), Path.Combine(Root, "exchange"));
            StandInFolders.CopyFolder(Path.Combine(source, "exchange-backup"), Path.Combine(Root, "exchange-backup"));
            foreach (string module in Modules)
            {
                StandInFolders.CopyFolder(Path.Combine(source, "modules", module), Path.Combine(Root, "modules", module));
            }
            File.Copy(Path.Combine(source, "tenant.json"), Path.Combine(Root, "tenant.json"));
            // These variables are process-wide, so every test running in this process at the same
            // time sees this copy.
            Environment.SetEnvironmentVariable("O365_STANDIN_ROOT", Root);
            Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", Path.Combine(Root, "modules"));
            // This runs only once the variables point at the copy, and Dispose runs it again
            // before they are put back.
            InitDisposeStaticObject.DisposeObject();
        }

        public string Root { get; }

        /// <summary>The sample session's GRT folder: its catalog and its item data.</summary>
        public string Session => Path.Combine(Root, "exchange-backup", "Backup_20240301090000", "Session_001_20240301090000", "GRT");

        public void Dispose()
        {
            InitDisposeStaticObject.DisposeObject();
            // the job folder Restore remembers goes with the copy: later jobs of this process must not take it for a dismounted volume
            string temp = Path.GetTempPath();
            IOEx.SetMountVolPath(ref temp);
            Environment.SetEnvironmentVariable("O365_STANDIN_ROOT", _oldRoot);
            Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", _oldModules);
            // A copy that cannot be deleted stays in the temp folder rather than failing the test.
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Runs Restore on a new COM class as the agent does; the listener cancels from its cancelAt-th check on (0: never).</summary>
        protected static RecordingListener Restore(IRestore restore, string dataFolder, string catalogFolder, string xml, int cancelAt = 0)
        {
            // The listener is added before the run, so it hears the first events too.
            var listener = new RecordingListener(cancelAt);
            restore.AddListener(listener);
            restore.Restore(dataFolder, catalogFolder, xml, 0, 0);
            return listener;
        }

        protected static string MailboxItem(string mailbox) => Item(mailbox, -1, -1, ComponentType.Mailbox, ItemType.Mailbox);

        protected static string FolderItem(string mailbox, long folder) => Item(mailbox, folder, -1, ComponentType.Folder, ItemType.NormalFolder);

        protected static string MailItem(string mailbox, long folder, long item) => Item(mailbox, folder, item, ComponentType.Item, ItemType.Item);

        /// <summary>The restore XML with user and password (ExGrtRestore), as RestoreForCom reads it.</summary>
        protected static string BasicXml(string password, string pathType, string targetServer, string nameCollision, params string[] items)
        {
            return Xml("Destination", "<restoreaccount>" + Admin + "</restoreaccount><password>" + password + "</password>", pathType, targetServer, nameCollision, items);
        }

        /// <summary>
        /// Every argument is spliced in as it is, without escaping, so each must already be valid
        /// XML text. account is the inner markup of the destination element, and items are joined
        /// in the order given.
        /// </summary>
        protected static string Xml(string destination, string account, string pathType, string targetServer, string nameCollision, params string[] items)
        {
            return "<ExGrtRestore><header><version>1.0</version></header><" + destination + ">" + account + "<TargetServer>" + targetServer
                + "</TargetServer><ServerVersion>Office365</ServerVersion><RestoredItems><PathType>" + pathType + "</PathType><NameCollision>"
                + nameCollision + "</NameCollision>" + string.Concat(items) + "</RestoredItems></" + destination + "></ExGrtRestore>";
        }

        /// <summary>The items of a stand-in mailbox by their folder path (Inbox/Projects) under the mailbox's root.</summary>
        protected Dictionary<string, List<JObject>> MailboxItems(string address)
        {
            JObject mailbox = JObject.Parse(File.ReadAllText(Path.Combine(Root, "exchange", address + ".json")));
            var folders = mailbox["folders"].Children<JObject>().ToDictionary(m => (string)m["id"]);
            // It is declared before it is assigned so that the lambda can call itself for the
            // parent folder.
            Func<string, string> path = null;
            // A folder with no parentId is the mailbox root and maps to the empty path. Each level
            // adds "/name", and the leading slash is trimmed. Example: Inbox under the root gives
            // "/Inbox", then "Inbox"; Projects under it gives "Inbox/Projects".
            path = id => (string)folders[id]["parentId"] == null ? string.Empty
                : (path((string)folders[id]["parentId"]) + "/" + (string)folders[id]["displayName"]).TrimStart('/');
            // Every folder gets a list, so an empty folder is still a key. Two sibling folders
            // with the same name would make ToDictionary throw.
            var result = folders.Values.ToDictionary(m => path((string)m["id"]), m => new List<JObject>());
            foreach (JObject item in mailbox["items"])
            {
                // An item whose folderId names no folder makes this throw KeyNotFoundException.
                result[path((string)item["folderId"])].Add(item);
            }
            return result;
        }

        /// <summary>The subjects of the items of each folder path, sorted.</summary>
        protected Dictionary<string, string> Subjects(string address)
        {
            // An empty folder gives the empty string. Example: Welcome and Lunch on Friday give
            // "Lunch on Friday|Welcome".
            return MailboxItems(address).ToDictionary(m => m.Key, m => string.Join("|", m.Value.Select(i => (string)i["subject"]).OrderBy(s => s)));
        }

        private static string Item(string mailbox, long folder, long item, ComponentType type, ItemType itemType)
        {
            // The enum is concatenated by its name, so ItemType holds Mailbox, NormalFolder or
            // Item.
            return "<Item><ExchangeObjectIds>" + ConvertUtil.GetBase64(new Guid(mailbox), folder, item, (int)type) + "</ExchangeObjectIds><ItemName>x</ItemName><ItemType>"
                + itemType + "</ItemType></Item>";
        }

        /// <summary>A listener of the agent that keeps what it is told, and cancels from its cancelAt-th check on.</summary>
        public sealed class RecordingListener : IProgressEvent
        {
            private readonly int _cancelAt;

            public RecordingListener(int cancelAt)
            {
                _cancelAt = cancelAt;
            }

            public int CancelChecks { get; private set; }

            public long TransferredBytes { get; private set; }

            public List<Tuple<double, string, string>> Progress { get; } = new List<Tuple<double, string, string>>();

            /// <summary>Log type, message id and text of each activity-log message.</summary>
            public List<Tuple<int, int, string>> ActivityLog { get; } = new List<Tuple<int, int, string>>();

            /// <summary>
            /// The restore tests compare this sum with TotalItemSize.
            /// </summary>
            public void OnReportTransferDataSize(int writeSize) => TransferredBytes += writeSize;

            /// <summary>
            /// Only percent, display name and message are kept; phase, index and count are dropped.
            /// </summary>
            public void OnProgressChanged(int phase, double progressPercent, string message, string displayName, int index, int totalCount)
                => Progress.Add(Tuple.Create(progressPercent, displayName, message));

            /// <summary>
            /// The count rises on every call, also when cancelAt is 0, so CancelChecks gives the
            /// number of checks in a whole run. With cancelAt 3, calls 1 and 2 answer false, and
            /// call 3 and later answer true.
            /// </summary>
            public bool CheckJobCanceled() => ++CancelChecks >= _cancelAt && _cancelAt > 0;

            public void OnShowMessageToActiveLog(int logType, int messageId, string message, string arg1, string arg2, string arg3)
                => ActivityLog.Add(Tuple.Create(logType, messageId, message));
        }
    }
}
