using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Protect.Backup;
using Pellara.Office365.SharePoint.Protect.Upgrade;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using Backend.Tests.SharePoint.Network;

namespace Backend.Tests.SharePoint.Protect
{
    /// <summary>
    /// The base of the protect (010) job tests: the sample tenant's copy (SharePointStandIn), a backup session folder in it,
    /// the jobs started the way 019's PellaraSharePointNew starts them, and readers of the Site_/Web_/List_ catalogs.
    /// </summary>
    public abstract class ProtectStandIn : SharePointStandIn
    {
        /// <summary>
        /// The Team site's ids from the sample tenant; catalog file names are built from them.
        /// </summary>
        public static readonly Guid TeamSiteId = new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e01");
        public static readonly Guid TeamWebId = new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e02");
        public static readonly Guid DocumentsId = new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e10");
        public static readonly Guid ProjectsId = new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e20");
        public static readonly Guid TasksId = new Guid("5d3a8c1e-2b47-4f9a-8e61-1a2b3c4d5e30");

        protected ProtectStandIn()
        {
            // Made before any backup, since the catalog upgrade in RunBackup runs on this folder.
            BackupFolder = Path.Combine(Root, "backup");
            Directory.CreateDirectory(BackupFolder);
        }

        /// <summary>The backup session: the catalogs, Version.log and the downloaded files.</summary>
        public string BackupFolder { get; }

        /// <summary>
        /// A backup of the Team site as RunBackup runs it: catalog upgrade, the pools, BackupFactory.GetInstance with the selected
        /// items (none: the whole site), Backup(); a full backup is written to a temp catalog and copied to the session.
        /// </summary>
        protected BackupResult RunBackup(bool isFull)
        {
            // Clears static state left by an earlier job or test.
            NewJob();
            try
            {
                // The session's catalogs are upgraded before any pool opens them.
                ContextForUpgrade.Upgrade(BackupFolder, true);
                TempFolderObj.SetRootTempFolderName(1);
                var tempFolder = TempFolderObj.NewBackupTempFolderObj();
                // A full backup writes to a temp catalog folder; an incremental one writes
                // straight into the session's catalogs from the last backup.
                string catalogFolder = isFull ? tempFolder.GetCurrentCatalogTempFolder() : BackupFolder;
                SharePointDbContextPool.InitPool(catalogFolder);
                SharePointContextPool.NewSharePointPool((UriEx)TeamUrl, Admin, AdminPassword);

                BackupForChange backup = BackupFactory.GetInstance(BackupFolder, Admin, AdminPassword, TeamUrl, isFull, catalogFolder);
                // An empty selection: the whole site.
                backup.SelectedItems = new SelectedItemCollection { Items = new List<SelectedItem>() };
                backup.Backup();
                BackupResult result = backup.GetBackupResult();

                if (isFull)
                {
                    // Reached only if Backup() did not throw.
                    tempFolder.CopyTempToCurrentCatalog(BackupFolder, true, true);
                }
                // Written after every backup, full or incremental.
                DbVersion.WriteNewestDbVersionToFile(Path.Combine(BackupFolder, "Version.log"));
                return result;
            }
            finally
            {
                // Pooled SQLite connections keep catalog files open; clearing them lets tests
                // read, change and copy the files afterwards.
                SQLiteConnection.ClearAllPools();
                // Cleared again so no static state carries into the next job.
                NewJob();
            }
        }

        /// <summary>The static state a COM call starts from.</summary>
        protected void NewJob()
        {
            InitDisposeStaticObject.DisposeObject();
            // Every progress key is added to Progress for tests to check.
            ProgressManager.InitProgressManager(p => Progress.Add(p.m_key), Thread.CurrentThread.ManagedThreadId);
            LoadQueryExpression.InitProperties();
        }

        /// <summary>Changes the Team site's file of the stand-in tenant.</summary>
        protected void ChangeTeam(Action<JObject> change)
        {
            string file = Path.Combine(Root, "sharepoint", "Team.json");
            JObject site = JObject.Parse(File.ReadAllText(file));
            change(site);
            // The next backup or load reads the changed file.
            File.WriteAllText(file, site.ToString());
        }

        /// <summary>Gives the Team site's readme.txt the minor versions 1.1 and 1.10, whose labels are the same number.</summary>
        protected void GiveReadmeTheMinorVersionsOneAndTen()
        {
            ChangeTeam(site =>
            {
                var readme = (JObject)Item(site, "Documents", 3)["file"];
                readme["versions"] = JArray.Parse("[ { 'label': '1.1', 'created': '2024-01-13T11:00:00Z', 'createdBy': 7, 'content': '" + Base64("one") + "' }, { 'label': '1.10', 'created': '2024-01-14T11:00:00Z', 'createdBy': 7, 'content': '" + Base64("ten") + "' } ]");
                // 2.0 is the current version, after both minor versions.
                readme["uiVersionLabel"] = "2.0";
            });
        }

        protected static JArray Items(JObject site, string listTitle)
        {
            // Looks only at the root web's lists; First throws if no list has the title.
            return (JArray)site["rootWeb"]["lists"].First(l => (string)l["title"] == listTitle)["items"];
        }

        protected static JObject Item(JObject site, string listTitle, int id)
        {
            return (JObject)Items(site, listTitle).First(i => (int)i["id"] == id);
        }

        protected static string Base64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        protected string SiteCatalog => Catalog("Site_" + TeamSiteId);

        protected string WebCatalog(Guid webId) => Catalog("Web_" + webId + "_" + TeamSiteId);

        protected string ListCatalog(Guid listId) => Catalog("List_" + listId + "_" + TeamSiteId);

        private string Catalog(string name) => Path.Combine(BackupFolder, name + "_Catalog.sqlite");

        /// <summary>The rows of a query on a catalog, each column as text (null for NULL).</summary>
        protected static List<Dictionary<string, string>> Query(string catalog, string sql)
        {
            var rows = new List<Dictionary<string, string>>();
            using (var connection = new SQLiteConnection("Data Source=" + catalog))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Column names are matched case-insensitively.
                        var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Invariant culture, so numbers read the same on any machine; a
                            // boolean reads as "True" or "False".
                            row[reader.GetName(i)] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        protected static List<string> Column(string catalog, string sql)
        {
            // Meant for one-column queries: only the first value of each row is kept.
            return Query(catalog, sql).Select(r => r.Values.First()).ToList();
        }

        protected static void Execute(string catalog, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + catalog))
            {
                connection.Open();
                using (var command = new SQLiteCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
            }
            // Clears the pool so no open connection holds the file when the next job opens it.
            SQLiteConnection.ClearAllPools();
        }

        /// <summary>The Team root web as a restore selects it (its catalog PID in TypeAndPID form).</summary>
        protected SelectItemForUrl WebSelection()
        {
            return new SelectItemForUrl { Url = TypeAndPID.Serialize_One(TeamWeb()), ParentPath = TypeAndPID.Serialize(new List<TypeAndPID>()) };
        }

        /// <summary>A list of the Team root web as a restore selects it.</summary>
        protected SelectItemForUrl ListSelection(Guid listId)
        {
            // Reads the list's PID from the web catalog, so a full backup must have run first.
            long listPid = long.Parse(Column(WebCatalog(TeamWebId), "select PID from ArcList where Id = '" + listId + "'").Single());
            return new SelectItemForUrl
            {
                Url = TypeAndPID.Serialize_One(new TypeAndPID(SPItemType.List, listId, listPid, TeamSiteId, TeamUrl)),
                ParentPath = TypeAndPID.Serialize(new List<TypeAndPID> { TeamWeb() }),
            };
        }

        private TypeAndPID TeamWeb()
        {
            // The web's PID comes from the site catalog, so a backup must have run first.
            long webPid = long.Parse(Column(SiteCatalog, "select PID from ArcWeb where Id = '" + TeamWebId + "'").Single());
            return new TypeAndPID(SPItemType.Web, Guid.Empty, webPid, TeamSiteId, TeamUrl);
        }

        /// <summary>A file under the backup session, by its path relative to it.</summary>
        protected string BackupFile(string relativePath)
        {
            // Tests write paths with '/', which becomes the platform's separator here.
            return Path.Combine(BackupFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
