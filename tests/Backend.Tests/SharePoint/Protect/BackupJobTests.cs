using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pellara.Office365.SharePoint.Protect.Backup;
using Xunit;

namespace Backend.Tests.SharePoint.Protect
{
    /// <summary>The change-token backup (B) of the Team site, full and incremental, as RunBackup starts it.</summary>
    [Collection("IncrementPid")]
    public class BackupJobTests : ProtectStandIn
    {
        /// <summary>
        /// Reads the Title from the FieldValues JSON array of a Tasks item; Single fails if the
        /// item has no row or more than one.
        /// </summary>
        private string TasksTitle(int id)
        {
            string values = Column(ListCatalog(TasksId), "select FieldValues from ArcListItemData where ListItemId = " + id).Single();
            return (string)JArray.Parse(values).First(v => (string)v["FieldKey"] == "Title")["FieldValue"];
        }

        /// <summary>
        /// Tests compare this before and after a backup to tell which item rows were written again.
        /// </summary>
        private string ModifiedTime(System.Guid listId, int itemId)
        {
            return Column(ListCatalog(listId), "select ModifiedTime from ArcListItemDisk where ListItemId = " + itemId).Single();
        }

        [Fact]
        public void AFullBackupKeepsTheSiteInItsCatalogsAndDownloadsTheFiles()
        {
            // readme.txt gets two earlier versions: six files to download, more than the five after which the test switch EnableCanceleJob cancels a job
            ChangeTeam(site =>
            {
                var readme = (JObject)Item(site, "Documents", 3)["file"];
                // Single-quoted JSON, which Newtonsoft accepts; version contents are Base64, as
                // the site file holds them.
                readme["versions"] = JArray.Parse("[ { 'label': '1.0', 'created': '2024-01-13T11:00:00Z', 'createdBy': 7, 'content': '" + Base64("Readme one") + "' }, { 'label': '2.0', 'created': '2024-01-14T11:00:00Z', 'createdBy': 7, 'content': '" + Base64("Readme two") + "' } ]");
                // The current version is 3.0, after the two earlier versions above.
                readme["uiVersionLabel"] = "3.0";
            });

            Assert.Equal(BackupResult.Success, RunBackup(true));

            Assert.Equal(new[] { "Engineering", "Team" }, Column(SiteCatalog, "select Title from ArcWeb order by Title"));
            Assert.StartsWith("1;1;" + TeamSiteId, Column(SiteCatalog, "select ChangeToken from ArcSiteInfo").Single());
            Assert.Equal(new[] { "Documents", "Projects", "Tasks" }, Column(WebCatalog(TeamWebId), "select Title from ArcList order by Title"));

            string tasks = ListCatalog(TasksId);
            // A subset check: the catalog may hold more fields than these six.
            Assert.Subset(Column(tasks, "select InternalName from ArcField").ToHashSet(), new[] { "Title", "Project", "AssignedTo", "DueDate", "Priority", "Done" }.ToHashSet());
            Assert.Equal(new[] { "All Items", "Open Tasks" }, Column(tasks, "select Title from ArcView order by Title"));
            Assert.Contains("Item", Column(tasks, "select Name from ArcContentType"));
            Assert.Equal(new[] { "1", "2", "3" }, Column(tasks, "select Id from ArcListItem order by Id"));
            Assert.Equal("Design review", TasksTitle(2));
            Assert.Equal("notes.txt", Column(tasks, "select FileName from ArcAttachment where ListItemId = 1").Single());

            string documents = ListCatalog(DocumentsId);
            Assert.Equal(new[] { "budget.txt", "readme.txt" }, Column(documents, "select Name from ArcFile order by Name"));
            // Only the earlier version 1.0 of budget.txt is a version row; its current 2.0 is
            // downloaded as a file as well.
            Assert.Equal("1.0", Column(documents, "select VersionLabel from ArcFileVersion where ListItemId = 2").Single());
            Assert.Equal("Budget 2024\nDraft: 10000\n", File.ReadAllText(BackupFile("sites/Team/Shared Documents/Plans/budget_1.0.txt")));
            Assert.Equal("Budget 2024\nApproved: 12500\n", File.ReadAllText(BackupFile("sites/Team/Shared Documents/Plans/budget_2.0.txt")));
            Assert.Equal("Readme two", File.ReadAllText(BackupFile("sites/Team/Shared Documents/readme_2.0.txt")));
            // The current version is downloaded under its own label too; only its existence is
            // checked.
            Assert.True(File.Exists(BackupFile("sites/Team/Shared Documents/readme_3.0.txt")));
            Assert.True(File.Exists(BackupFile("sites/Team/Lists/Tasks/Attachments/1/notes.txt")));
        }

        [Fact]
        public void AnIncrementalBackupFetchesOnlyTheChanges()
        {
            // A full backup first: the incremental run starts from this session and its change
            // tokens.
            RunBackup(true);
            // Read before the site changes, to show below that untouched items are not written
            // again.
            string unchangedTask = ModifiedTime(TasksId, 1);
            string unchangedFile = ModifiedTime(DocumentsId, 3);
            string now = "2025-06-01T10:00:00Z";
            ChangeTeam(site =>
            {
                var edited = Item(site, "Tasks", 2);
                edited["values"]["Title"] = "Design review (moved)";
                edited["modified"] = now;
                Items(site, "Tasks").Add(JObject.Parse("{ 'id': 4, 'created': '" + now + "', 'modified': '" + now + "', 'author': 7, 'editor': 7, 'values': { 'Title': 'Retrospective' } }"));
                // The deleted item keeps its row in the catalog, with IsDeleted set.
                Item(site, "Projects", 2)["deleted"] = now;
                var budget = Item(site, "Documents", 2);
                var file = (JObject)budget["file"];
                ((JArray)file["versions"]).Add(new JObject { ["label"] = "2.0", ["created"] = "2024-02-01T10:00:00Z", ["createdBy"] = 7, ["content"] = file["content"] });
                // The old current content is now version 2.0, and the new content is the current
                // 3.0.
                file["uiVersionLabel"] = "3.0";
                file["content"] = Base64("Budget 2024\nRevised: 13000\n");
                budget["modified"] = now;
            });

            // the versions 1.0 and 2.0 are in the session already: they are not downloaded again
            var keptVersions = new[] { "budget_1.0.txt", "budget_2.0.txt" }.Select(f => BackupFile("sites/Team/Shared Documents/Plans/" + f)).ToList();
            // A date no backup would write, so any rewrite of these files shows.
            var longAgo = new System.DateTime(2001, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            keptVersions.ForEach(f => File.SetLastWriteTimeUtc(f, longAgo));

            Assert.Equal(BackupResult.Success, RunBackup(false));

            Assert.All(keptVersions, f => Assert.Equal(longAgo, File.GetLastWriteTimeUtc(f)));
            Assert.Equal("Design review (moved)", TasksTitle(2));
            Assert.Equal("Retrospective", TasksTitle(4));
            Assert.Equal(unchangedTask, ModifiedTime(TasksId, 1));
            Assert.Equal(unchangedFile, ModifiedTime(DocumentsId, 3));
            Assert.Equal("True", Column(ListCatalog(ProjectsId), "select IsDeleted from ArcListItemDisk where ListItemId = 2").Single());
            // Still only two version rows: the new current 3.0 is kept as budget_3.0.txt.
            Assert.Equal(new[] { "1.0", "2.0" }, Column(ListCatalog(DocumentsId), "select VersionLabel from ArcFileVersion where ListItemId = 2 order by VersionLabel"));
            Assert.Equal("Budget 2024\nRevised: 13000\n", File.ReadAllText(BackupFile("sites/Team/Shared Documents/Plans/budget_3.0.txt")));
        }

        [Fact]
        public void ABrokenChangeTokenFallsBackToAFullBackupOfItsList()
        {
            RunBackup(true);
            ChangeTeam(site =>
            {
                Item(site, "Tasks", 2)["values"]["Title"] = "Design review (moved)";
                Item(site, "Tasks", 2)["modified"] = "2025-06-01T10:00:00Z";
            });
            // Only the Tasks list's stored token is broken; the other lists keep theirs.
            Execute(ListCatalog(TasksId), "update ArcListChangeToken set StringValue = '1;3;broken'");
            var before = new[] { 1, 2, 3 }.Select(id => ModifiedTime(TasksId, id)).ToList();

            Assert.Equal(BackupResult.Success, RunBackup(false));

            Assert.Equal("Design review (moved)", TasksTitle(2));
            // Every Tasks item is written again, even the untouched ones, because the whole list
            // was backed up again.
            Assert.All(new[] { 1, 2, 3 }, id => Assert.NotEqual(before[id - 1], ModifiedTime(TasksId, id)));
            // A new token for the list replaces the broken one.
            Assert.StartsWith("1;3;" + TasksId, Column(ListCatalog(TasksId), "select StringValue from ArcListChangeToken").Single());
        }

        [Fact]
        public void ABackupWithoutTenantAdminRightsKeepsTheSite()
        {
            // the site properties come from the tenant admin site, which only a tenant admin may open
            string tenant = Path.Combine(Root, "tenant.json");
            // Text replacement: this depends on the exact spacing of "isAdmin" in tenant.json.
            File.WriteAllText(tenant, File.ReadAllText(tenant).Replace("\"isAdmin\": true", "\"isAdmin\": false"));

            Assert.Equal(BackupResult.Success, RunBackup(true));
            Assert.Equal(new[] { "Engineering", "Team" }, Column(SiteCatalog, "select Title from ArcWeb order by Title"));
        }
    }
}
