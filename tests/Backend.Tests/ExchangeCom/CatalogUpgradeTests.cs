using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pellara.Office365.Exchange.StorageAccess.MountSession.Restore;
using Pellara.Office365.Exchange.StorageAccess.MountSession.Upgrade;
using Xunit;

namespace Backend.Tests.ExchangeCom
{
    /// <summary>The Exchange catalog upgrade (006), a library call of the core: an old session becomes the new layout.</summary>
    [Collection("IncrementPid")]
    public class CatalogUpgradeTests : IDisposable
    {
        private const string PublicAddress = "pfmailbox1@contoso.onmicrosoft.com";
        /// <summary>
        /// Each test instance gets its own parent folder, which Dispose deletes as a whole.
        /// </summary>
        private readonly string _session = Path.Combine(Path.GetTempPath(), "exchange-upgrade-tests-" + Guid.NewGuid().ToString("N"), "Session_001");

        private string Grt => Path.Combine(_session, "GRT");

        [Fact]
        public void Upgrade_SplitsAnOldSessionIntoCatalogExAndOneFilePerMailbox()
        {
            Directory.CreateDirectory(Grt);
            WriteOldCatalog(Path.Combine(Grt, "Catalog.sqlite"));

            // Upgrade returns true when the session was converted.
            Assert.True(ContextForUpgrade.Upgrade(Grt, null, false));

            Assert.True(File.Exists(Path.Combine(Grt, "Catalog.sqlite")));
            // The old layout had no Version.log; the upgrade writes one with this version.
            Assert.Equal(new Version(7, 0, 4455, 389), DbVersion.GetDbVersionFromFile(Path.Combine(Grt, "Version.log")).DatabaseVersion);
            var mailboxes = Rows(Path.Combine(Grt, "CatalogEx.sqlite"), "select Id, RootFolderId, AllFolderUniqueIds from MailboxSync order by UniqueId");
            // The public folder mailbox's RootFolderId loses its address prefix, and
            // AllFolderUniqueIds lists each mailbox's folders after renumbering.
            Assert.Equal(new[] { "user-1|AQMkADroot|1000000002,1000000003", "pf-2|AQMkADpfroot|1000000004" }, mailboxes);
            var ids = JArray.Parse(Rows(Path.Combine(Grt, "CatalogEx.sqlite"), "select DbIncrementStringValue from IncrementPid where DbName='Sqlite'").Single());
            // IncrementPid stores, as JSON, the highest id handed out per table. For example, old
            // folders 1 to 3 became 1000000002 to 1000000004, and old items 1 to 3 became
            // 10000000000002 to 10000000000004.
            Assert.Equal(new long[] { 2, 1000000004, 10000000000004 }, new[] { "MailboxSync", "FolderSync", "ItemSync" }.Select(t => (long)ids.Single(m => (string)m["TableName"] == t)["Id"]));

            Assert.Equal(new[] { "1000000002|AQMkADinbox|AQMkADroot", "1000000003|AQMkADq1|AQMkADinbox" },
                Rows(Path.Combine(Grt, "user-1.sqlite"), "select UniqueId, FolderId, ParentFolderId from FolderSync order by UniqueId"));
            Assert.Equal(new[] { "10000000000002|AQMkADinbox|0", "10000000000003|AQMkADq1|0" },
                Rows(Path.Combine(Grt, "user-1.sqlite"), "select UniqueId, ParentFolderId, ItemStoreType from ItemSync order by UniqueId"));
            // the public folder mailbox's ids lose their mailbox prefix
            Assert.Equal(new[] { "1000000004|AQMkADpfprojects|AQMkADpfroot" },
                Rows(Path.Combine(Grt, "pf-2.sqlite"), "select UniqueId, FolderId, ParentFolderId from FolderSync"));
            // Item parent folder ids of the public folder mailbox are stripped of the prefix as
            // well.
            Assert.Equal(new[] { "AQMkADpfprojects" }, Rows(Path.Combine(Grt, "pf-2.sqlite"), "select ParentFolderId from ItemSync"));

            // The upgraded files must also be readable through CatalogAccess: two folders for the
            // first mailbox, and one item in the first folder.
            using (var catalog = CatalogAccess.NewCatalogAccess(Grt, Grt, Grt))
            {
                var user = catalog.GetAllMailboxFromCatalog().First();
                Assert.Equal(2, catalog.GetFoldersFromCatalog(user).Count());
                Assert.Single(catalog.GetFolderItemsFromCatalog(catalog.GetFoldersFromCatalog(user).First(), 0, 10).Items);
            }
        }

        public void Dispose()
        {
            // Pooled SQLite connections keep the files open; clearing the pools releases them so
            // the folder can be deleted.
            SQLiteConnection.ClearAllPools();
            try
            {
                Directory.Delete(Path.GetDirectoryName(_session), true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>A catalog of the first layout: all mailboxes in Catalog.sqlite, ids below their ranges, no Version.log.</summary>
        private static void WriteOldCatalog(string file)
        {
            using (var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = file }.ConnectionString))
            {
                connection.Open();
                // In this layout the public folder mailbox's folder ids carry the mailbox address
                // as a prefix, which the upgrade is expected to remove.
                Execute(connection,
                    "CREATE TABLE MailboxSync (UniqueId INTEGER PRIMARY KEY, FolderTree NVARCHAR, DisplayName NVARCHAR, Id NVARCHAR, MailAddress NVARCHAR, Name NVARCHAR, "
                    + "RootFolderId NVARCHAR, SyncStatus NVARCHAR, OtherProperties NVARCHAR, TotalItemCount INT NOT NULL, MailboxSize INTEGER NOT NULL)",
                    "CREATE TABLE FolderSync (UniqueId INTEGER PRIMARY KEY, ChildItemCount INT NOT NULL, DisplayName NVARCHAR NOT NULL, FolderId NVARCHAR, FolderType NVARCHAR, "
                    + "Location NVARCHAR, MailboxAddress NVARCHAR, ParentFolderId NVARCHAR NOT NULL, ChildFolderCount INT NOT NULL, SyncStatus NVARCHAR, ChangeKey NVARCHAR, "
                    + "MailboxId NVARCHAR, OtherProperties NVARCHAR, WellknowName NVARCHAR, TempColumn1 NVARCHAR, TempColumn2 NVARCHAR)",
                    "CREATE TABLE ItemSync (ItemId NVARCHAR, UniqueId INTEGER PRIMARY KEY, CreateTime DATETIME NOT NULL, DisplayName NVARCHAR, ItemClass NVARCHAR NOT NULL, "
                    + "Location NVARCHAR, ParentFolderId NVARCHAR NOT NULL, Size INT NOT NULL, ActualSize INT NOT NULL, SyncStatus NVARCHAR, ChangeKey NVARCHAR, "
                    + "OtherProperties NVARCHAR, IsRead BIT, MailboxAddress NVARCHAR, HasAttachment BIT, Sender NVARCHAR, Receiver NVARCHAR, SendTime DATETIME, "
                    + "ReceiveTime DATETIME, Important TINYINT, ShowColumn1 NVARCHAR, ShowColumn2 NVARCHAR, ShowColumn3 NVARCHAR, ShowColumn4 NVARCHAR, "
                    + "ShowColumn5 NVARCHAR, ShowColumn6 NVARCHAR, ShowColumn7 NVARCHAR, ShowColumn8 NVARCHAR)",
                    "INSERT INTO MailboxSync VALUES (1, '', 'Alice', 'user-1', 'alice@contoso.com', 'alice', 'AQMkADroot', '', '{\"MailboxType\":\"User\"}', 2, 100)",
                    "INSERT INTO MailboxSync VALUES (2, '', 'Public', 'pf-2', '" + PublicAddress + "', 'pf', '" + PublicAddress + "AQMkADpfroot', '', '{\"MailboxType\":\"PublicFolder\"}', 1, 50)",
                    "INSERT INTO FolderSync (UniqueId, ChildItemCount, DisplayName, FolderId, Location, MailboxAddress, ParentFolderId, ChildFolderCount, MailboxId) VALUES "
                    + "(1, 1, 'Inbox', 'AQMkADinbox', '\\Inbox', 'alice@contoso.com', 'AQMkADroot', 1, 'user-1'), "
                    + "(2, 1, 'Q1', 'AQMkADq1', '\\Inbox\\Q1', 'alice@contoso.com', 'AQMkADinbox', 0, 'user-1'), "
                    + "(3, 1, 'Projects', '" + PublicAddress + "AQMkADpfprojects', '\\Projects', '" + PublicAddress + "', '" + PublicAddress + "AQMkADpfroot', 0, 'pf-2')",
                    "INSERT INTO ItemSync (ItemId, UniqueId, CreateTime, DisplayName, ItemClass, Location, ParentFolderId, Size, ActualSize, MailboxAddress) VALUES "
                    + "('AAMkADwelcome', 1, '2024-02-01 08:00:00', 'Welcome', 'IPM.Note', 'Inbox\\Welcome', 'AQMkADinbox', 10, 10, 'alice@contoso.com'), "
                    + "('AAMkADnumbers', 2, '2024-02-20 16:45:00', 'Q1 numbers', 'IPM.Note', 'Inbox\\Q1\\Q1 numbers', 'AQMkADq1', 10, 10, 'alice@contoso.com'), "
                    + "('AAMkADmove', 3, '2024-02-10 12:00:00', 'Office move', 'IPM.Post', 'Projects\\Office move', '" + PublicAddress + "AQMkADpfprojects', 10, 10, '" + PublicAddress + "')");
            }
        }

        private static void Execute(SQLiteConnection connection, params string[] sqls)
        {
            foreach (string sql in sqls)
            {
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        private static List<string> Rows(string file, string sql)
        {
            var rows = new List<string>();
            using (var connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = file }.ConnectionString))
            {
                connection.Open();
                using (var reader = new SQLiteCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Columns are joined with "|"; a NULL becomes an empty string through
                        // Convert.ToString.
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))));
                    }
                }
            }
            return rows;
        }
    }
}
