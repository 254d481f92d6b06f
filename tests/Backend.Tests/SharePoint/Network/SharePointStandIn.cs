using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Pellara.Office365.Exchange;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Util;

namespace Backend.Tests.SharePoint.Network
{
    /// <summary>
    /// The base of the network (009) tests: a copy of the sample SharePoint tenant (stubs/standin: tenant.json and
    /// sharepoint/) in a temp folder that O365_STANDIN_ROOT points at, and the static state a job sets up first:
    /// the progress manager (its messages are kept in Progress) and the property sets of LoadQueryExpression.
    /// The tests share the static pools, so they run in one collection.
    /// </summary>
    public abstract class SharePointStandIn : IDisposable
    {
        public const string TeamUrl = "https://contoso.sharepoint.com/sites/Team";
        public const string EngineeringUrl = TeamUrl + "/Engineering";
        public const string Admin = "admin@contoso.onmicrosoft.com";
        public const string AdminPassword = "Passw0rd!";

        /// <summary>
        /// Read when the test is built, so Dispose puts back the value from before this test.
        /// </summary>
        private readonly string _oldRoot = Environment.GetEnvironmentVariable("O365_STANDIN_ROOT");

        protected SharePointStandIn()
        {
            // A new folder for each test, so files left by a failed delete never reach the next
            // test.
            Root = Path.Combine(Path.GetTempPath(), "sp-network-tests-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(StandInFolders.RepoFolder(), "stubs", "standin");
            Directory.CreateDirectory(Root);
            File.Copy(Path.Combine(source, "tenant.json"), Path.Combine(Root, "tenant.json"));
            StandInFolders.CopyFolder(Path.Combine(source, "sharepoint"), Path.Combine(Root, "sharepoint"));
            // The variable is process-wide, one more reason the tests share one collection.
            Environment.SetEnvironmentVariable("O365_STANDIN_ROOT", Root);

            // Clears the static state a previous test left, before the progress manager and the
            // properties are set up again.
            InitDisposeStaticObject.DisposeObject();
            ProgressManager.InitProgressManager(p => Progress.Add(p.m_key), Thread.CurrentThread.ManagedThreadId);
            LoadQueryExpression.InitProperties();
        }

        /// <summary>The stand-in root.</summary>
        public string Root { get; }

        /// <summary>The keys of the progress messages of the job, activity log messages among them.</summary>
        public List<string> Progress { get; } = new List<string>();

        public void Dispose()
        {
            // The static state is cleared before the folder is removed.
            InitDisposeStaticObject.DisposeObject();
            Environment.SetEnvironmentVariable("O365_STANDIN_ROOT", _oldRoot);
            try
            {
                // An IOException leaves the temp folder behind rather than failing the test.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>A pool for the Team site with the tenant admin, as a job registers it.</summary>
        protected static SharePointContextPool TeamPool()
        {
            // This registers the pool again on every call. GetInstance then returns the pool that
            // serves the URL.
            SharePointContextPool.NewSharePointPool(TeamUrl, Admin, AdminPassword);
            return SharePointContextPool.GetInstance(TeamUrl);
        }

        /// <summary>The Team root web and its lists, loaded as the backup loads them.</summary>
        protected static IArcWeb LoadTeamWeb(out IEnumerable<IArcList> lists)
        {
            var service = NetworkServiceFactory.NewArcWebServiceForBackupClientdata(TeamUrl);
            var web = service.LoadWeb(TeamUrl, null, SelectType.DirectSelect);
            lists = service.LoadLists(TeamUrl, web, SelectType.DirectSelect);
            return web;
        }

        protected static IArcList List(IEnumerable<IArcList> lists, string title)
        {
            // Single throws when no list, or more than one list, has the title.
            return lists.Single(m => m.Title == title);
        }

        /// <summary>The items of a list, loaded as the backup loads them (all pages), by id.</summary>
        protected static List<IArcListItemEx> LoadItems(IArcWeb web, IArcList list)
        {
            // The callback adds nothing. The items come from the return value, sorted by id.
            return NetworkServiceFactory.NewArcListServiceForBackupClientdata(TeamUrl)
                .LoadListItems(TeamUrl, web, list, SelectType.DirectSelect, (items, parentWeb, parentList, selectType, offset, count) => new List<IArcListItem>(0))
                .Cast<IArcListItemEx>().OrderBy(m => m.Id).ToList();
        }
    }
}
