using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Protect;
using Pellara.Office365.SharePoint.Protect.Restore;
using Pellara.Office365.SharePoint.Protect.Upgrade;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using Xunit;

namespace Backend.Tests.SharePoint.Protect
{
    /// <summary>
    /// Restore to SharePoint (RestoreWorkFlowEx, as RunRestoreToOriginal and RunRestoreToNewSite start it) from a full backup of the
    /// Team site, into the stand-in tenant.
    /// </summary>
    [Collection("IncrementPid")]
    public class RestoreToSharePointTests : ProtectStandIn
    {
        /// <summary>
        /// Each restore starts a new job, upgrades the backup catalog and opens both connection
        /// pools before the workflow is built. The selection always holds the one item given.
        /// </summary>
        private RestoreWorkFlowEx NewRestore(SelectItemForUrl item, string options)
        {
            NewJob();
            ContextForUpgrade.Upgrade(BackupFolder, true);
            SharePointContextPoolForThread.NewSharePointPool(Admin, AdminPassword);
            SharePointContextPool.NewSharePointPool((UriEx)TeamUrl, Admin, AdminPassword);
            return new RestoreWorkFlowEx(Admin, AdminPassword, BackupFolder, RestoreOption.GetFromString(options),
                new SelectedItemInUrlCollection { Items = new List<SelectItemForUrl> { item } });
        }

        /// <summary>
        /// A restore passes only when the job status ends at 0.
        /// </summary>
        private void Restore(SelectItemForUrl item, string options)
        {
            var restore = NewRestore(item, options);
            restore.Restore();
            Assert.Equal(0, restore.getJobStatus());
        }

        private JObject Team()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Root, "sharepoint", "Team.json")));
        }

        /// <summary>
        /// Matches the title itself or the title followed by an underscore. "Tasks" matches
        /// "Tasks_1" but not "Tasks2", and never the "Restore_Tasks_..." copies.
        /// </summary>
        private static IEnumerable<JObject> Lists(JObject site, string titlePrefix)
        {
            return site["rootWeb"]["lists"].Cast<JObject>().Where(l => (string)l["title"] == titlePrefix || ((string)l["title"]).StartsWith(titlePrefix + "_"));
        }

        /// <summary>
        /// An item is live when "deleted" is missing or JSON null; a timestamp there marks it
        /// deleted.
        /// </summary>
        private static List<JObject> Live(JObject list)
        {
            return list["items"].Cast<JObject>().Where(i => i["deleted"] == null || i["deleted"].Type == JTokenType.Null).ToList();
        }

        private static string Content(JObject item)
        {
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)item["file"]["content"]));
        }

        [Fact]
        public void EachConflictOptionRestoresTheListsAndItemsOfTheBackup()
        {
            // The steps below share one site, so each restore sees the lists and items that the
            // earlier restores left.
            RunBackup(true);
            ChangeTeam(site =>
            {
                Item(site, "Documents", 2)["deleted"] = "2025-06-01T10:00:00Z";
                Item(site, "Documents", 3)["file"]["content"] = Base64("changed\n");
                Item(site, "Tasks", 1)["values"]["Title"] = "Kickoff (edited)";
                Item(site, "Tasks", 3)["deleted"] = "2025-06-01T10:00:00Z";
            });

            // skip: the deleted file comes back (latest version only), the changed one stays as it is
            Restore(ListSelection(DocumentsId), "ConflictOption:skip\nRestoreVersion:latest");
            // The skip restore brings back only what was deleted, so the file changed after the
            // backup keeps its new content.
            var documents = Live(Lists(Team(), "Documents").Single());
            Assert.Equal("Budget 2024\nApproved: 12500\n", Content(documents.Single(i => (string)i["name"] == "budget.txt")));
            Assert.Equal("changed\n", Content(documents.Single(i => (string)i["name"] == "readme.txt")));

            // append (a list that is not a library): a new list beside it, with the views, items, field values and attachments
            Restore(ListSelection(TasksId), "ConflictOption:append\nRestoreVersion:all");
            var copy = Team()["rootWeb"]["lists"].Cast<JObject>().Single(l => ((string)l["title"]).StartsWith("Restore_Tasks_"));
            Assert.Equal(new[] { "All Items", "Open Tasks" }, copy["views"].Select(v => (string)v["title"]).OrderBy(t => t));
            var items = Live(copy);
            Assert.Equal(new[] { "Design review", "Kickoff", "Release" }, items.Select(i => (string)i["values"]["Title"]).OrderBy(t => t));
            var kickoff = items.Single(i => (string)i["values"]["Title"] == "Kickoff");
            Assert.Equal("High", (string)kickoff["values"]["Priority"]);
            Assert.Equal("notes.txt", (string)kickoff["attachments"].Single()["fileName"]);

            // overwrite: the list is replaced by the one of the backup, under its own name
            Restore(ListSelection(TasksId), "ConflictOption:replace\nRestoreVersion:all");
            // After the earlier append and this replace, more than one list may match "Tasks".
            // Exactly one must be left undeleted, and it must hold the three backed-up items.
            var tasks = Lists(Team(), "Tasks").Where(l => l["deleted"] == null || l["deleted"].Type == JTokenType.Null).Single();
            Assert.Equal(new[] { "Design review", "Kickoff", "Release" }, Live(tasks).Select(i => (string)i["values"]["Title"]).OrderBy(t => t));

            // new name: a copy of the library with every version of its files
            Restore(ListSelection(DocumentsId), "ConflictOption:append\nRestoreVersion:all\nRestoreWithNewName:true");
            var library = Team()["rootWeb"]["lists"].Cast<JObject>().Single(l => ((string)l["title"]).StartsWith("Restore_Documents_"));
            var budget = Live(library).Single(i => (string)i["name"] == "budget.txt");
            Assert.Equal("Budget 2024\nApproved: 12500\n", Content(budget));
            Assert.Equal(new[] { "1.0" }, budget["file"]["versions"].Select(v => (string)v["label"]));
        }

        [Fact]
        public void ANewSiteIsTheDeletedSiteRestoredOrASiteCreatedFromTheCatalog()
        {
            RunBackup(true);
            ChangeTeam(site => site["deleted"] = "2025-06-01T10:00:00Z");

            // The site marked deleted comes back with its deleted mark cleared and its three
            // lists.
            Assert.Equal(0, NewRestore(WebSelection(), "ConflictOption:append").CreateNewSite(TeamUrl, Admin, AdminPassword));
            var restored = Team();
            Assert.True(restored["deleted"] == null || restored["deleted"].Type == JTokenType.Null);
            Assert.Equal(3, restored["rootWeb"]["lists"].Count());

            // With the site file gone, the site no longer exists, so CreateNewSite has to build
            // it, and the new site gets the template STS#3.
            File.Delete(Path.Combine(Root, "sharepoint", "Team.json"));
            Assert.Equal(0, NewRestore(WebSelection(), "ConflictOption:append").CreateNewSite(TeamUrl, Admin, AdminPassword));
            Assert.Equal("STS#3", (string)Team()["template"]);

            // The empty new site is then filled by a restore of the whole web.
            Restore(WebSelection(), "ConflictOption:append\nRestoreVersion:all");
            var lists = Team()["rootWeb"]["lists"].Cast<JObject>().ToList();
            Assert.Equal(new[] { "budget.txt", "readme.txt" }, Live(lists.Single(l => (string)l["title"] == "Documents")).Where(i => (string)i["type"] == "File").Select(i => (string)i["name"]).OrderBy(n => n));
            // the lists the new site does not have are created under their own titles
            Assert.Equal(new[] { "Kickoff", "Design review", "Release" }, Live(lists.Single(l => (string)l["title"] == "Tasks")).Select(i => (string)i["values"]["Title"]));
        }

        [Fact]
        public void AFileWithTheMinorVersionsOneAndTenIsRestored()
        {
            GiveReadmeTheMinorVersionsOneAndTen();
            RunBackup(true);
            ChangeTeam(site => Item(site, "Documents", 3)["deleted"] = "2025-06-01T10:00:00Z");

            // Both backed-up versions of readme.txt must come back, not just one.
            Restore(ListSelection(DocumentsId), "ConflictOption:skip\nRestoreVersion:all");
            var readmeRestored = Live(Lists(Team(), "Documents").Single()).Single(i => (string)i["name"] == "readme.txt");
            Assert.Equal(2, readmeRestored["file"]["versions"].Count());
        }
    }
}
