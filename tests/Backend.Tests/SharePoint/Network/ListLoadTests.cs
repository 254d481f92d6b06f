using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Network.Model;
using Pellara.Office365.SharePoint.Util;
using Xunit;

namespace Backend.Tests.SharePoint.Network
{
    /// <summary>A list's fields, views and content types, and its items page by page, through the backup's list services.</summary>
    [Collection("IncrementPid")]
    public class ListLoadTests : SharePointStandIn
    {
        /// <summary>
        /// One call of the page callback: the offset and page size it was given, and the items of
        /// that page.
        /// </summary>
        private class Page
        {
            public int Offset;
            public int Count;
            public List<IArcListItem> Items;
        }

        private static IEnumerable<IArcListItem> LoadItems(IArcWeb web, IArcList list, List<Page> pages)
        {
            return NetworkServiceFactory.NewArcListServiceForBackupClientdata(TeamUrl).LoadListItems(TeamUrl, web, list, SelectType.DirectSelect,
                (items, parentWeb, parentList, selectType, offset, count) =>
                {
                    pages.Add(new Page { Offset = offset, Count = count, Items = items.ToList() });
                    // The callback returns an empty list, and LoadListItems is still expected to
                    // return every item.
                    return new List<IArcListItem>(0);
                });
        }

        [Fact]
        public void AListsMetadataAndItemsAreLoaded()
        {
            TeamPool();
            var web = LoadTeamWeb(out var lists);
            var tasks = List(lists, "Tasks");
            var metadata = NetworkServiceFactory.NewArcListServiceForBackupMetadata(TeamUrl);

            var fields = metadata.LoadListFields(tasks).ToList();
            var views = metadata.LoadListViews(tasks);
            var contentTypes = metadata.LoadContentType(tasks).ToList();
            var pages = new List<Page>();
            // Sorted by id, so the asserts do not depend on the order of the pages.
            var items = LoadItems(web, tasks, pages).Cast<IArcListItemEx>().OrderBy(m => m.Id).ToList();

            // Subset, because the list holds built-in fields besides these.
            Assert.Subset(new HashSet<string>(fields.Select(m => m.InternalName)), new HashSet<string> { "ID", "Title", "Project", "AssignedTo", "DueDate", "Priority", "Done", "Effort", "Tags", "Link" });
            Assert.Equal("Assigned To", fields.Single(m => m.InternalName == "AssignedTo").Title);
            Assert.Equal(new[] { "All Items", "Open Tasks" }, views.Select(m => m.Title));
            Assert.Equal(new[] { "Item", "Folder" }, contentTypes.Select(m => m.Name));
            Assert.StartsWith("0x0100", contentTypes[0].ContentTypeId);
            Assert.Contains(contentTypes[0].FieldLinks, m => ((ClientObjectBase<Microsoft.SharePoint.Client.FieldLink>)m).ClientObject.Name == "AssignedTo");

            Assert.Equal(new[] { 1, 2, 3 }, items.Select(m => m.Id));
            Assert.Equal(new[] { "Kickoff", "Design review", "Release" }, items.Select(m => m.Client_Title));
            Assert.Equal(tasks.Id, items[0].ParentListId);
            // A list item's URL is the list URL plus "<id>_.000".
            Assert.Equal("/sites/Team/Lists/Tasks/1_.000", items[0].RelativeUrl);
            Assert.Equal("/sites/Team/Lists/Tasks", items[0].RelativeDirUrl);
            Assert.True(items[0].HasAttachments);
            Assert.False(items[1].HasAttachments);
            Assert.False(items[0].HasFile);
            Assert.Equal((int)FileSystemType.File, items[0].FileSystemType);
            var values = JsonConvert.DeserializeObject<List<ValuesOfField>>(items[0].FieldValues).ToDictionary(m => m.FieldKey);
            Assert.Equal("Kickoff", ValuesOfField.GetStringValue("Title", values));
            Assert.Equal("High", values["Priority"].FieldValue);
            // Three items fit in one page.
            Assert.Equal(3, Assert.Single(pages).Items.Count);
        }

        [Fact]
        public void ALibrarysFoldersAndFilesAreItems()
        {
            TeamPool();
            var web = LoadTeamWeb(out var lists);

            var items = LoadItems(web, List(lists, "Documents"), new List<Page>()).Cast<IArcListItemEx>().OrderBy(m => m.Id).ToList();

            Assert.Equal((int)FileSystemType.Folder, items[0].FileSystemType);
            Assert.Equal("/sites/Team/Shared Documents/Plans", items[0].RelativeUrl);
            Assert.False(items[0].HasFile);
            Assert.True(items[1].HasFile);
            Assert.Equal(new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d6002"), items[1].FileId);
            Assert.Equal("/sites/Team/Shared Documents/Plans/budget.txt", items[1].RelativeUrl);
            Assert.Equal("/sites/Team/Shared Documents/Plans", items[1].RelativeDirUrl);
        }

        [Fact]
        public void ItemsComePageByPageOfTheConfiguredRowCount()
        {
            // a list of 2500 items: pages of SharePointLoadListItemCountInCAML (1000) items
            AddList("Inventory", 2500);
            TeamPool();
            var web = LoadTeamWeb(out var lists);
            var pages = new List<Page>();

            var items = LoadItems(web, List(lists, "Inventory"), pages);

            // 2500 items give 1000 + 1000 + 500. Count is the page size asked for, 1000 even for
            // the last page of 500.
            Assert.Equal(new[] { 0, 1000, 2000 }, pages.Select(m => m.Offset));
            Assert.Equal(new[] { 1000, 1000, 500 }, pages.Select(m => m.Items.Count));
            Assert.All(pages, m => Assert.Equal(1000, m.Count));
            // Every id from 1 to 2500 comes exactly once across the pages.
            Assert.Equal(Enumerable.Range(1, 2500), pages.SelectMany(m => m.Items).Select(m => m.Id).OrderBy(m => m));
            Assert.Equal(2500, items.Count());
        }

        /// <summary>Adds a custom list with numbered items to the Team site of the stand-in copy.</summary>
        private void AddList(string title, int itemCount)
        {
            // This edits the copy under Root, never the repository's sample. It must run before
            // the site is loaded, or the new list is not there.
            string file = Path.Combine(Root, "sharepoint", "Team.json");
            var site = JObject.Parse(File.ReadAllText(file));
            // The item ids run from 1 to itemCount. The list gets a new Guid on each call.
            var items = new JArray(Enumerable.Range(1, itemCount).Select(i => new JObject
            {
                ["id"] = i,
                ["created"] = "2024-03-01T08:00:00Z",
                ["modified"] = "2024-03-01T08:00:00Z",
                ["values"] = new JObject { ["Title"] = "Item " + i },
            }));
            ((JArray)site["rootWeb"]["lists"]).Add(new JObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["title"] = title,
                ["url"] = "Lists/" + title,
                ["baseTemplate"] = 100,
                ["created"] = "2024-03-01T08:00:00Z",
                ["items"] = items,
            });
            File.WriteAllText(file, site.ToString());
        }
    }
}
