// Does the native agent's part for SharePointCom's COM class PellaraSharePoint: creates it, registers an observer
// that prints what the jobs report on the topic of the job progress, optionally calls SetJobInfo, calls the method
// named on the command line with the arguments given there, and prints the return code and the objects that come back.
//
// Command line: SharePointComHost.exe [--job <id> <type>] <method> <argument>...
//   BeginBrowseForBackup <site> <user> <password>            (then BrowseChildrenForBackup on every site, then EndBrowseForBackup)
//   BeginBrowseForRestore <site> <user> <password> <session>                (then BrowseChildrenForRestore down the backup)
//   BeginBrowseForBackupMultipleSite <user> <password> <site type>
//   AutoProtectBrowseForBackupMultipleSite <user> <password> <site type> [<excluded site>...]
//   CheckMultipleSiteUserAccess <user> <password> <site type> <item index> <page size> <site>...
//   RunBackup <site> <user> <password> full|incremental <destination> [<url>...]
//   RunBackupMultipleSite <user> <password> full|incremental <destination> <site type> selected|auto [<site>...]
//                                  (selected: the sites to back up; auto: the sites the tenant discovery leaves out)
//   RunRestoreToDisk <session> <destination> <options> <url>...
//   RunRestoreToDiskMultiSite <session> <destination> <options> <url>...
//   RunRestoreToOriginal <site> <user> <password> <session> <options> <url>...
//   RunRestoreToOriginalMultiSite <user> <password> <session> <options> <url>...
//   RunRestoreToNewSite <new site> <user> <password> <session> <options> <url>...
// The certificate (MFA) variants sign the application in: <user> <app id> <pfx file> <pfx password> stand where the
// others have <user> <password> (the host hands the file's bytes in base64, as the agent does; RunRestoreToNewSiteMFA
// takes the file's path and the authentication method ClientCertificate). The two browses that log a machine account on
// take it last; where the host browses the tenant's sites itself (a selection), it logs on the account it runs as.
//   BeginBrowseForBackupMFA <site> <sign-in> <machine user> <machine password> <machine domain>
//   BeginBrowseForBackupMultipleSiteMFA <sign-in> <site type> <machine user> <machine password> <machine domain>
//   AutoProtectBrowseForBackupMultipleSiteMFA <sign-in> <site type> [<excluded site>...]
//   CheckMultipleSiteUserAccessMFA <sign-in> <site type> <item index> <page size> <site>...
//   RunBackupMFA <site> <sign-in> full|incremental <destination> [<url>...]
//   RunBackupMultipleSiteMFA <sign-in> full|incremental <destination> <site type> selected|auto [<site>...]
//   RunRestoreToOriginalMFA <site> <sign-in> <session> <options> <url>...
//   RunRestoreToOriginalMultiSiteMFA <sign-in> <session> <options> <url>...
//   RunRestoreToNewSiteMFA <new site> <sign-in> <session> <options> <url>...
//
// The selection is a list of urls. The agent hands back the objects its browse returned: the host browses the way the
// agent does (the site's tree for a backup, the backup's tree for a restore, the tenant's sites for the site lists) and
// passes the objects whose url is given. The url of a site collection is its url; that of any object below it is the url
// of its parent, a slash and its title (https://contoso.sharepoint.com/sites/Team/Documents/Plans/budget.txt). A url the
// browse does not return is left out of a tree selection; a site the tenant's sites do not list is passed with its url
// only (a site the agent had saved). Restore options are option lines separated by ';' (ConflictOption:replace;RestoreVersion:all).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pellara.Office365.SharePoint.Util;
using SharePointCom;

namespace SharePointComHost
{
    public static class Program
    {
        private static readonly string Other = DisplayItemType.Other.GetTypeString();

        private delegate int BeginBrowse(out SharePointObject root);

        public static int Main(string[] args)
        {
            var com = new PellaraSharePoint();
            com.addObserver(SPConstants.Topic_JobCommand, new Observer());
            int first = 0;
            if (args.Length >= 3 && args[0] == "--job")
            {
                Console.WriteLine("SetJobInfo returned {0}", com.SetJobInfo(int.Parse(args[1]), int.Parse(args[2])));
                first = 3;
            }
            if (args.Length <= first)
            {
                Console.Error.WriteLine("usage: SharePointComHost [--job <id> <type>] <method> <argument>... (see the top of Program.cs)");
                return 2;
            }
            string method = args[first];
            try
            {
                return Run(com, method, args.Skip(first + 1).ToArray());
            }
            catch (Exception ex)
            {
                // what the agent gets as the failed HRESULT of the call
                Console.WriteLine("{0} threw {1} (HRESULT 0x{2:X8}): {3}", method, ex.GetType().FullName, ex.HResult, ex.Message);
                return 1;
            }
        }

        private static int Run(PellaraSharePoint com, string method, string[] a)
        {
            string[] urls(int from) => a.Skip(from).ToArray();
            int rc;
            ISharePointObjectCollection found;
            switch (method)
            {
                case "BeginBrowseForBackup":
                    BrowseForBackup(com, a[0], null, "BeginBrowseForBackup", (out SharePointObject r) => com.BeginBrowseForBackup(a[0], a[1], a[2], out r));
                    return 0;
                case "BeginBrowseForBackupMFA":
                    BrowseForBackup(com, a[0], null, method, (out SharePointObject r) => com.BeginBrowseForBackupMFA(a[0], a[1], a[2], Pfx(a[3]), a[4], out r, a[5], a[6], a[7]));
                    return 0;
                case "BeginBrowseForBackupMultipleSiteMFA":
                    rc = com.BeginBrowseForBackupMultipleSiteMFA(a[0], a[1], Pfx(a[2]), a[3], out found, a[4], a[5], a[6], a[7]);
                    return Result(method, rc, found);
                case "AutoProtectBrowseForBackupMultipleSiteMFA":
                    rc = com.AutoProtectBrowseForBackupMultipleSiteMFA(a[0], a[1], Pfx(a[2]), a[3], a[4], out found, TenantSitesMFA(com, a, a[4], urls(5)));
                    return Result(method, rc, found);
                case "CheckMultipleSiteUserAccessMFA":
                    rc = com.CheckMultipleSiteUserAccessMFA(a[0], a[1], Pfx(a[2]), a[3], TenantSitesMFA(com, a, a[4], urls(7)), long.Parse(a[5]), long.Parse(a[6]), out found);
                    return Result(method, rc, found);
                case "RunBackupMFA":
                    ISharePointObjectCollection picked = urls(7).Length == 0 ? new SharePointObjectCollection()
                        : Pick(BrowseForBackup(com, a[0], urls(7), "BeginBrowseForBackupMFA", (out SharePointObject r) => com.BeginBrowseForBackupMFA(a[0], a[1], a[2], Pfx(a[3]), a[4], out r, Environment.UserName, "", ".")), urls(7));
                    return Result(method, com.RunBackupMFA(a[0], a[1], a[2], Pfx(a[3]), a[4], a[5] == "full", a[6], picked), null);
                case "RunBackupMultipleSiteMFA":
                    bool autoMFA = a[7] == "auto";
                    var sitesMFA = new RootSiteUrlCollection();
                    foreach (string site in autoMFA ? new string[0] : urls(8))
                    {
                        sitesMFA.AddItem(new RootSiteUrlObject { RootSiteUrl = site, SharePointObjectCollection = new SharePointObjectCollection() });
                    }
                    var excludedMFA = autoMFA ? TenantSitesMFA(com, a, a[6], urls(8)) : new SharePointObjectCollection();
                    return Result(method, com.RunBackupMultipleSiteMFA(a[0], a[1], Pfx(a[2]), a[3], a[4] == "full", a[5], sitesMFA, autoMFA, excludedMFA, a[6]), null);
                case "RunRestoreToOriginalMFA":
                    return Result(method, com.RunRestoreToOriginalMFA(a[0], a[1], a[2], Pfx(a[3]), a[4], a[5], Options(a[6]), Pick(BrowseForRestore(com, a[5], urls(7)), urls(7))), null);
                case "RunRestoreToOriginalMultiSiteMFA":
                    return Result(method, com.RunRestoreToOriginalMultiSiteMFA(a[0], a[1], Pfx(a[2]), a[3], a[4], Options(a[5]), PickPerSite(BrowseForRestore(com, a[4], urls(6)), urls(6))), null);
                case "RunRestoreToNewSiteMFA":
                    return Result(method, com.RunRestoreToNewSiteMFA(a[0], a[1], a[2], Path.GetFullPath(a[3]), a[4], a[5], Options(a[6]), Pick(BrowseForRestore(com, a[5], urls(7)), urls(7)), "ClientCertificate"), null);
                case "BeginBrowseForRestore":
                    SharePointObject root;
                    Console.WriteLine("BeginBrowseForRestore returned {0}", com.BeginBrowseForRestore(a[0], a[1], a[2], out root));
                    Print(a[0], root);
                    BrowseForRestore(com, a[3], null);
                    return 0;
                case "BeginBrowseForBackupMultipleSite":
                    rc = com.BeginBrowseForBackupMultipleSite(a[0], a[1], out found, a[2]);
                    return Result(method, rc, found);
                case "AutoProtectBrowseForBackupMultipleSite":
                    rc = com.AutoProtectBrowseForBackupMultipleSite(a[0], a[1], a[2], out found, TenantSites(com, a[0], a[1], a[2], urls(3)));
                    return Result(method, rc, found);
                case "CheckMultipleSiteUserAccess":
                    rc = com.CheckMultipleSiteUserAccess(a[0], a[1], TenantSites(com, a[0], a[1], a[2], urls(5)), long.Parse(a[3]), long.Parse(a[4]), out found);
                    return Result(method, rc, found);
                case "RunBackup":
                    ISharePointObjectCollection items = urls(5).Length == 0 ? new SharePointObjectCollection()
                        : Pick(BrowseForBackup(com, a[0], urls(5), "BeginBrowseForBackup", (out SharePointObject r) => com.BeginBrowseForBackup(a[0], a[1], a[2], out r)), urls(5));
                    return Result(method, com.RunBackup(a[0], a[1], a[2], a[3] == "full", a[4], items), null);
                case "RunBackupMultipleSite":
                    bool auto = a[5] == "auto";
                    var sites = new RootSiteUrlCollection();
                    foreach (string site in auto ? new string[0] : urls(6))
                    {
                        sites.AddItem(new RootSiteUrlObject { RootSiteUrl = site, SharePointObjectCollection = new SharePointObjectCollection() });
                    }
                    var excluded = auto ? TenantSites(com, a[0], a[1], a[4], urls(6)) : new SharePointObjectCollection();
                    return Result(method, com.RunBackupMultipleSite(a[0], a[1], a[2] == "full", a[3], sites, auto, excluded, a[4]), null);
                case "RunRestoreToDisk":
                    return Result(method, com.RunRestoreToDisk(a[0], a[1], Options(a[2]), Pick(BrowseForRestore(com, a[0], urls(3)), urls(3))), null);
                case "RunRestoreToDiskMultiSite":
                    return Result(method, com.RunRestoreToDiskMultiSite(a[0], a[1], Options(a[2]), PickPerSite(BrowseForRestore(com, a[0], urls(3)), urls(3))), null);
                case "RunRestoreToOriginal":
                    return Result(method, com.RunRestoreToOriginal(a[0], a[1], a[2], a[3], Options(a[4]), Pick(BrowseForRestore(com, a[3], urls(5)), urls(5))), null);
                case "RunRestoreToOriginalMultiSite":
                    return Result(method, com.RunRestoreToOriginalMultiSite(a[0], a[1], a[2], Options(a[3]), PickPerSite(BrowseForRestore(com, a[2], urls(4)), urls(4))), null);
                case "RunRestoreToNewSite":
                    return Result(method, com.RunRestoreToNewSite(a[0], a[1], a[2], a[3], Options(a[4]), Pick(BrowseForRestore(com, a[3], urls(5)), urls(5))), null);
                default:
                    Console.Error.WriteLine("unknown method {0}", method);
                    return 2;
            }
        }

        /// <summary>The site's tree as the backup browser shows it: the site, then the children of every site in it, then the end of the browse.</summary>
        private static List<KeyValuePair<string, SharePointObject>> BrowseForBackup(PellaraSharePoint com, string site, string[] wanted, string method, BeginBrowse begin)
        {
            SharePointObject root;
            int rc = begin(out root);
            Console.WriteLine("{0} returned {1}", method, rc);
            var tree = new List<KeyValuePair<string, SharePointObject>>();
            if (rc == 0)
            {
                Walk(tree, site, root, wanted, o =>
                {
                    ISharePointObjectCollection children;
                    Console.WriteLine("BrowseChildrenForBackup returned {0}", com.BrowseChildrenForBackup(o.Url, out children));
                    return children;
                });
            }
            Console.WriteLine("EndBrowseForBackup returned {0}", com.EndBrowseForBackup(site));
            return tree;
        }

        /// <summary>The backup's tree as the restore browser shows it: the backed-up sites, then the children of each object.</summary>
        private static List<KeyValuePair<string, SharePointObject>> BrowseForRestore(PellaraSharePoint com, string session, string[] wanted)
        {
            ISharePointObjectCollection roots;
            Console.WriteLine("BrowseChildrenForRestore returned {0}", com.BrowseChildrenForRestore(session, new SharePointObject(), out roots));
            var tree = new List<KeyValuePair<string, SharePointObject>>();
            foreach (SharePointObject root in Items(roots))
            {
                Walk(tree, root.GetUrl_RB().RootUrl, root, wanted, o =>
                {
                    ISharePointObjectCollection children;
                    Console.WriteLine("BrowseChildrenForRestore returned {0}", com.BrowseChildrenForRestore(session, o, out children));
                    return children;
                });
            }
            return tree;
        }

        /// <summary>Prints the object and opens it (all objects but items, when wanted is null; else those on the way to a wanted url).</summary>
        private static void Walk(List<KeyValuePair<string, SharePointObject>> tree, string path, SharePointObject o, string[] wanted, Func<SharePointObject, ISharePointObjectCollection> children)
        {
            Print(path, o);
            tree.Add(new KeyValuePair<string, SharePointObject>(path, o));
            if (o.Type != Other && (wanted == null || wanted.Any(u => u.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))))
            {
                foreach (SharePointObject child in Items(children(o)))
                {
                    Walk(tree, path + "/" + child.Title, child, wanted, children);
                }
            }
        }

        private static SharePointObjectCollection Pick(List<KeyValuePair<string, SharePointObject>> tree, string[] urls)
        {
            var picked = new SharePointObjectCollection();
            foreach (string url in urls)
            {
                var match = tree.Where(p => string.Equals(p.Key, url, StringComparison.OrdinalIgnoreCase)).ToList();
                if (match.Count == 0)
                {
                    Console.WriteLine("not in the tree, left out: {0}", url);
                }
                match.ForEach(p => picked.AddItem(p.Value));
            }
            return picked;
        }

        /// <summary>The picked objects per site collection (a root of the backup's tree).</summary>
        private static RootSiteUrlCollection PickPerSite(List<KeyValuePair<string, SharePointObject>> tree, string[] urls)
        {
            var sites = new RootSiteUrlCollection();
            foreach (var root in tree.Where(p => p.Value.GetParentSiteUrl_RB().Count == 0))
            {
                string[] inSite = urls.Where(u => string.Equals(u, root.Key, StringComparison.OrdinalIgnoreCase) || u.StartsWith(root.Key + "/", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (inSite.Length > 0)
                {
                    sites.AddItem(new RootSiteUrlObject { RootSiteUrl = root.Key, SharePointObjectCollection = Pick(tree, inSite) });
                }
            }
            foreach (string url in urls.Where(u => !tree.Any(p => string.Equals(p.Key, u, StringComparison.OrdinalIgnoreCase))))
            {
                Console.WriteLine("not in the tree, left out: {0}", url);
            }
            return sites;
        }

        /// <summary>The tenant's sites of the type whose url is given; a url the tenant does not list is passed with its url only.</summary>
        private static SharePointObjectCollection TenantSites(PellaraSharePoint com, string user, string password, string siteType, string[] urls)
        {
            return TenantSites(urls, siteType, () =>
            {
                ISharePointObjectCollection all;
                Console.WriteLine("BeginBrowseForBackupMultipleSite returned {0}", com.BeginBrowseForBackupMultipleSite(user, password, out all, siteType));
                return all;
            });
        }

        /// <summary>The same with the application's sign-in (a[0..3]), logging on the account the host runs as.</summary>
        private static SharePointObjectCollection TenantSitesMFA(PellaraSharePoint com, string[] a, string siteType, string[] urls)
        {
            return TenantSites(urls, siteType, () =>
            {
                ISharePointObjectCollection all;
                Console.WriteLine("BeginBrowseForBackupMultipleSiteMFA returned {0}",
                    com.BeginBrowseForBackupMultipleSiteMFA(a[0], a[1], Pfx(a[2]), a[3], out all, siteType, Environment.UserName, "", "."));
                return all;
            });
        }

        private static SharePointObjectCollection TenantSites(string[] urls, string siteType, Func<ISharePointObjectCollection> browse)
        {
            var picked = new SharePointObjectCollection();
            if (urls.Length == 0)
            {
                return picked;
            }
            List<SharePointObject> sites = Items(browse());
            foreach (string url in urls)
            {
                SharePointObject site = sites.FirstOrDefault(s => string.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase));
                if (site == null)
                {
                    Console.WriteLine("not among the tenant's sites, passed with its url only: {0}", url);
                }
                picked.AddItem(site ?? new SharePointObject { Url = url, SiteUrlType = siteType });
            }
            return picked;
        }

        /// <summary>The certificate data the agent hands over: the .pfx file's bytes in base64.</summary>
        private static string Pfx(string file)
        {
            return Convert.ToBase64String(File.ReadAllBytes(file));
        }

        private static string Options(string options)
        {
            return string.Join("\n", options.Split(';'));
        }

        private static List<SharePointObject> Items(ISharePointObjectCollection collection)
        {
            var items = new List<SharePointObject>();
            if (collection != null)
            {
                collection.ResetPosition();
                for (int i = collection.GetCount(); i > 0; i--)
                {
                    items.Add(collection.GetNext());
                }
            }
            return items;
        }

        private static int Result(string method, int rc, ISharePointObjectCollection objects)
        {
            Console.WriteLine("{0} returned {1}", method, rc);
            int n = 0;
            foreach (SharePointObject o in Items(objects))
            {
                Print("#" + ++n, o);
            }
            return 0;
        }

        private static void Print(string path, SharePointObject o)
        {
            if (o == null)
            {
                return;
            }
            string type = o.Type == null ? "" : ((DisplayItemType)int.Parse(o.Type)).ToString();
            Console.WriteLine("  {0}\n    title: {1}; type: {2}; site type: {3}\n    url: {4}\n    parents: {5}", path, o.Title, type, o.SiteUrlType, o.Url, o.ParentSiteUrl);
        }

        private sealed class Observer : ISPObserver
        {
            public void update(string topic, string key, string value)
            {
                Console.WriteLine("observer [{0}] {1}: {2}", topic, key, value);
            }
        }
    }
}
