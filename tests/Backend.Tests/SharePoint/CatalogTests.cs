using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Xunit;

namespace Backend.Tests.SharePoint
{
    /// <summary>
    /// These are plain property bags implementing the catalog interfaces, so rows can be saved
    /// without any SharePoint objects.
    /// </summary>
    internal class TestWeb : IArcWeb
    {
        public Guid Id { get; set; }
        public Guid ParentWebId { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public long PID { get; set; }
    }

    internal class TestList : IArcList
    {
        public Guid Id { get; set; }
        public Guid ParentWebId { get; set; }
        public string Title { get; set; }
        public int BaseTemplate { get; set; }
        public long PID { get; set; }
        public bool Hidden { get; set; }
        public int ItemCount { get; set; }
        public bool EnableAttachment { get; set; }
    }

    internal class TestItem : IArcListItemEx
    {
        public int Id { get; set; }
        public Guid ParentListId { get; set; }
        public string Client_Title { get; set; }
        public bool HasAttachments { get; set; }
        public bool HasFile { get; set; }
        public int FileSystemType { get; set; }
        public string FieldValues { get; set; }
        public string RelativeUrl { get; set; }
        public string RelativeDirUrl { get; set; }
        public Guid FileId { get; set; }
    }

    /// <summary>The Site_/Web_/List_ catalogs of a backup session, through the pool and the data access classes.</summary>
    [Collection("IncrementPid")]
    public class CatalogTests : IDisposable
    {
        /// <summary>
        /// The pool and the PID counter are static. The "IncrementPid" collection keeps these tests
        /// from running in parallel with others that use them.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "sp-catalog-" + Guid.NewGuid().ToString("N"));
        private readonly Guid _siteId = Guid.NewGuid();

        public CatalogTests()
        {
            // Statics from an earlier test are disposed before the PID counter is reset and the
            // pool is pointed at this test's new folder.
            InitDisposeStaticObject.DisposeObject();
            TableInformationForSqlite.ResetIncrementPID();
            SharePointDbContextPool.InitPool(_folder);
            // Opening and closing the site's context once makes the site id part of every catalog
            // file name asserted below.
            SharePointDbContextPool.Instance.GetDbContextForSite(_siteId).Dispose();
        }

        public void Dispose()
        {
            InitDisposeStaticObject.DisposeObject();
        }

        private string[] Tables(string file)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(_folder, file)))
            using (var command = new SQLiteCommand("select name from sqlite_master where type='table'", connection))
            {
                connection.Open();
                var names = new List<string>();
                using (var reader = command.ExecuteReader()) while (reader.Read()) names.Add(reader.GetString(0));
                return names.ToArray();
            }
        }

        [Fact]
        public void EachSiteWebAndListGetsItsCatalogFileWithItsTables()
        {
            var listId = Guid.NewGuid();
            // a catalog gets its tables on first use
            Assert.Empty(new DataAccessForIncrement().QueryAllLists());
            Assert.Empty(new DataAccessForIncrement().QueryListItems(listId));

            Assert.Contains("ArcWeb", Tables($"Site_{_siteId}_Catalog.sqlite"));
            // All webs share one catalog, named with ListIdForWeb rather than a web id.
            Assert.Contains("ArcList", Tables($"Web_{SharePointDbContextPool.ListIdForWeb}_{_siteId}_Catalog.sqlite"));
            var listTables = Tables($"List_{listId}_{_siteId}_Catalog.sqlite");
            Assert.Contains("ArcListItem", listTables);
            Assert.Contains("ArcFileVersion", listTables);
        }

        /// <summary>
        /// On one thread, the same list returns the same context while any reference is open. Only
        /// after the last Dispose does a new instance come back.
        /// </summary>
        [Fact]
        public void ContextsAreSharedByReferenceCountOnOneThread()
        {
            var listId = Guid.NewGuid();
            var first = SharePointDbContextPool.Instance.GetDbContextForList(listId);
            var second = SharePointDbContextPool.Instance.GetDbContextForList(listId);
            Assert.Same(first, second);
            second.Dispose();
            var third = SharePointDbContextPool.Instance.GetDbContextForList(listId);
            Assert.Same(first, third);
            third.Dispose();
            first.Dispose();
            using (var fresh = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                Assert.NotSame(first, fresh);
            }
        }

        [Fact]
        public void NestedTransactionsCommitOnlyWhenTheOutermostSucceeds()
        {
            var listId = Guid.NewGuid();
            // Pass one rolls back the outer transaction, so row 1 must vanish even though the
            // inner transaction succeeded and SaveChanges ran. Pass two commits row 2.
            foreach (bool outerSucceeds in new[] { false, true })
            {
                using (var db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    using (var outer = db.UsingTransaction())
                    {
                        using (var inner = db.UsingTransaction())
                        {
                            db.ListContext.ArcListItems.Add(new ArcListItem { Id = outerSucceeds ? 2 : 1, ParentListId = listId });
                            db.SaveChanges();
                            inner.IsSuccess = true;
                        }
                        outer.IsSuccess = outerSucceeds;
                    }
                    // a rolled back context still holds the added entity; forget it as a new job would
                    foreach (var entry in db.ListContext.ChangeTracker.Entries().ToList()) entry.State = System.Data.Entity.EntityState.Detached;
                }
            }
            Assert.Equal(new[] { 2 }, new DataAccessForIncrement().QueryListItems(listId).Select(i => i.Id));
        }

        [Fact]
        public void AFailedCommitFreesTheListForOtherThreads()
        {
            var listId = Guid.NewGuid();
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                // Two items with Id 1 make the commit throw. The list must still be released, or
                // the other thread's UsingTransaction would block.
                db.ListContext.ArcListItems.Add(new ArcListItem { Id = 1, ParentListId = listId });
                db.ListContext.ArcListItems.Add(new ArcListItem { Id = 1, ParentListId = listId });
                Assert.ThrowsAny<Exception>(() => { using (var tran = db.UsingTransaction()) tran.IsSuccess = true; });
                foreach (var entry in db.ListContext.ChangeTracker.Entries().ToList()) entry.State = System.Data.Entity.EntityState.Detached;
            }
            var other = new System.Threading.Thread(() =>
            {
                using (var db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                using (db.UsingTransaction()) { }
            }) { IsBackground = true };
            other.Start();
            Assert.True(other.Join(10000));
        }

        [Fact]
        public void BackupRowsAreSavedThenReadRepointedAndDeleted()
        {
            var access = SharePointDbContextPool.Instance.GetDbAccess();
            var incremental = new DataAccessForIncrement();
            var web = new TestWeb { Id = Guid.NewGuid(), Title = "Team", Url = "https://contoso.sharepoint.com/sites/Team" };
            access.SaveArcWeb(new ArcWeb { Id = web.Id, Title = web.Title, Url = web.Url });
            var webInDb = incremental.QueryWeb(web.Url);
            // The PID is assigned when the row is saved, so it is read back rather than set here.
            web.PID = webInDb.PID;

            var arcList = new ArcList { Id = Guid.NewGuid(), Title = "Documents", ParentWebId = web.Id, ParentWebPId = web.PID, BaseTemplate = 101 };
            access.SaveArcList(arcList);
            var list = new TestList { Id = arcList.Id, ParentWebId = web.Id, Title = arcList.Title, BaseTemplate = 101, PID = incremental.QueryList(arcList.Id).PID };
            Assert.Equal(new[] { "Documents" }, incremental.QueryAllLists().Select(l => l.Title));

            var item = new TestItem { Id = 7, ParentListId = list.Id, HasFile = true, FieldValues = "{\"Title\":\"Plan\"}", RelativeUrl = "/sites/Team/Shared Documents/Plan.docx" };
            incremental.SaveListItemData(list, item, new ArcListItem { Id = 7, ParentListId = list.Id, ParentListPId = list.PID, DisplayName = "Plan" });
            var itemInDb = incremental.QueryListItem(list.Id, 7);
            // FileUrl is taken from the item's RelativeUrl.
            Assert.Equal("/sites/Team/Shared Documents/Plan.docx", itemInDb.FileUrl);

            var fileId = Guid.NewGuid();
            access.SaveArcFiles(web, list, new Dictionary<int, ArcListItem> { { 7, itemInDb } },
                new Dictionary<int, ArcFile> { { 7, new ArcFile { UniqueId = fileId, Name = "Plan.docx", UIVersionLabel = "2.0" } } },
                new Dictionary<int, Dictionary<int, ArcFileVersion>> { { 7, new Dictionary<int, ArcFileVersion> { { 512, new ArcFileVersion { ID = 512, VersionLabel = "1.0" } } } } });
            access.SaveArcAttachments(list, new Dictionary<int, ArcListItem> { { 7, itemInDb } },
                new Dictionary<int, List<ArcAttachment>> { { 7, new List<ArcAttachment> { new ArcAttachment { FileName = "notes.txt" } } } });

            var file = Assert.Single(incremental.QueryFiles(list.Id, list.PID, 7));
            Assert.Equal(fileId, file.UniqueId);
            var version = Assert.Single(incremental.QueryFileVersions(list.Id, list.PID, 7));
            // A version points at its file by the file's PID, not by its UniqueId.
            Assert.Equal(file.PID, version.FilePId);
            Assert.Equal("notes.txt", Assert.Single(incremental.QueryAttachments(list.Id, list.PID, 7)).FileName);

            // a list saved again in a later session gets a new PID: its children are pointed at it
            long oldPid = list.PID;
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                // Raw SQL shifts the list's PID by 100, as a later save would. For example, PID 1
                // becomes 101, and the file rows still point at 1 until UpdateListChildrenPid
                // moves them.
                db.WebContext.Database.ExecuteSqlCommand("update ArcList set PID = PID + 100 where Id = @p0", list.Id);
            }
            list.PID = incremental.UpdateListChildrenPid(list.Id, oldPid).PID;
            Assert.Equal(oldPid + 100, list.PID);
            Assert.Single(incremental.QueryFiles(list.Id, list.PID, 7));
            Assert.Single(incremental.QueryFileVersions(list.Id, list.PID, 7));
            Assert.Empty(incremental.QueryFiles(list.Id, oldPid, 7));

            // a failed item is recorded and its partial rows go; so does a failed list
            access.SaveOrUpdateListItemFailed(web, list, item);
            Assert.Equal(7, Assert.Single(incremental.QueryListItemIncompleted()).ListItemId);
            Assert.Empty(incremental.QueryListItems(list.Id));
            Assert.Empty(incremental.QueryFiles(list.Id, list.PID, 7));
            Assert.Empty(incremental.QueryAttachments(list.Id, list.PID, 7));
            incremental.DeleteListItemInCompleted(list.Id, 7);
            Assert.Empty(incremental.QueryListItemIncompleted());

            // A failed list leaves no list row behind.
            access.SaveOrUpdateListFailed(web, list);
            Assert.Equal(list.Id, Assert.Single(incremental.QueryListIncompleted()).ListId);
            Assert.Empty(incremental.QueryAllLists());
            access.SaveOrUpdateSiteFailed(web.Url, web);
            Assert.Equal(web.Id, Assert.Single(incremental.QueryWebIncompleted()).WebId);

            // The incomplete records are removed so both queries end empty.
            incremental.DeleteListIncomplete(list.Id, true);
            incremental.DeleteWebIncomplete(web.Url);
            Assert.Empty(incremental.QueryListIncompleted());
            Assert.Empty(incremental.QueryWebIncompleted());
        }
    }
}
