using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pellara.Office365.Exchange;
using Pellara.Office365.SharePoint.Util;
using SharePointCom;

namespace Backend.Tests.SharePointCom
{
    /// <summary>
    /// The base of the SharePointCom (019) tests: a copy of the sample tenant (stubs/standin: tenant.json, the SharePoint
    /// sites and the AzureAD module the tenant discovery signs in with) in a temp folder that O365_STANDIN_ROOT points at,
    /// the COM class as the agent creates it, and an observer that keeps what it is told. The helpers browse the way the
    /// agent does and pick the objects the agent would hand back: an object is named by its site collection's url, then
    /// a slash and the title of each object down to it.
    /// </summary>
    public abstract class SharePointComStandIn : IDisposable
    {
        public const string Tenant = "https://contoso.sharepoint.com";
        public const string TeamUrl = Tenant + "/sites/Team";
        public const string ProjectUrl = Tenant + "/sites/Project";
        public const string AliceUrl = "https://contoso-my.sharepoint.com/personal/alice_contoso_onmicrosoft_com";
        public const string Admin = "admin@contoso.onmicrosoft.com";
        public const string AdminPassword = "Passw0rd!";
        public const string WrongPassword = "not-the-password";
        public const string Options = "ConflictOption:replace\nRestoreVersion:all";

        /// <summary>
        /// The old values are put back in Dispose. Environment variables belong to the whole
        /// process, so later tests would otherwise see this root.
        /// </summary>
        private readonly string _oldRoot = Environment.GetEnvironmentVariable("O365_STANDIN_ROOT");
        private readonly string _oldModules = Environment.GetEnvironmentVariable("O365_STANDIN_MODULES");

        protected SharePointComStandIn()
        {
            // xUnit creates a new instance for every test, so each test gets its own copy of the
            // tenant.
            Root = Path.Combine(Path.GetTempPath(), "sp-com-tests-" + Guid.NewGuid().ToString("N"));
            string source = Path.Combine(StandInFolders.RepoFolder(), "stubs", "standin");
            StandInFolders.CopyFolder(Path.Combine(source, "sharepoint"), Path.Combine(Root, "sharepoint"));
            StandInFolders.CopyFolder(Path.Combine(source, "modules", "AzureAD"), Path.Combine(Root, "modules", "AzureAD"));
            File.Copy(Path.Combine(source, "tenant.json"), Path.Combine(Root, "tenant.json"));
            Directory.CreateDirectory(Work);
            // Set only after the copy is complete.
            Environment.SetEnvironmentVariable("O365_STANDIN_ROOT", Root);
            Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", Path.Combine(Root, "modules"));

            // Clears static state left by an earlier test before the COM object is created;
            // Dispose clears it again.
            InitDisposeStaticObject.DisposeObject();
            Com = new PellaraSharePoint();
            // Added at construction, so the observer hears every job the test runs.
            Com.addObserver(SPConstants.Topic_JobCommand, Observer);
        }

        /// <summary>The stand-in root.</summary>
        public string Root { get; }

        /// <summary>A folder for backups and restores to disk.</summary>
        public string Work => Path.Combine(Root, "work");

        public PellaraSharePoint Com { get; }

        public RecordingObserver Observer { get; } = new RecordingObserver();

        public void Dispose()
        {
            InitDisposeStaticObject.DisposeObject();
            Environment.SetEnvironmentVariable("O365_STANDIN_ROOT", _oldRoot);
            Environment.SetEnvironmentVariable("O365_STANDIN_MODULES", _oldModules);
            // A folder that cannot be removed is left in the temp path rather than failing the
            // test.
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Adds a stand-in PowerShell module of the sample tenant to the copy.</summary>
        protected void CopyModule(string module)
        {
            StandInFolders.CopyFolder(Path.Combine(StandInFolders.RepoFolder(), "stubs", "standin", "modules", module), Path.Combine(Root, "modules", module));
        }

        /// <summary>The file of a site collection in the stand-in tenant.</summary>
        protected JObject Site(string name)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Root, "sharepoint", name + ".json")));
        }

        protected void SaveSite(string name, JObject site)
        {
            File.WriteAllText(Path.Combine(Root, "sharepoint", name + ".json"), site.ToString());
        }

        /// <summary>Deletes readme.txt of the Team site's Documents (to the recycle bin).</summary>
        protected void DeleteReadme()
        {
            JObject team = Site("Team");
            Documents(team).First(i => (string)i["name"] == "readme.txt")["deleted"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            SaveSite("Team", team);
        }

        protected static bool IsLive(JToken item)
        {
            // A missing "deleted" or a JSON null means live; any other value, such as a timestamp,
            // means the item is in the recycle bin.
            return item["deleted"] == null || item["deleted"].Type == JTokenType.Null;
        }

        protected static JArray Documents(JObject site)
        {
            return (JArray)site["rootWeb"]["lists"].First(l => (string)l["title"] == "Documents")["items"];
        }

        /// <summary>The site's tree for a backup: BeginBrowseForBackup, BrowseChildrenForBackup on every site, EndBrowseForBackup.</summary>
        protected Dictionary<string, SharePointObject> BrowseForBackup(string site, out int result)
        {
            // Case-insensitive, so a lookup by url doesn't depend on the casing the agent returns.
            var tree = new Dictionary<string, SharePointObject>(StringComparer.OrdinalIgnoreCase);
            SharePointObject root;
            result = Com.BeginBrowseForBackup(site, Admin, AdminPassword, out root);
            if (result == 0)
            {
                Walk(tree, site, root, o =>
                {
                    ISharePointObjectCollection children;
                    Assert0(Com.BrowseChildrenForBackup(o.Url, out children));
                    return children;
                });
            }
            // Called even when the browse failed to begin.
            Assert0(Com.EndBrowseForBackup(site));
            return tree;
        }

        /// <summary>The backup session's tree for a restore: BrowseChildrenForRestore from the backed-up sites down to the items.</summary>
        protected Dictionary<string, SharePointObject> BrowseForRestore(string session)
        {
            var tree = new Dictionary<string, SharePointObject>(StringComparer.OrdinalIgnoreCase);
            ISharePointObjectCollection roots;
            // An empty object asks for the top of the session, which is the backed-up sites.
            Assert0(Com.BrowseChildrenForRestore(session, new SharePointObject(), out roots));
            foreach (SharePointObject root in Items(roots))
            {
                Walk(tree, root.GetUrl_RB().RootUrl, root, o =>
                {
                    ISharePointObjectCollection children;
                    Assert0(Com.BrowseChildrenForRestore(session, o, out children));
                    return children;
                });
            }
            return tree;
        }

        protected static SharePointObjectCollection Collection(IEnumerable<SharePointObject> objects)
        {
            var collection = new SharePointObjectCollection();
            foreach (SharePointObject o in objects)
            {
                collection.AddItem(o);
            }
            return collection;
        }

        protected static SharePointObjectCollection Pick(Dictionary<string, SharePointObject> tree, params string[] urls)
        {
            // A url that isn't in the tree throws KeyNotFoundException.
            return Collection(urls.Select(u => tree[u]));
        }

        protected static RootSiteUrlCollection Sites(params RootSiteUrlObject[] sites)
        {
            var collection = new RootSiteUrlCollection();
            foreach (RootSiteUrlObject site in sites)
            {
                collection.AddItem(site);
            }
            return collection;
        }

        protected static RootSiteUrlObject SiteWith(string url, SharePointObjectCollection items)
        {
            // A null selection becomes an empty collection.
            return new RootSiteUrlObject { RootSiteUrl = url, SharePointObjectCollection = items ?? new SharePointObjectCollection() };
        }

        protected static List<SharePointObject> Items(ISharePointObjectCollection collection)
        {
            var items = new List<SharePointObject>();
            if (collection == null)
            {
                return items;
            }
            // Rewinds first so reads start at the first item; GetNext is then called exactly
            // GetCount times.
            collection.ResetPosition();
            for (int i = collection.GetCount(); i > 0; i--)
            {
                items.Add(collection.GetNext());
            }
            return items;
        }

        private static void Walk(Dictionary<string, SharePointObject> tree, string path, SharePointObject o, Func<SharePointObject, ISharePointObjectCollection> children)
        {
            tree[path] = o;
            // Other objects are items and are not asked for children, so the walk ends at them.
            if (o.Type != DisplayItemType.Other.GetTypeString())
            {
                foreach (SharePointObject child in Items(children(o)))
                {
                    // For example, TeamUrl + "/Documents" plus the child titled "Plans" gives
                    // TeamUrl + "/Documents/Plans".
                    Walk(tree, path + "/" + child.Title, child, children);
                }
            }
        }

        private static void Assert0(int result)
        {
            Xunit.Assert.Equal(0, result);
        }

        /// <summary>An observer of the agent that keeps each message it is told.</summary>
        public sealed class RecordingObserver : ISPObserver
        {
            private readonly List<Tuple<string, string, string>> _messages = new List<Tuple<string, string, string>>();

            public List<Tuple<string, string, string>> Messages
            {
                get
                {
                    // update and the readers take the same lock. Messages returns a copy, so a
                    // test can enumerate it while messages still arrive.
                    lock (_messages)
                    {
                        return _messages.ToList();
                    }
                }
            }

            public List<string> Keys => Messages.Select(m => m.Item2).ToList();

            public void update(string topic, string key, string value)
            {
                lock (_messages)
                {
                    _messages.Add(Tuple.Create(topic, key, value));
                }
            }
        }
    }
}
