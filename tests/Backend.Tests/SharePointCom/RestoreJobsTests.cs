using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pellara.Office365.SharePoint.Model;
using SharePointCom;
using Xunit;

namespace Backend.Tests.SharePointCom
{
    /// <summary>The restores of the agent through PellaraSharePoint, from a backup made first: browse, to disk, to the original site, to a new site.</summary>
    [Collection("IncrementPid")]
    public class RestoreJobsTests : SharePointComStandIn
    {
        /// <summary>
        /// What BeginBrowseForRestore returns for a wrong password; the other refused jobs in these
        /// tests return -1 instead.
        /// </summary>
        private const int InvalidUserPsw = -2147422207;

        [Fact]
        public void BrowseForRestoreShowsTheBackedUpTreeDownToTheItems()
        {
            string session = BackupTeam();
            SharePointObject root;

            Assert.Equal(0, Com.BeginBrowseForRestore(TeamUrl, Admin, AdminPassword, out root));
            var tree = BrowseForRestore(session);

            Assert.Equal("Team", root.Title);
            foreach (string url in new[] { "/Engineering/Issues", "/Documents/Plans/budget.txt", "/Documents/readme.txt", "/Projects/Apollo", "/Projects/Zephyr", "/Tasks" })
            {
                Assert.True(tree.ContainsKey(TeamUrl + url), url);
            }
            Assert.Equal(DisplayItemType.RootSite.GetTypeString(), tree[TeamUrl].Type);
            Assert.Equal(DisplayItemType.Folder.GetTypeString(), tree[TeamUrl + "/Documents/Plans"].Type);
            SharePointObject budget = tree[TeamUrl + "/Documents/Plans/budget.txt"];
            // A file shows as Other in the tree, which is why Walk stops there, but its restore
            // url still gives File.
            Assert.Equal(DisplayItemType.Other.GetTypeString(), budget.Type);
            Assert.Equal((int)SPItemType.File, (int)budget.GetUrl_RB().Type);
            // The parents run from the top down: web, list, folder. The first one carries the site
            // collection url.
            Assert.Equal(new[] { (int)SPItemType.Web, (int)SPItemType.List, (int)SPItemType.Folder }, budget.GetParentSiteUrl_RB().Select(p => (int)p.Type));
            Assert.Equal(TeamUrl, budget.GetParentSiteUrl_RB()[0].RootUrl);
        }

        [Fact]
        public void BrowseForRestoreWithAWrongPasswordReturnsInvalidUserOrPassword()
        {
            SharePointObject root;
            Assert.Equal(InvalidUserPsw, Com.BeginBrowseForRestore(TeamUrl, Admin, WrongPassword, out root));
        }

        [Fact]
        public void RestoreToDiskWritesTheSelectedFilesOfOneSiteOrOfSeveral()
        {
            string session = BackupSites();
            var tree = BrowseForRestore(session);
            string single = Directory.CreateDirectory(Path.Combine(Work, "disk")).FullName;
            string multi = Directory.CreateDirectory(Path.Combine(Work, "disk-multi")).FullName;

            Assert.Equal(0, Com.RunRestoreToDisk(session, single, Options, Pick(tree, TeamUrl + "/Documents")));
            // The multi-site restore takes only readme from Team but the whole Documents library
            // from Project.
            Assert.Equal(0, Com.RunRestoreToDiskMultiSite(session, multi, Options,
                Sites(SiteWith(TeamUrl, Pick(tree, TeamUrl + "/Documents/readme.txt")), SiteWith(ProjectUrl, Pick(tree, ProjectUrl + "/Documents")))));

            // Each restore to disk creates exactly one Restore_ folder.
            string restored = Directory.GetDirectories(single, "Restore_*").Single();
            // Options asks for all versions, so each version becomes its own file named with its
            // label.
            Assert.Equal("Budget 2024\nDraft: 10000", File.ReadAllText(Path.Combine(restored, "sites", "Team", "Documents", "Plans", "budget_1.0.txt")).Trim());
            Assert.True(File.Exists(Path.Combine(restored, "sites", "Team", "Documents", "Plans", "budget_2.0.txt")));
            Assert.True(File.Exists(Path.Combine(restored, "sites", "Team", "Documents", "readme_1.0.txt")));
            string restoredMulti = Directory.GetDirectories(multi, "Restore_*").Single();
            // Across both sites only readme's single version and charter come back.
            Assert.Equal(new[] { "charter_1.0.txt", "readme_1.0.txt" },
                Directory.GetFiles(restoredMulti, "*", SearchOption.AllDirectories).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void RestoreToDiskOfAnEmptySelectionFails()
        {
            string session = BackupTeam();
            string folder = Directory.CreateDirectory(Path.Combine(Work, "disk")).FullName;

            Assert.Equal(-1, Com.RunRestoreToDisk(session, folder, Options, new SharePointObjectCollection()));

            // Not even a Restore_ folder is created for an empty selection.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void RestoreToTheOriginalSiteBringsBackADeletedFileAndASiteThatNoLongerExists()
        {
            string session = BackupSites();
            var tree = BrowseForRestore(session);
            DeleteReadme();

            Assert.Equal(0, Com.RunRestoreToOriginal(TeamUrl, Admin, AdminPassword, session, Options, Pick(tree, TeamUrl + "/Documents/readme.txt")));
            Assert.Contains(Documents(Site("Team")), i => (string)i["name"] == "readme.txt" && IsLive(i));

            File.Delete(Path.Combine(Root, "sharepoint", "Project.json"));
            Assert.Equal(0, Com.RunRestoreToOriginalMultiSite(Admin, AdminPassword, session, Options,
                Sites(SiteWith(ProjectUrl, Pick(tree, ProjectUrl + "/Documents")))));

            JObject project = Site("Project");
            Assert.Equal(ProjectUrl, (string)project["url"]);
            Assert.Contains(Documents(project), i => (string)i["name"] == "charter.txt");
        }

        [Fact]
        public void RestoreToTheOriginalSiteBringsBackADeletedLibraryWithItsFiles()
        {
            string session = BackupTeam();
            var tree = BrowseForRestore(session);
            JObject team = Site("Team");
            // The library is marked deleted rather than removed from the file.
            team["rootWeb"]["lists"].First(l => (string)l["title"] == "Documents")["deleted"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            SaveSite("Team", team);

            Assert.Equal(0, Com.RunRestoreToOriginal(TeamUrl, Admin, AdminPassword, session, Options, Pick(tree, TeamUrl + "/Documents")));

            // Exactly one live Documents library must exist after the restore; the deleted entry
            // may remain beside it.
            JToken library = Site("Team")["rootWeb"]["lists"].Single(l => (string)l["title"] == "Documents" && IsLive(l));
            var files = library["items"].Where(i => (string)i["type"] == "File").ToList();
            Assert.Equal(new[] { "budget.txt", "readme.txt" }, files.Select(i => (string)i["name"]).OrderBy(n => n, StringComparer.Ordinal));
            // The restored budget must be at its latest backed-up version.
            Assert.Equal("2.0", (string)files.Single(i => (string)i["name"] == "budget.txt")["file"]["uiVersionLabel"]);
        }

        [Fact]
        public void RestoreToTheOriginalSiteWithAWrongPasswordFails()
        {
            string session = BackupTeam();
            var tree = BrowseForRestore(session);
            DeleteReadme();

            Assert.Equal(-1, Com.RunRestoreToOriginal(TeamUrl, Admin, WrongPassword, session, Options, Pick(tree, TeamUrl + "/Documents/readme.txt")));

            // After the refused restore, readme stays in the recycle bin.
            Assert.DoesNotContain(Documents(Site("Team")), i => (string)i["name"] == "readme.txt" && IsLive(i));
        }

        [Fact]
        public void RestoreToANewSiteCreatesTheBackedUpSite()
        {
            string session = BackupSites();
            var tree = BrowseForRestore(session);
            File.Delete(Path.Combine(Root, "sharepoint", "Project.json"));

            Assert.Equal(0, Com.RunRestoreToNewSite(ProjectUrl, Admin, AdminPassword, session, Options, Pick(tree, ProjectUrl + "/Documents")));

            JObject project = Site("Project");
            Assert.Equal(ProjectUrl, (string)project["url"]);
            Assert.Equal("Project", (string)project["rootWeb"]["title"]);
        }

        [Fact]
        public void RestoreToANewSiteWithAWrongPasswordFails()
        {
            string session = BackupSites();
            var tree = BrowseForRestore(session);
            File.Delete(Path.Combine(Root, "sharepoint", "Project.json"));

            Assert.Equal(-1, Com.RunRestoreToNewSite(ProjectUrl, Admin, WrongPassword, session, Options, Pick(tree, ProjectUrl + "/Documents")));

            // A refused new-site restore creates no site file.
            Assert.False(File.Exists(Path.Combine(Root, "sharepoint", "Project.json")));
        }

        private string BackupTeam()
        {
            string session = Directory.CreateDirectory(Path.Combine(Work, "team")).FullName;
            Assert.Equal(0, Com.RunBackup(TeamUrl, Admin, AdminPassword, true, session, new SharePointObjectCollection()));
            return session;
        }

        private string BackupSites()
        {
            string session = Directory.CreateDirectory(Path.Combine(Work, "sites")).FullName;
            Assert.Equal(0, Com.RunBackupMultipleSite(Admin, AdminPassword, true, session,
                Sites(SiteWith(TeamUrl, null), SiteWith(ProjectUrl, null)), false, new SharePointObjectCollection(), "PUBLIC"));
            return session;
        }
    }
}
