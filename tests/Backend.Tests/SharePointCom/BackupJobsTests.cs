using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SharePointCom;
using Xunit;

namespace Backend.Tests.SharePointCom
{
    /// <summary>The backups of the agent through PellaraSharePoint: one site full then incremental, several sites.</summary>
    [Collection("IncrementPid")]
    public class BackupJobsTests : SharePointComStandIn
    {
        private const string TeamSiteId = "5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e01";
        private const string ProjectSiteId = "7c2e9b4a-1d36-4e8f-9a70-2b3c4d5e6f01";
        /// <summary>
        /// List catalogs are named List_&lt;list id&gt;_&lt;site id&gt;_Catalog.sqlite, so this
        /// file holds the Projects list of Team.
        /// </summary>
        private const string ProjectsListCatalog = "List_5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e20_" + TeamSiteId + "_Catalog.sqlite";

        [Fact]
        public void ASiteIsBackedUpFullThenIncrementallyWithItsChanges()
        {
            string session = Directory.CreateDirectory(Path.Combine(Work, "team")).FullName;

            // Passing true asks for a full backup, and an empty collection backs up the whole
            // site.
            Assert.Equal(0, Com.RunBackup(TeamUrl, Admin, AdminPassword, true, session, new SharePointObjectCollection()));

            Assert.True(File.Exists(Path.Combine(session, "Site_" + TeamSiteId + "_Catalog.sqlite")));
            // The Team site gives two web catalogs and four list catalogs.
            Assert.Equal(2, Directory.GetFiles(session, "Web_*_Catalog.sqlite").Length);
            Assert.Equal(4, Directory.GetFiles(session, "List_*_Catalog.sqlite").Length);
            Assert.True(File.Exists(Path.Combine(session, "Version.log")));
            Assert.Equal("Budget 2024\nApproved: 12500", File.ReadAllText(Path.Combine(session, "sites", "Team", "Shared Documents", "Plans", "budget_2.0.txt")).Trim());
            Assert.Equal(new[] { "Apollo", "Zephyr" }, ListItemTitles(Path.Combine(session, ProjectsListCatalog)));

            // a new item and a changed one in Projects
            string now = DateTime.UtcNow.AddSeconds(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
            JObject team = Site("Team");
            JArray projects = (JArray)team["rootWeb"]["lists"].First(l => (string)l["title"] == "Projects")["items"];
            // Modified is set one second past the current time so the incremental backup sees both
            // items as changed since the full one.
            projects.Add(new JObject { ["id"] = 3, ["created"] = now, ["modified"] = now, ["author"] = 7, ["editor"] = 7, ["values"] = new JObject { ["Title"] = "Hermes", ["Code"] = "HE-3" } });
            projects[0]["values"]["Title"] = "Apollo 2";
            projects[0]["modified"] = now;
            SaveSite("Team", team);

            Assert.Equal(0, Com.RunBackup(TeamUrl, Admin, AdminPassword, false, session, new SharePointObjectCollection()));

            // Ordered by Id: item 1 is changed in place, and the new item 3 comes last.
            Assert.Equal(new[] { "Apollo 2", "Zephyr", "Hermes" }, ListItemTitles(Path.Combine(session, ProjectsListCatalog)));
        }

        [Fact]
        public void ASelectedListIsBackedUpWithoutTheRestOfItsSite()
        {
            string session = Directory.CreateDirectory(Path.Combine(Work, "tasks")).FullName;
            var tree = BrowseForBackup(TeamUrl, out int browsed);

            // Only the Tasks list is picked, so its attachment is backed up and the library is
            // not.
            Assert.Equal(0, Com.RunBackup(TeamUrl, Admin, AdminPassword, true, session, Pick(tree, TeamUrl + "/Tasks")));

            Assert.Single(Directory.GetFiles(session, "List_*_Catalog.sqlite"));
            Assert.True(File.Exists(Path.Combine(session, "sites", "Team", "Lists", "Tasks", "Attachments", "1", "notes.txt")));
            Assert.False(Directory.Exists(Path.Combine(session, "sites", "Team", "Shared Documents")));
        }

        [Fact]
        public void ABackupWithAWrongPasswordFailsAndTellsTheAgent()
        {
            string session = Directory.CreateDirectory(Path.Combine(Work, "team")).FullName;

            // A wrong password gives -1, sends the agent a message naming the site url, and writes
            // no catalog.
            Assert.Equal(-1, Com.RunBackup(TeamUrl, Admin, WrongPassword, true, session, new SharePointObjectCollection()));

            Assert.Contains(Observer.Messages, m => m.Item2 == "MSG_Invalid_UserName_Password" && m.Item3 == TeamUrl);
            Assert.Empty(Directory.GetFiles(session, "*_Catalog.sqlite"));
        }

        [Fact]
        public void SeveralSitesAreBackedUpAndTheCatalogOfARemovedSiteIsDeleted()
        {
            string session = Directory.CreateDirectory(Path.Combine(Work, "sites")).FullName;

            Assert.Equal(0, Com.RunBackupMultipleSite(Admin, AdminPassword, true, session,
                Sites(SiteWith(TeamUrl, null), SiteWith(ProjectUrl, null)), false, new SharePointObjectCollection(), "PUBLIC"));

            // SitesInfo holds one key for each site url backed up.
            Assert.Equal(new[] { ProjectUrl, TeamUrl }, SitesInfo(session));
            Assert.True(File.Exists(Path.Combine(session, "Site_" + ProjectSiteId + "_Catalog.sqlite")));
            Assert.NotEmpty(Directory.GetFiles(session, "List_*_" + ProjectSiteId + "_Catalog.sqlite"));
            Assert.True(File.Exists(Path.Combine(session, "sites", "Project", "Shared Documents", "charter_1.0.txt")));

            // Project is deleted from the tenant; the next backup still lists it, and a url outside the tenant
            JObject project = Site("Project");
            project["deleted"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            SaveSite("Project", project);

            // The second run passes Project, now deleted, and a url of another tenant. Only Team
            // is kept, and the catalogs and files of Project are removed.
            Assert.Equal(0, Com.RunBackupMultipleSite(Admin, AdminPassword, false, session,
                Sites(SiteWith(TeamUrl, null), SiteWith(ProjectUrl, null), SiteWith("https://fabrikam.sharepoint.com/sites/Team", null)), false, new SharePointObjectCollection(), "PUBLIC"));

            Assert.Equal(new[] { TeamUrl }, SitesInfo(session));
            Assert.Empty(Directory.GetFiles(session, "*_" + ProjectSiteId + "_Catalog.sqlite"));
            Assert.False(Directory.Exists(Path.Combine(session, "sites", "Project")));
            Assert.True(File.Exists(Path.Combine(session, "Site_" + TeamSiteId + "_Catalog.sqlite")));
            // Project is still reported as started, and its message begins with its title and a
            // tab.
            Assert.Contains(Observer.Messages, m => m.Item2 == "BackupSiteStart" && m.Item3.StartsWith("Project\t"));
        }

        [Fact]
        public void ABackupThatLeavesOutASiteRemovedFromTheTenantSucceeds()
        {
            string session = Directory.CreateDirectory(Path.Combine(Work, "sites")).FullName;
            Assert.Equal(0, Com.RunBackupMultipleSite(Admin, AdminPassword, true, session,
                Sites(SiteWith(TeamUrl, null), SiteWith(ProjectUrl, null)), false, new SharePointObjectCollection(), "PUBLIC"));
            JObject project = Site("Project");
            project["deleted"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            SaveSite("Project", project);

            // Here Project is left out of the list as well as deleted, and its catalogs are still
            // removed.
            Assert.Equal(0, Com.RunBackupMultipleSite(Admin, AdminPassword, false, session,
                Sites(SiteWith(TeamUrl, null)), false, new SharePointObjectCollection(), "PUBLIC"));

            Assert.Empty(Directory.GetFiles(session, "*_" + ProjectSiteId + "_Catalog.sqlite"));
        }

        private static List<string> SitesInfo(string session)
        {
            // SitesInfo.xml is read as JSON. Its Sites object is keyed by url, and the keys are
            // sorted ordinally so their order is fixed.
            JObject info = JObject.Parse(File.ReadAllText(Path.Combine(session, "SitesInfo.xml")));
            return ((JObject)info["Sites"]).Properties().Select(p => p.Name).OrderBy(u => u, StringComparer.Ordinal).ToList();
        }

        private static List<string> ListItemTitles(string catalog)
        {
            var titles = new List<string>();
            using (var connection = new SQLiteConnection("Data Source=" + catalog))
            {
                connection.Open();
                // Titles come back in item id order, which the incremental check relies on.
                using (var command = new SQLiteCommand("SELECT DisplayName FROM ArcListItem ORDER BY Id", connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        titles.Add(reader.GetString(0));
                    }
                }
            }
            return titles;
        }
    }
}
