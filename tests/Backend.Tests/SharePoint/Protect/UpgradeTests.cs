using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Pellara.Office365.SharePoint.Protect.Upgrade;
using Xunit;

namespace Backend.Tests.SharePoint.Protect
{
    /// <summary>The catalog upgrade that RunBackup, the restores and the browse run first (ContextForUpgrade.Upgrade).</summary>
    [Collection("IncrementPid")]
    public class UpgradeTests : ProtectStandIn
    {
        /// <summary>
        /// Only these tables count in Tables, so the other tables in a catalog never change the
        /// expected lists.
        /// </summary>
        private static readonly string[] NewTables = { "ArcListItemDisk", "ArcListItemFileDisk", "ArcListItemAttachmentDisk", "ArcListDisk", "ArcWebDisk", "ArcSiteProperties", "ArcO365GroupInfo" };

        private static string[] Tables(string catalog)
        {
            return Column(catalog, "select name from sqlite_master where type = 'table'").Intersect(NewTables).OrderBy(t => t).ToArray();
        }

        [Fact]
        public void ACatalogOfVersion7GetsTheDiskTablesAndTheTablesOfVersion8()
        {
            RunBackup(true);
            // Dropping the newer tables from every catalog and writing 7.0 into Version.log leaves
            // the backup as a version 7 catalog.
            foreach (string catalog in Directory.GetFiles(BackupFolder, "*.sqlite"))
            {
                foreach (string table in NewTables)
                {
                    Execute(catalog, "drop table if exists " + table);
                }
            }
            // BinaryWriter writes each string with a length prefix: the version first, then its
            // description.
            using (var writer = new BinaryWriter(File.Create(Path.Combine(BackupFolder, "Version.log")), Encoding.UTF8))
            {
                writer.Write("7.0");
                writer.Write("the first version for sharepoint database");
            }
            // With this file gone, the upgrade has to mark item 3 as incomplete.
            File.Delete(BackupFile("sites/Team/Shared Documents/readme_1.0.txt"));

            NewJob();
            Assert.True(ContextForUpgrade.Upgrade(BackupFolder, true));
            // Closes the pooled connections the upgrade left open before the catalogs are queried.
            SQLiteConnection.ClearAllPools();

            Assert.Equal(new[] { "ArcO365GroupInfo", "ArcSiteProperties", "ArcWebDisk" }, Tables(SiteCatalog));
            Assert.Equal(new[] { "ArcListDisk" }, Tables(WebCatalog(TeamWebId)));
            string documents = ListCatalog(DocumentsId);
            Assert.Equal(new[] { "ArcListItemAttachmentDisk", "ArcListItemDisk", "ArcListItemFileDisk" }, Tables(documents));
            // Each row reads ListItemId:Id:FileVersionLable:LocalPath, ordered by item and then by
            // Id.
            Assert.Equal(new[] { "2:0:2.0:sites/Team/Shared Documents/Plans/budget_2.0.txt", "2:512:1.0:sites/Team/Shared Documents/Plans/budget_1.0.txt", "3:0:1.0:sites/Team/Shared Documents/readme_1.0.txt" },
                Column(documents, "select ListItemId || ':' || Id || ':' || FileVersionLable || ':' || LocalPath from ArcListItemFileDisk order by ListItemId, Id"));
            // the item whose file is missing is backed up again by the next backup
            Assert.Equal(new[] { "3" }, Column(documents, "select ListItemId from ArcListItemIncomplete"));
            Assert.Equal("notes.txt", Column(ListCatalog(TasksId), "select FileName from ArcListItemAttachmentDisk").Single());

            // After the upgrade, Version.log must carry version 8.0.
            DbVersion.InitDbVersion();
            Assert.Equal(DbVersion.Version8_0.DatabaseVersion, DbVersion.GetDbVersionFromFile(Path.Combine(BackupFolder, "Version.log")).DatabaseVersion);
        }
    }
}
