using System.Linq;
using Pellara.Office365.SharePoint.Network;
using Xunit;

namespace Backend.Tests.SharePoint.Network
{
    /// <summary>A web's groups, users, role definitions and assignments, and the site's change token, through the backup's web services.</summary>
    [Collection("IncrementPid")]
    public class WebMetadataTests : SharePointStandIn
    {
        [Fact]
        public void AWebsPermissionsAndTheSitesChangeTokenAreRead()
        {
            // TeamPool() runs before any load, as in every test here.
            TeamPool();
            var web = LoadTeamWeb(out _);
            var metadata = NetworkServiceFactory.NewArcWebServiceForBackupMetadata(TeamUrl);

            var groups = metadata.LoadWebGroups(web);
            var users = metadata.LoadWebUsers(web);
            // Made a list because the definitions are enumerated twice and indexed below.
            var roleDefinitions = metadata.LoadWebRoleDefinitions(web).ToList();
            var roleAssignments = metadata.LoadRoleAssignments(web);
            var site = NetworkServiceFactory.NewArcWebServiceForBackupClientdata(TeamUrl).LoadSite(TeamUrl);

            // Id and title are joined, so a change in either, or in the order the service returns
            // the groups, fails the check.
            Assert.Equal(new[] { "3 Team Owners", "4 Team Visitors", "5 Team Members" }, groups.Select(m => m.Id + " " + m.Title));
            Assert.Equal(new[] { "7 Admin", "9 Alice Wood", "10 Bob Kelly" }, users.Select(m => m.Id + " " + m.Title));
            Assert.Equal(new[] { "Full Control", "Design", "Edit", "Contribute", "Read", "Limited Access" }, roleDefinitions.Select(m => m.Name));
            // Every role definition carries the id of the web it was read from.
            Assert.All(roleDefinitions, m => Assert.Equal(web.Id, m.WebId));
            var fullControl = roleDefinitions[0];
            Assert.Equal(1073741829, fullControl.Id);
            Assert.Equal(1, fullControl.Order);
            Assert.Equal((int)Microsoft.SharePoint.Client.RoleType.Administrator, fullControl.RoleTypeKind);
            Assert.Equal(3, roleAssignments.Count());
            Assert.Equal(new System.Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e01"), site.Id);
            // Only the start of the token, up to the site id, is checked.
            Assert.StartsWith("1;1;5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e01;", site.ChangeToken);
        }

        [Fact]
        public void AWebsFieldsFoldersContentTypesAndListTemplatesAreRead()
        {
            TeamPool();
            var web = LoadTeamWeb(out _);
            var metadata = NetworkServiceFactory.NewArcWebServiceForBackupMetadata(TeamUrl);

            var fields = metadata.LoadWebFields(web);
            var contentTypes = metadata.LoadWebContentTypes(web);
            var availableContentTypes = metadata.LoadWebAvailableContentTypes(web);
            var folders = metadata.LoadWebFolders(web);
            var templates = metadata.LoadWebListTemplates(web);

            Assert.Equal("Department", Assert.Single(fields).InternalName);
            Assert.Equal(new[] { "Item", "Document", "Folder" }, contentTypes.Select(m => m.Name));
            // The available content types match the web's own, id for id and in the same order.
            Assert.Equal(contentTypes.Select(m => m.ContentTypeId), availableContentTypes.Select(m => m.ContentTypeId));
            // Sorted here, so the order the service returns folders in is not part of the check.
            Assert.Equal(new[] { "Projects", "Shared Documents", "Tasks" }, folders.Select(m => m.Name).OrderBy(m => m));
            // Folders read at web level all carry ListItemId 0.
            Assert.All(folders, m => Assert.Equal(0, m.ListItemId));
            Assert.Contains(templates, m => m.Name == "Document Library");
            // Template ids are unique: the count equals the distinct count.
            Assert.Equal(templates.Count(), templates.Select(m => m.Id).Distinct().Count());
        }
    }
}
