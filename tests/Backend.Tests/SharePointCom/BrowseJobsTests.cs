using System;
using System.IO;
using System.Linq;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using SharePointCom;
using Xunit;

namespace Backend.Tests.SharePointCom
{
    /// <summary>The browse jobs of the agent through PellaraSharePoint: a site's tree, the tenant's sites, the access check.</summary>
    [Collection("IncrementPid")]
    public class BrowseJobsTests : SharePointComStandIn
    {
        /// <summary>
        /// This is the result BeginBrowseForBackup gives for a wrong user name or password.
        /// </summary>
        private const int InvalidUserPsw = -2147422207;

        [Fact]
        public void BrowseForBackupListsTheSubSitesAndListsOfEverySite()
        {
            int result;
            var tree = BrowseForBackup(TeamUrl, out result);

            Assert.Equal(0, result);
            // Keys are urls built from titles. The library titled Documents is keyed /Documents,
            // while its own url, checked below, is Shared Documents.
            Assert.Equal(new[] { TeamUrl, TeamUrl + "/Documents", TeamUrl + "/Engineering", TeamUrl + "/Engineering/Issues", TeamUrl + "/Projects", TeamUrl + "/Tasks" },
                tree.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Equal(DisplayItemType.RootSite.GetTypeString(), tree[TeamUrl].Type);
            Assert.Equal(DisplayItemType.SubSite.GetTypeString(), tree[TeamUrl + "/Engineering"].Type);
            Assert.Equal(DisplayItemType.DocLib.GetTypeString(), tree[TeamUrl + "/Documents"].Type);
            // A list that is not a library shows as a folder.
            Assert.Equal(DisplayItemType.Folder.GetTypeString(), tree[TeamUrl + "/Tasks"].Type);
            // The node's Url holds a serialized UrlAndGuid rather than a plain address.
            UrlAndGuid documents = UrlAndGuid.Deserialize(tree[TeamUrl + "/Documents"].Url);
            Assert.Equal((int)SPItemType.List, (int)documents.Type);
            Assert.Equal(TeamUrl, documents.RootUrl);
            Assert.Equal("Shared Documents", documents.CurrentUrl);
            string rootSite;
            // GetUrl gives the sub-site's id and the url of its root site.
            Assert.Equal(new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e40"), tree[TeamUrl + "/Engineering"].GetUrl(out rootSite));
            Assert.Equal(TeamUrl, rootSite);
        }

        [Fact]
        public void BrowseForBackupWithAWrongPasswordReturnsInvalidUserOrPassword()
        {
            SharePointObject root;
            Assert.Equal(InvalidUserPsw, Com.BeginBrowseForBackup(TeamUrl, Admin, WrongPassword, out root));
            // Ending the browse still returns 0 after a failed start.
            Assert.Equal(0, Com.EndBrowseForBackup(TeamUrl));
        }

        [Fact]
        public void TenantDiscoveryListsTheSitesOfTheTypeButTheExcludedOnes()
        {
            // a site whose address matches the setting ExcludeSitesWithPattern (/sites/contenttypehub)
            File.WriteAllText(Path.Combine(Root, "sharepoint", "contenttypehub.json"),
                "{ \"url\": \"" + Tenant + "/sites/contenttypehub\", \"template\": \"STS#0\", \"owner\": \"" + Admin + "\", " +
                "\"rootWeb\": { \"title\": \"Content Type Hub\", \"serverRelativeUrl\": \"/sites/contenttypehub\", \"webTemplate\": \"STS\" } }");
            // The hub is written as a site file of the tenant so the exclusion setting has
            // something to leave out.
            ISharePointObjectCollection all, publicSites, notExcluded;

            // ALL with an empty collection lists every live site, and PUBLIC leaves out the
            // personal site. A collection given to the call leaves out its sites, here Project.
            // Null and an empty collection are both accepted.
            Assert.Equal(0, Com.AutoProtectBrowseForBackupMultipleSite(Admin, AdminPassword, "ALL", out all, new SharePointObjectCollection()));
            Assert.Equal(0, Com.AutoProtectBrowseForBackupMultipleSite(Admin, AdminPassword, "PUBLIC", out publicSites, null));
            Assert.Equal(0, Com.AutoProtectBrowseForBackupMultipleSite(Admin, AdminPassword, "ALL", out notExcluded,
                Collection(new[] { new SharePointObject { Url = ProjectUrl, SiteUrlType = "ALL" } })));

            // the deleted Archive site and the hub are never listed
            Assert.Equal(new[] { AliceUrl, ProjectUrl, TeamUrl }, Items(all).Select(s => s.Url).OrderBy(u => u, StringComparer.Ordinal));
            Assert.Equal(new[] { ProjectUrl, TeamUrl }, Items(publicSites).Select(s => s.Url).OrderBy(u => u, StringComparer.Ordinal));
            Assert.Equal(new[] { AliceUrl, TeamUrl }, Items(notExcluded).Select(s => s.Url).OrderBy(u => u, StringComparer.Ordinal));
        }

        [Fact]
        public void TenantBrowseListsTheSitesOfTheSiteType()
        {
            ISharePointObjectCollection all, personal;

            Assert.Equal(0, Com.BeginBrowseForBackupMultipleSite(Admin, AdminPassword, out all, "ALL"));
            Assert.Equal(0, Com.BeginBrowseForBackupMultipleSite(Admin, AdminPassword, out personal, "PERSONAL"));

            // The titles are compared unsorted, so the order returned is part of what is checked.
            Assert.Equal(new[] { "Alice Wood", "Project", "Team" }, Items(all).Select(s => s.Title));
            Assert.Equal(new[] { "ALL" }, Items(all).Select(s => s.SiteUrlType).Distinct());
            Assert.Equal(new[] { AliceUrl }, Items(personal).Select(s => s.Url));
        }

        [Fact]
        public void TenantDiscoveryWithAWrongPasswordFailsTheCall()
        {
            ISharePointObjectCollection sites;
            // Unlike BeginBrowseForBackup, this call throws on a wrong password instead of
            // returning a code.
            var refused = Assert.ThrowsAny<Exception>(() => Com.AutoProtectBrowseForBackupMultipleSite(Admin, WrongPassword, "ALL", out sites, null));
            Assert.Contains("password", refused.Message);
        }

        /// <summary>
        /// The sites the agent checks, as it has them: the tenant's sites of the type (BeginBrowseForBackupMultipleSite, which
        /// also sets up the progress the check reports to) whose url is given; a url the tenant does not list, with its url only.
        /// </summary>
        private SharePointObjectCollection TenantSites(string siteType, params string[] urls)
        {
            ISharePointObjectCollection tenant;
            Com.BeginBrowseForBackupMultipleSite(Admin, AdminPassword, out tenant, siteType);
            var sites = Items(tenant);
            // A url the tenant does not list is kept, carrying only its url and the site type.
            return Collection(urls.Select(u => sites.FirstOrDefault(s => s.Url == u) ?? new SharePointObject { Url = u, SiteUrlType = siteType }));
        }

        [Fact]
        public void AccessCheckReturnsThePagesOfTheSitesTheUserCanOpen()
        {
            var sites = TenantSites("ALL", TeamUrl, ProjectUrl, AliceUrl);
            ISharePointObjectCollection first, second;

            // Pages are given by start and count. The second page asks for two and gets the one
            // site left.
            Assert.Equal(0, Com.CheckMultipleSiteUserAccess(Admin, AdminPassword, sites, 0, 2, out first));
            Assert.Equal(0, Com.CheckMultipleSiteUserAccess(Admin, AdminPassword, sites, 2, 2, out second));

            Assert.Equal(new[] { "Project", "Team" }, Items(first).Select(s => s.Title));
            Assert.Equal(new[] { "Alice Wood" }, Items(second).Select(s => s.Title));
            // The first page returns Project before Team, so Team is at index 1.
            SharePointObject team = Items(first)[1];
            Assert.Equal("ALL", team.SiteUrlType);
            Assert.Equal(DisplayItemType.RootSite.GetTypeString(), team.Type);
            string rootSite;
            Assert.Equal(new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e02"), team.GetUrl(out rootSite));
            Assert.Equal(TeamUrl, rootSite);
        }

        [Fact]
        public void AccessCheckLeavesOutAUrlOutsideTheTenant()
        {
            var sites = TenantSites("PUBLIC", "https://fabrikam.sharepoint.com/sites/Team", TeamUrl);
            ISharePointObjectCollection page;

            // A count past the end is accepted, and the url of the other tenant is left out of the
            // page.
            Assert.Equal(0, Com.CheckMultipleSiteUserAccess(Admin, AdminPassword, sites, 0, 5, out page));

            Assert.Equal(new[] { "Team" }, Items(page).Select(s => s.Title));
        }
    }
}
