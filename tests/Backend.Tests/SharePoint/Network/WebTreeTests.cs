using System;
using System.Linq;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Util;
using Xunit;

namespace Backend.Tests.SharePoint.Network
{
    /// <summary>The site tree as NetworkServiceFactory.NewWebServiceForTree loads it: a web, its sub webs and its lists.</summary>
    [Collection("IncrementPid")]
    public class WebTreeTests : SharePointStandIn
    {
        [Fact]
        public void TheTreeServiceLoadsAWebItsSubWebsAndTheirLists()
        {
            TeamPool();
            var service = NetworkServiceFactory.NewWebServiceForTree(TeamUrl).ServiceForClientData;

            // Loaded with no parent web; its ParentWebId comes back as Guid.Empty.
            var web = service.LoadWeb(TeamUrl, null, SelectType.DirectSelect);
            var lists = service.LoadLists(TeamUrl, web, SelectType.DirectSelect).ToList();
            var subWeb = Assert.Single(service.LoadSubWebs(TeamUrl, web, SelectType.DirectSelect));
            // The sub web's lists are loaded by the sub web's own URL, not the Team URL.
            var subLists = service.LoadLists(subWeb.Url, subWeb, SelectType.DirectSelect);

            Assert.Equal(new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e02"), web.Id);
            Assert.Equal(TeamUrl, web.Url);
            Assert.Equal(Guid.Empty, web.ParentWebId);
            // Sorted, so the order of the lists is not part of the check.
            Assert.Equal(new[] { "Documents", "Projects", "Tasks" }, lists.Select(m => m.Title).OrderBy(m => m));
            var tasks = List(lists, "Tasks");
            Assert.Equal(web.Id, tasks.ParentWebId);
            Assert.Equal(100, tasks.BaseTemplate);
            Assert.Equal(3, tasks.ItemCount);
            Assert.True(tasks.EnableAttachment);
            Assert.Equal(101, List(lists, "Documents").BaseTemplate);
            Assert.Equal("Engineering", subWeb.Title);
            Assert.Equal(EngineeringUrl, subWeb.Url);
            Assert.Equal(web.Id, subWeb.ParentWebId);
            Assert.Equal("Issues", Assert.Single(subLists).Title);
        }

        [Fact]
        public void AWebThatCannotBeOpenedIsLeftOutAndReported()
        {
            TeamPool();
            var service = NetworkServiceFactory.NewWebServiceForTree(TeamUrl).ServiceForClientData;

            // No web exists at this URL, and LoadWeb returns null rather than throwing.
            var web = service.LoadWeb(TeamUrl + "/Gone", null, SelectType.DirectSelect);

            Assert.Null(web);
            // The failure must show as some progress key other than the cancel key, so a cancel
            // alone does not pass.
            Assert.Contains(Progress, key => key != SPConstants.TopicKey_Cancelled);
        }
    }
}
