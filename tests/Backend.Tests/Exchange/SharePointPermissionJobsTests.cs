using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.CSOM.Business;
using Pellara.Office365.Util;
using Xunit;

namespace Backend.Tests.Exchange
{
    // Part 003's CSOM contractors on the sample SharePoint tenant (stubs/standin/sharepoint/Team.json): the site tree of
    // a site collection, and who has access to which web and list (the Team site's three groups, inherited everywhere).
    [Collection("Office365")]
    public class SharePointPermissionJobsTests
    {
        private const string TeamSite = "https://contoso.sharepoint.com/sites/Team";

        [Fact]
        public void GetSiteTreeContractor_EnumeratesTheWebsAndListsOfTheSite()
        {
            var contractor = new GetSiteTreeContractorWithDisplayUrl(Office365StandIn.Admin, Office365StandIn.AdminPassword, TeamSite);
            contractor.DoProject();

            var paths = new List<string>();
            // Visiting order is not checked, because the paths are sorted ordinally before they
            // are compared.
            contractor.SiteTree.DFS((node, level) => paths.Add(Path(node)));
            Assert.Equal(new[] { "Team", "Team/Documents", "Team/Engineering", "Team/Engineering/Issues", "Team/Projects", "Team/Tasks" },
                paths.OrderBy(p => p, StringComparer.Ordinal).ToArray());
            Guid issues = new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e41");
            Assert.Equal("Issues", Title(contractor.GetNode(issues).Data));
        }

        [Fact]
        public void GetUserContractor_CollectsWhoHasAccessToEachWebAndList()
        {
            var contractor = new GetUserContractor(Office365StandIn.Admin, Office365StandIn.AdminPassword, TeamSite);
            contractor.DoProject();

            Dictionary<Guid, GetUserContractor.ClientObjectPermission> permissions = null;
            contractor.GetUsersByCondition(p => permissions = p);
            Assert.Equal(6, permissions.Count); // the two webs and their four lists
            var issues = permissions[new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e41")].GroupUsers;
            Assert.Equal(new[] { 3, 4, 5 }, issues.Groups.OrderBy(g => g).ToArray());       // Team Owners, Visitors, Members
            Assert.Equal(new[] { 7, 9, 10 }, issues.Users.OrderBy(u => u).ToArray());       // Admin, Alice, Bob
            // Only one of the three users is an administrator.
            Assert.Equal(new[] { 7 }, issues.AdminUsers.Keys.ToArray());
            Assert.Equal(3, issues.RoleAssignments.Count);
        }

        private static string Path(TreeNode<ClientObject, UriEx> node)
        {
            // The root has no parent, or a parent without data, so a path starts at the root web's
            // title, for example "Team/Engineering/Issues".
            return node.ParentNode == null || node.ParentNode.Data == null ? Title(node.Data) : Path(node.ParentNode) + "/" + Title(node.Data);
        }

        private static string Title(ClientObject obj)
        {
            var web = obj as Web;
            // Every node is either a Web or a List; any other type would throw
            // InvalidCastException at the cast.
            return web != null ? web.Title : ((List)obj).Title;
        }
    }
}
