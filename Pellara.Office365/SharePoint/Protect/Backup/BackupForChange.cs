/*
 * Backs up one SharePoint site collection into local SQLite catalogs by reconciling what the
 * server reports now with what earlier runs stored. The constructor loads the site over CSOM,
 * settles which id names the catalog files and opens DataAccessForBackupChange; Backup then builds
 * the selection tree, collects the planned webs and lists, and walks site, web, list, list item
 * and file in that order. At each level, change-log entries or a full enumeration, stored
 * incomplete records and plan differences are merged per object id, classified as add, update or
 * delete, loaded from the server, written through the Ddl calls, and then descended into. With
 * CloudConfig.IsUseMemoryFix on, list items are taken in CAML windows, and the paging position,
 * item index and need2ContinueInBatch live in public fields, so a run started with
 * need2ContinueInBatch above zero resumes unfinished lists through the Interval methods. Download
 * failures are counted, appended to a per-job skipped-files log and rethrown.
 */
#region Using Directives
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Network.Utils;
using Pellara.Office365.SharePoint.Network.Utils.File;
using Pellara.Office365.SharePoint.Protect;
using Pellara.Office365.SharePoint.Protect.Backup;
using Pellara.Office365.SharePoint.Protect.Backup.Util;
using Pellara.Office365.SharePoint.Util.Tree;
using Microsoft.SharePoint.Client;
using Microsoft.Online.SharePoint.TenantAdministration;

using DataAccessForBackupChange = Pellara.Office365.SharePoint.Protect.Backup.DataAccessForBackupChange;
using SharePointContextPool = Pellara.Office365.SharePoint.Network.SharePointContextPool;
using ContextManager = Pellara.Office365.SharePoint.Db.ContextManager;
using Pellara.Office365.Log;

using System.Data.SQLite;



using System.Runtime;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using System;
using System.Collections.Generic;
using Pellara.Office365.SharePoint.Db.DbModel.Site;
using Pellara.Office365.SharePoint.Model;
#endregion

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    using ChangeWithReason = Pellara.Office365.SharePoint.Protect.Backup.Util.ChangeWithReason;
    using ChangeUtils = Pellara.Office365.SharePoint.Protect.Backup.Util.ChangeUtils;

    /// <summary>
    /// An instance works on one site collection. Backup ends by calling Dispose in its finally
    /// block, which sets the database accessor to null, so anything that touches the database after
    /// Backup returns needs a new instance. State shared by the whole run includes the planned web
    /// and list maps filled once from the tree, _siteInfo, which is appended to as webs and lists
    /// are visited, and the resume dictionaries used by batched item processing.
    /// </summary>
    public class BackupForChange : IDisposable
    {
        /// <summary>
        /// Describes catalog file names and local destination folders. GetArcSite fills the
        /// site-level fields, DealEachWeb appends one WebsInfo per web, and DealEachList appends
        /// each list to the last WebsInfo in the list. Because of that, a web's lists must be
        /// handled directly after the web itself, which is the order DealEachWeb follows.
        /// </summary>
        public SiteInfo _siteInfo;
        /// <summary>
        /// 0 means there is no unfinished batch. It is set to 1 when batched item processing stops
        /// while a list still has a positive saved index, and it is reset to 0 by the change-log
        /// paths. When it is above zero at the start of Backup, stored webs are taken as updates
        /// without a server query, and lists resume through DealEachListInterval.
        /// </summary>
        public int need2ContinueInBatch;

        /// <summary>
        /// Id used in the names of the site, web and list catalog files and passed to
        /// DataAccessForBackupChange. GetCatalogIdForSite overwrites it on every call, and
        /// GetArcSite calls it again during Backup.
        /// </summary>
        private Guid _rootSiteId;
        /// <summary>
        /// Folder that holds the SQLite catalogs and Version.log, and that is passed to the
        /// download helpers as the destination root.
        /// </summary>
        private string _rootFolder;
        /// <summary>
        /// The user name and password are only handed to CreateBackupTreeWorkFlow when the
        /// selection tree is built.
        /// </summary>
        private string _userName;
        private string _password;

        /// <summary>
        /// Picks the catalog id when catalogs from two naming schemes can sit side by side in
        /// _rootFolder. If the legacy-named file is absent, or if a file named after siteId also
        /// exists, siteId wins. When both exist, the legacy file is renamed to SiteLegacy_..., and
        /// the copy in _tempCatalogPath plus anything left at the legacy path are deleted. When
        /// only the legacy file exists, its stored site record decides the id. Errors are logged,
        /// not thrown.
        /// </summary>
        private Guid GetCatalogIdForSite(Guid siteId)
        {
            Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format(" GetCatalogIdForSite Start for the site : {0}", siteId));
            try
            {
                // The legacy file name is built from this local, not from siteId, so the two names
                // differ whenever the two ids differ.
                Guid rootSiteId = Guid.Empty;
                bool usenewvalues = true;
                // Setting the field first means any exception thrown later in the method still
                // leaves siteId as the returned id.
                this._rootSiteId = siteId;
                // Path under the first naming scheme, checked first because its presence decides
                // whether any migration or lookup is needed.
                var guidsitecatalogPath = System.IO.Path.Combine(this._rootFolder, string.Format("Site_{0}_Catalog.sqlite", rootSiteId));

                if (IOEx.FileExist(guidsitecatalogPath, false)) // check if first format exists - legacy first format
                {
                    
                    LogFactory.LogInstance.WriteInfo(string.Format("Legacy way of the catalog file is present."));
                    // Path under the second naming scheme, named after the live site id passed in.
                    var sitecatalogPath = System.IO.Path.Combine(this._rootFolder, string.Format("Site_{0}_Catalog.sqlite", siteId)); // check if the new format exists - second format
                    // Only the legacy file has been seen so far, so the old id is assumed unless
                    // the newer file turns out to exist as well.
                    usenewvalues = false;
                    // Both files exist: the newer catalog is used and the legacy file is moved
                    // aside, so the next run takes the fast path.
                    if (IOEx.FileExist(sitecatalogPath, false))
                    {
                        LogFactory.LogInstance.WriteInfo(string.Format("Legacy way of the catalog and new way of catalog file present. Use the newer one and rename the legacy catalog file."));
                        usenewvalues = true;
                        try
                        {
                            // The two deletes below run only if FileMove reports success. A failed
                            // rename is logged as a warning, and the newer catalog is still
                            // chosen.
                            if (IOEx.FileMove(guidsitecatalogPath, System.IO.Path.Combine(this._rootFolder, string.Format("SiteLegacy_{0}_Catalog.sqlite", rootSiteId)), false, false)) // rename the first format to legacy
                            {
                                // Each delete has its own try block, so a failure in one is logged
                                // as a warning and does not stop the other.
                                try
                                {
                                    IOEx.FileDelete(System.IO.Path.Combine(this._tempCatalogPath, string.Format("Site_{0}_Catalog.sqlite", rootSiteId)), false);
                                }
                                catch (Exception ex)
                                {

                                    Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format(" Failed to delete site dbfile, {0}, Exception {1}", System.IO.Path.Combine(this._tempCatalogPath, string.Format("Site_{0}_Catalog.sqlite", rootSiteId)), ex.Message.ToString()));
                                }

                                try
                                {
                                    IOEx.FileDelete(guidsitecatalogPath, false);
                                }
                                catch (Exception ex)
                                {

                                    Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format(" Failed to delete site dbfile, {0}, Exception {1}", guidsitecatalogPath, ex.Message.ToString()));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format(" Failed to rename site dbfile, {0}, Exception {1}", guidsitecatalogPath, ex.Message.ToString()));
                        }
                    }
                }
                else
                {
                    LogFactory.LogInstance.WriteInfo(string.Format("Legacy way of the catalog file is doesn't present."));
                }

                LogFactory.LogInstance.WriteInfo(string.Format(" Using new catalog file format ? : {0}", usenewvalues));

                // Only the legacy catalog exists. It is opened and its site record for _rootUrl is
                // read. If the stored id equals siteId, the legacy local id is kept; if not,
                // siteId is used. If no record or accessor comes back, _rootSiteId keeps the
                // siteId set at the top.
                if (!usenewvalues) // means need to use the old value
                {
                    // Reads the catalog named by the legacy local id in _rootFolder.
                    Pellara.Office365.SharePoint.Db.ISharePointDbAccessForRestore dbaccessforsite = new Pellara.Office365.SharePoint.Db.ISharePointDbAccessForRestore(this._rootFolder, rootSiteId);
                    if (dbaccessforsite != null)
                    {
                        ArcSiteInfo siteinfotemp = dbaccessforsite.GetArcSiteInfo(this._rootUrl);
                        if (siteinfotemp != null)
                        {
                            if (siteinfotemp.Id == siteId)
                            {
                                this._rootSiteId = rootSiteId;
                            }
                            else
                            {
                                this._rootSiteId = siteId;
                            }
                        }
                    }
                }
                else
                {
                    // No legacy file, or both files present: the live site id names the catalog.
                    this._rootSiteId = siteId;
                }
            }
            catch (Exception ex)
            {
               
                // Failures are logged at info level and swallowed. The caller receives whatever
                // _rootSiteId holds at that moment.
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format(" GetCatalogIdForSite Exception,  {0}", ex.Message.ToString()));

            }
            Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format(" GetCatalogIdForSite End,  _rootSiteId :{0}", _rootSiteId));
            return this._rootSiteId;
        }


        /// <summary>
        /// Maps a list id to the item index where batched processing stopped. 0 means the list is
        /// finished. A value above 0 makes DealWebLists resume that list through
        /// DealEachListInterval when need2ContinueInBatch is set.
        /// </summary>
        public Dictionary<Guid, int> g_listID_Lastpos = null;
        /// <summary>
        /// Maps a list id to the CAML paging position saved when batched processing stopped. A null
        /// position means the enumeration reached its last page.
        /// </summary>
        public Dictionary<Guid, ListItemCollectionPosition> g_list_GUID = null;
        /// <summary>
        /// Webs with their change decision, as returned by the last UpdateWebsInSite call and
        /// iterated by Backup.
        /// </summary>
        public IEnumerable<ArcWebWithChange> g_allArcWebs = null;
        /// <summary>
        /// Lists of the web handled most recently, with their change decision. It is overwritten
        /// for each web in the normal (non-resume) path.
        /// </summary>
        public IEnumerable<ArcListWithChange> g_allLists = null;
        /// <summary>
        /// Number of planned webs. It is set only in the IsUseMemoryFix branch of Backup.
        /// </summary>
        public int _validWebsInPlanCount = 0;

        /// <summary>
        /// The order of work matters here. All fields are assigned before GetCatalogIdForSite runs,
        /// because that method reads _rootFolder, _tempCatalogPath and _rootUrl. The database
        /// accessor is created only after the catalog id is settled, since it opens the catalog by
        /// that id. Construction makes a CSOM call and lets its exceptions propagate. If the
        /// converted site is null, _rootSiteId keeps its default value.
        /// </summary>
        protected internal BackupForChange(string rootFolder, string userName, string password, string rootUrl, bool isFull, string tempCatalogPath)
        {
            this._rootFolder = rootFolder;
            this._userName = userName;
            this._password = password;
            this._rootUrl = rootUrl;
            this._isFull = isFull;
            
            // Second location from which the legacy catalog copy is removed during the catalog
            // migration in GetCatalogIdForSite.
            this._tempCatalogPath = tempCatalogPath;
            this._siteInfo = new SiteInfo()
            {
                Webs = new List<WebsInfo>()
            };

            
            // CSOM wrapper bound to the root URL. It is used for every server load in this class
            // except the tree build and file downloads.
            this._csomService = new Office365.SharePoint.Protect.Backup.Util.ArcCsomServer(rootUrl);

            var site = DataConvertToDb.ConvertToArcSite(this._csomService.LoadSite());

            if (site !=null)
            {
                if (site != null)
                {
                   // May rename or delete catalog files on disk as a side effect (see
                   // GetCatalogIdForSite).
                   this._rootSiteId = GetCatalogIdForSite(site.Id);
                }
            }

            
            // Opens the catalog named by the settled _rootSiteId. All Ddl and Query calls below go
            // through this accessor.
            this._dbAccessForBackupChange = new DataAccessForBackupChange(rootFolder, this._rootSiteId);
            this.need2ContinueInBatch = 0;
        }

        /// <summary>
        /// Must be set before Backup, because BuildTree dereferences it. An empty collection is
        /// filled with the root web, which selects the whole site.
        /// </summary>
        public SelectedItemCollection SelectedItems { get; set; }

        /// <summary>
        /// Root site URL. It is compared with web URLs in IsWebInvalid and used as the key for
        /// SharePointContextPool.
        /// </summary>
        protected UriEx _rootUrl;
        /// <summary>
        /// True for a full backup. Every web, list and item is then enumerated as new instead of
        /// being read from the change log, and the Ddl calls receive it as their "new" flag.
        /// </summary>
        protected bool _isFull;

        /// <summary>
        /// Folder checked for the legacy catalog copy that GetCatalogIdForSite deletes.
        /// </summary>
        private string _tempCatalogPath;
        protected DataAccessForBackupChange _dbAccessForBackupChange;

        /// <summary>
        /// Webs kept from the tree, keyed by id. These gate which changes are kept and which stored
        /// webs count as deleted. The field stays null when BuildTree returns no tree, and Backup
        /// returns before reading it in that case.
        /// </summary>
        private Dictionary<Guid, IArcWeb> _validWebsInPlan { get; set; }
        /// <summary>
        /// Lists kept from the tree, keyed by id across every web. Per-web subsets are taken by
        /// ParentWebId.
        /// </summary>
        private Dictionary<Guid, IArcList> _validListsInPlan { get; set; }

        private Office365.SharePoint.Protect.Backup.Util.ArcCsomServer _csomService { get; set; }

        /// <summary>
        /// Counts failed downloads. It is incremented with Interlocked because downloads may run on
        /// a background Task in DealListItemsByCountInterval.
        /// </summary>
        public long SkippedFileCount = 0;

        /// <summary>
        /// Converter from CSOM objects to the Arc* models stored in the catalog. One instance is
        /// shared by every method.
        /// </summary>
        DataConvertToDb DataConvertToDb = new DataConvertToDb();
        /// <summary>
        /// Runs the steps in this order: site properties (whose template is published to
        /// CloudConfig), the selection tree, the planned webs and lists, the site record, group
        /// info, the stored and incomplete webs, the site change query, and the web decisions
        /// written by UpdateWebsInSite. It then processes each web, including its lists, items and
        /// files, and finally calls UpdateDb. The two IsUseMemoryFix branches differ only in
        /// recording _validWebsInPlanCount.
        /// </summary>
        public virtual void Backup()
        {
            try
            {

                ArcSiteProperties siteProperties = GetArcSiteProperties();
                if (siteProperties != null)
                {
                    // Recorded globally before any web is processed, so code that reads
                    // CurrentSiteTemplate sees this site's template.
                    Office365.Exchange.Util.Setting.CloudConfig.Instance.CurrentSiteTemplate = siteProperties.Template;
                    Office365.Log.LogFactory.LogInstance.WriteInfo($"Current Site Template : {siteProperties.Template}");
                }
                else
                {
                    Office365.Log.LogFactory.LogInstance.WriteInfo($"Unable to get the site properties");
                }
                SharePointTreeWithSelect tree = BuildTree();

                // With no tree, only the list map is created. The empty map triggers the early
                // return below, before the web map is ever read.
                if (tree == null)
                    _validListsInPlan = new Dictionary<Guid, IArcList>(0);
                else
                {
                    InitValidWebsAndLists(tree);
                }

                // Nothing planned to back up: Backup logs a warning and returns normally. The
                // finally block still disposes the instance.
                if (_validListsInPlan.Count == 0)
                {
                    LogFactory.LogInstance.WriteWarning("!!!No list need to backup, so set backup job as failed!!!");
                    return;
                }

                ArcSiteInfo arcSite = null;
                try
                {
                    // GetArcSite also settles _rootSiteId again and fills the site-level _siteInfo
                    // fields. Any exception is logged and rethrown unchanged.
                    arcSite = GetArcSite(); // this is the common point where the 404 errors are thrown
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteWarning("!!!Unable to get the SIte information!!!");
                    if(ex.Message.Contains("404") | ex.Message.Contains("404"))
                    {
                        LogFactory.LogInstance.WriteWarning("Delete the catalog information in case of the incremental backup job, also delete the respected data");
                    }
                    throw;
                }

                // The group is looked up by the site title. It is skipped when the site properties
                // could not be read.
                ArcO365GroupInfo arcGroupInfo = siteProperties != null ? GetO365GroupInfo(siteProperties.Title) : null;
                // Hands the resume flag to the database layer before any Ddl call runs.
                this._dbAccessForBackupChange._need2Continue = need2ContinueInBatch;
                string newSiteChangeToken = string.Empty;

                // Stored webs are read before UpdateWebsInSite runs, because that method compares
                // them with the plan to find added and deleted webs.
                IEnumerable<ArcWeb> existArcWebs = this._dbAccessForBackupChange.QueryAllWebs();

                IEnumerable<ArcWebIncomplete> webIncompleteds = null;
                // Webs recorded as incomplete by earlier runs. Their change history is merged back
                // in so they are retried.
                webIncompleteds = GetWebIncompletedInSite();


                if (Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.IsUseMemoryFix)
                {
                    IEnumerable<ChangeWithReason> allWebChanges = null;
                    allWebChanges = GetWebChangesInSite(arcSite, ref newSiteChangeToken);

                    // newSiteChangeToken was filled by GetWebChangesInSite through ref. It stays
                    // empty on full runs and is passed on to DdlWebs.
                    this.g_allArcWebs = UpdateWebsInSite(existArcWebs, webIncompleteds, allWebChanges, arcSite, siteProperties, arcGroupInfo, newSiteChangeToken, _isFull);

                    this._validWebsInPlanCount = this._validWebsInPlan.Count;
                    // Each web gets its metadata and then its lists handled before the next web
                    // begins. This keeps _siteInfo lists attached to the right web.
                    foreach (ArcWebWithChange webChange in this.g_allArcWebs)
                    {
                        this.DealEachWeb(webChange);
                    }
                }
                else
                {
                    IEnumerable<ChangeWithReason> allWebChanges = GetWebChangesInSite(arcSite, ref newSiteChangeToken);

                    this.g_allArcWebs = UpdateWebsInSite(existArcWebs, webIncompleteds, allWebChanges, arcSite, siteProperties, arcGroupInfo, newSiteChangeToken, _isFull);
                    foreach (ArcWebWithChange webChange in this.g_allArcWebs)
                    {
                        this.DealEachWeb(webChange);
                    }
                }
                // Runs only after every web has been written, so the PID and parent-id fix-ups see
                // the complete set of rows.
                UpdateDb();
            }
            finally
            {
                // Runs even when an exception is thrown, which releases the SQLite pools however
                // Backup ends.
                this.Dispose();
            }
        }

        /// <summary>
        /// Creates an empty Version.log in the catalog folder.
        /// </summary>
        private void WriteVersionLog()
        {
            string versionFile = IOEx.PathCombine(_rootFolder, "Version.log");

            IOEx.CreateFile(versionFile, false);
        }

        

        /// <summary>
        /// Clears the accessor reference, flushes ContextManager output, and clears every pooled
        /// System.Data.SQLite connection in the process, not only this instance's. Clearing the
        /// pools closes pooled handles on the catalog files.
        /// </summary>
        public virtual void Dispose()
        {
            this._dbAccessForBackupChange = null;

            ContextManager.Instance.Output();
            SQLiteConnection.ClearAllPools();
        }

        /// <summary>
        /// function to get the web Incompleted in site
        /// </summary>
        /// <returns></returns>
        protected virtual IEnumerable<ArcWebIncomplete> GetWebIncompletedInSite()
        {
             // Read from the site catalog. The records are keyed by web id alone.
             return _dbAccessForBackupChange.QueryWebIncompleted();// Web Ids are unique -> so no need to pass the parent ID
        }


        /// <summary>
        /// function to form the web changes
        /// </summary>
        /// <param name="arcSite"></param>
        /// <param name="newChangeToken"></param>
        /// <returns></returns>
        protected virtual IEnumerable<ChangeWithReason> GetWebChangesInSite(ArcSiteInfo arcSite, ref string newChangeToken)
        {
            // On full runs, every planned web is enumerated as new and newChangeToken is left as
            // the caller passed it. On incremental runs, arcSite carries the stored token from the
            // catalog, the change log is queried from it, and newChangeToken is then replaced by
            // the token of the site loaded just before the query. If the shared SiteChangeUtil
            // sets needFull, the result falls back to a full enumeration of the planned webs.
            IEnumerable<ChangeWithReason> webChanges = null;

            if (this._isFull)
            {
                webChanges = Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.SiteChangeUtil.GetChangeForNew(this._rootUrl, this._rootUrl, Guid.Empty, Guid.Empty, this._validWebsInPlan.Keys, null);
            }
            else
            {
                // Loads the live site to take its current change token, which becomes the token
                // stored for the next run.
                Site siteWithChange = this._csomService.LoadSite();
                var site = DataConvertToDb.ConvertToArcSite(siteWithChange);
                // arcSite.ChangeToken is the token saved by the previous run, because GetArcSite
                // returns the stored site record on incremental runs.
                webChanges = Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.SiteChangeUtil.GetChange(this._rootUrl, this._rootUrl, Guid.Empty, arcSite.ChangeToken, out newChangeToken);
                newChangeToken = site.ChangeToken;
                // Resets a flag on the shared static utility after it has been used, so later
                // queries start from false.
                Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.SiteChangeUtil.m_bTokenChangeFromSP = false;
            }
            // needFull is read from the shared utility after either branch, so a flag set by the
            // query above triggers the full enumeration.
            if(Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.SiteChangeUtil.needFull)
            {
                LogFactory.LogInstance.WriteWarning($" performing full for the Web {_rootUrl} in the site, as unable to get the changes  ");

                webChanges = Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.SiteChangeUtil.GetChangeForNew(this._rootUrl, this._rootUrl, Guid.Empty, Guid.Empty, this._validWebsInPlan.Keys, null);

            }
            return webChanges;
        }


        /// <summary>
        /// function to build the tree of the webs and lists selected for backup
        /// </summary>
        /// <returns></returns>
        protected virtual SharePointTreeWithSelect BuildTree()
        {
            // build the tree
            CreateBackupTreeWorkFlow workFlow = new CreateBackupTreeWorkFlow(this._rootUrl, this._userName, this._password);

            // Enumerates the site's webs and lists into workFlow.SharePointTree using the stored
            // credentials.
            workFlow.DoBackup(this._rootUrl);

            SharePointTree tree = workFlow.SharePointTree;

            if (tree == null)
                return null;

            // An empty selection means the whole site: the root web is added as the only selected
            // item.
            if (SelectedItems.Count() == 0)
            {
                SelectedItems.Items.Add(new SelectedItem()
                {
                    Id = workFlow.RootWeb.Id,
                    Title = workFlow.RootWeb.Title,
                });
            }

            // The root node is marked ChildenSelected when the root web is in the selection, and
            // Unselected otherwise. BuildTree then propagates the selection to the descendants.
            SelectType selectType = SelectedItems.IsSelected(workFlow.RootWeb) ? SelectType.ChildenSelected : SelectType.Unselected;

            SharePointTreeWithSelect localTree = new SharePointTreeWithSelect(
                new TreeNode<ClientObjectWithSelect, Guid>()
                {
                    Data = new ClientObjectWithSelect()
                    {
                        ClientObject = workFlow.RootWeb,
                        SelectType = selectType,
                    },
                    Key = workFlow.RootWeb.Id
                });

            localTree.BuildTree(tree, this.SelectedItems);

            return localTree;
        }

        /// <summary>
        /// Walks the tree depth-first and keeps the webs and lists whose select type and URL make
        /// them part of the plan. The first node seen for an id is kept, and a later node with the
        /// same id is reported to ProgressManager as skipped. The callback returns true only for a
        /// kept or duplicate web; invalid webs and every list node return false.
        /// </summary>
        protected virtual void InitValidWebsAndLists(SharePointTreeWithSelect sharePointTreeWithSelect)
        {
            this._validWebsInPlan = new Dictionary<Guid, IArcWeb>();
            this._validListsInPlan = new Dictionary<Guid, IArcList>();

            sharePointTreeWithSelect.DFS((node, level) =>
                {
                    // Nodes that are not webs are handled below as lists, and their parent node is
                    // taken as the owning web.
                    if (node.Data.ClientObject is IArcWeb)
                    {
                        IArcWeb arcWeb = node.Data.ClientObject as IArcWeb;

                        // A web rejected by IsWebInvalid returns false before any duplicate check
                        // or progress report.
                        if (IsWebInvalid(arcWeb, node.Data.SelectType))
                            return false;

                        if (this._validWebsInPlan.ContainsKey(arcWeb.Id))
                        {
                             ProgressManager.Instance.WebSkipped(arcWeb.Url, arcWeb);
                        }
                        else
                        {
                            this._validWebsInPlan.Add(arcWeb.Id, arcWeb);
                        }
                        return true;
                    }

                    IArcList arcList = node.Data.ClientObject as IArcList;

                    // The parent node's object is cast to IArcWeb and passed to IsListInvalid and
                    // to the skip report.
                    IArcWeb parentWeb = node.ParentNode.Data.ClientObject as IArcWeb;

                    if (IsListInvalid(arcList, parentWeb, node.Data.SelectType))
                       return false;

                    if (this._validListsInPlan.ContainsKey(arcList.Id))
                    {
                        ProgressManager.Instance.ListSkipped(arcList.Title, parentWeb, arcList);
                    }
                    else
                    {
                        this._validListsInPlan.Add(arcList.Id, arcList);
                    }
                    return false;
                });
        }

        /// <summary>
        /// Both fix-ups run after all web, list and item rows of the run exist.
        /// </summary>
        protected virtual void UpdateDb()
        {
            this._dbAccessForBackupChange.UpdateIncrementPid();
            this._dbAccessForBackupChange.UpdateWebParentId();
        }

        /// <summary>
        /// Always reports success. Failures surface as exceptions from Backup instead.
        /// </summary>
        public virtual BackupResult GetBackupResult()
        {
            return BackupResult.Success;
        }

        /// <summary>
        /// Catalog id settled by GetCatalogIdForSite, which may differ from the live site id when a
        /// legacy catalog is in use.
        /// </summary>
        public Guid GetRootSiteGuid()
        {
            return this._rootSiteId;
        }
        public UriEx GetRootSiteUri()
        {
            return this._rootUrl;
        }

        /// <summary>
        /// function to get the root site information, used to check the change on RootSite 
        /// </summary>
        /// <returns></returns>
        private ArcSiteInfo GetArcSite()
        {
           

            // Loads the site again, separately from the constructor's load, so the id and URL
            // reflect the server at backup time.
            Site site = this._csomService.LoadSite();

            var arcsite = DataConvertToDb.ConvertToArcSite(site);

            // Re-runs the catalog choice, which may rename legacy files if a newer catalog
            // appeared since construction.
            this._rootSiteId = GetCatalogIdForSite(arcsite.Id);

           
            _siteInfo.SiteURL = arcsite.Url;
            // Arguments fill {2}{0}_{1} as Site_, the live site id and Catalog.sqlite, giving
            // Site_<siteId>_Catalog.sqlite. The live id is used even when _rootSiteId is a legacy
            // id.
            _siteInfo.SiteDBFileName = string.Format("{2}{0}_{1}", arcsite.Id.ToString(), "Catalog.sqlite", "Site_");
            _siteInfo.SiteDBFilePath = this._rootFolder;
            // Keeps the title from just after the first "/sites" and turns slashes into
            // backslashes. For "Team/sites/A", IndexOf gives 4, so Substring(5) is "sites/A",
            // which becomes "sites\A". When "/sites" is absent, IndexOf gives -1, and Substring(0)
            // keeps the whole title.
            _siteInfo.SiteLocalDestFolder = arcsite.Title.Substring(arcsite.Title.IndexOf("/sites") + 1).Replace("/", "\\");

            // Incremental runs need the previous run's site record, because its change token is
            // the starting point of the change query.
            if (!this._isFull)
            {
                //get old site data by orginal rootsite id
                
                ArcSiteInfo lastSite = this._dbAccessForBackupChange.QuerySite();
                // No stored record: the live site is returned, and its token becomes the starting
                // point instead.
                if (lastSite == null)
                    return arcsite;
                return lastSite;
            }
            else
            {
                return arcsite;
            }
        }

        /// <summary>
        /// Function to get the site properties
        /// </summary>
        /// <returns></returns>
        private ArcSiteProperties GetArcSiteProperties()
        {
            // Reads tenant-level site properties, which supply the template and the title used for
            // the group lookup.
            try
            {
                SiteProperties siteProperties = this._csomService.LoadSiteProperties();
                return DataConvertToDb.ConvertToArcSiteProperties(siteProperties);
            }
            catch (Exception ex)
            {
                // Any failure is turned into an activity-log entry with the
                // O365_SPO_No_Admin_access message key, and null is returned so Backup carries on
                // without template or group info.
                SharePoint.Util.MessageInfo messageInfo = ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, this._rootUrl, ResouceType.Site, "O365_SPO_No_Admin_access", this._rootUrl);
                if (messageInfo != null)
                {
                    ProgressManager.Instance.WriteActivityLog(messageInfo);
                }
            }
            return null;
        }


        /// <summary>
        /// Looks the group up by name and converts the result together with that name.
        /// </summary>
        private ArcO365GroupInfo GetO365GroupInfo(string GroupName)
        {
            var groupId = this._csomService.LoadGroupInfo(GroupName);
            return DataConvertToDb.ConvertToArcGroupInfo(groupId, GroupName);
        }

        /// <summary>
        /// Adds this web's catalog entry to _siteInfo, then handles its metadata and lists. A
        /// failure while building the entry is logged with its stack trace but does not stop the
        /// metadata or list processing after it.
        /// </summary>
        protected virtual void DealEachWeb(ArcWebWithChange web)
        {
            try
            {

                WebsInfo webInfo = new WebsInfo();

                // Arguments fill {2}{0}_{3}_{1} as Web_, the web id, _rootSiteId and
                // Catalog.sqlite, giving Web_<webId>_<rootSiteId>_Catalog.sqlite.
                webInfo.WebDBFileName = string.Format("{2}{0}_{3}_{1}", web.ClientObject.Id.ToString(), "Catalog.sqlite", "Web_", this._rootSiteId.ToString());
                webInfo.WebDBFilePath = IOEx.PathCombine(this._rootFolder, webInfo.WebDBFileName);
                // The destination folder is the site's destination folder joined with the web
                // title.
                webInfo.WebLocalDestFolder = IOEx.PathCombine(_siteInfo.SiteLocalDestFolder, web.ClientObject.Title);
                webInfo.ListsInfo = new List<ListsInfo>();
                this._siteInfo.Webs.Add(webInfo);


            }
            catch (Exception ex)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(String.Format("Exception occurred {0}", ex.Message.ToString()));
                Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(String.Format("Exception call stack {0}", ex.StackTrace.ToString()));

            }

            // Metadata runs before lists, and both run even if the _siteInfo entry above failed.
            this.DealWebMetaData(web);
            this.DealWebLists(web);
        }

        /// <summary>
        /// Decides, for each planned web, whether it is added, updated or unchanged, and writes web
        /// rows through DdlWebs. In resume mode (IsUseMemoryFix with need2ContinueInBatch above 0),
        /// each stored web still in the plan comes back as Update without a server query or DDL.
        /// Otherwise, stored webs are split into planned and dropped, changes are merged,
        /// classified, loaded and written, and the planned stored webs that were not touched are
        /// appended as NoChange.
        /// </summary>
        protected virtual IEnumerable<ArcWebWithChange> UpdateWebsInSite(IEnumerable<ArcWeb> arcWebsInDb, IEnumerable<ArcWebIncomplete> webIncompleted, IEnumerable<ChangeWithReason> webChanges, ArcSiteInfo siteInfo, ArcSiteProperties siteProps, ArcO365GroupInfo arcGroupInfo, string newChangeToken, bool isNew)
        {

            List<ArcWebWithChange> arcWebWithChanges = new List<ArcWebWithChange>(this._validWebsInPlan.Count);
            // Dictionary.Add below throws if the catalog returns the same web id twice.
            Dictionary<Guid, ArcWeb> validArcWebInDb = new Dictionary<Guid, ArcWeb>(arcWebsInDb.Count());

            if (Office365.Exchange.Util.Setting.CloudConfig.Instance.IsUseMemoryFix && this.need2ContinueInBatch > 0)
            {
                // Pairs each stored row with itself, so the web is treated as an update built from
                // its stored data.
                List<UpdateObj<ArcWeb>> allWebs = new List<UpdateObj<ArcWeb>>(this._validWebsInPlan.Count);
                foreach (ArcWeb arcInDb in arcWebsInDb)
                {
                    if (this._validWebsInPlan.ContainsKey(arcInDb.Id))
                    {
                        validArcWebInDb.Add(arcInDb.Id, arcInDb);
                        allWebs.Add(new UpdateObj<ArcWeb>(arcInDb, arcInDb));
                    }
                }

                foreach (UpdateObj<ArcWeb> web in allWebs)
                {
                    // A synthetic Insert change is attached so downstream code sees a change
                    // history. The ArcWebWithChange itself is marked Update.
                    arcWebWithChanges.Add(new ArcWebWithChange(web.NewData, ChangeReason.Update, new ChangeWithReason(new ChangeWebInfo(web.NewData.Id), new ChangeDetail(ChangeReason.Insert, DateTime.MinValue))));
                }
            }
            else
            {
                List<Guid> addedWebs = new List<Guid>();
                List<Guid> updateWebs = new List<Guid>();
                List<ArcWeb> deleteWebs = new List<ArcWeb>();
                // Stored webs that are no longer in the plan. They become synthetic Delete changes
                // in GetWebChangeDic.
                Dictionary<Guid, ArcWeb> deleteWebsInPlan = new Dictionary<Guid, ArcWeb>(Enumerable.Count(arcWebsInDb));

                foreach (ArcWeb arcInDb in arcWebsInDb)
                {
                    // Each stored web goes to exactly one of the two maps, depending on whether it
                    // is still planned.
                    if (this._validWebsInPlan.ContainsKey(arcInDb.Id))
                        validArcWebInDb.Add(arcInDb.Id, arcInDb);
                    else
                        deleteWebsInPlan.Add(arcInDb.Id, arcInDb);
                }

                List<IArcWeb> addWebInPlan = new List<IArcWeb>(this._validWebsInPlan.Count);
                // Full runs skip this step, because GetChangeForNew already returns every planned
                // web as new.
                if (!isNew)
                {
                    foreach (KeyValuePair<Guid, IArcWeb> validWeb in this._validWebsInPlan)
                    {
                        // Planned webs with no stored row: for example plan {A,B,C} and catalog
                        // {A,B,D} give C here and D in deleteWebsInPlan.
                        if (!validArcWebInDb.ContainsKey(validWeb.Key))
                            addWebInPlan.Add(validWeb.Value);
                    }

                    LogFactory.LogInstance.WriteInfo(string.Format("new in plan is {0}", addWebInPlan.Count));// new webs 
                }

                // When any source has something in it, the full reconcile runs. Otherwise only the
                // change token and site info are written.
                if (webChanges.Count() != 0
                    || webIncompleted.Count() != 0
                    || deleteWebsInPlan.Count() != 0
                    || addWebInPlan.Count != 0)
                {
                    Dictionary<Guid, ChangeWithReason> validChangesDic = GetWebChangeDic(webIncompleted, webChanges, deleteWebsInPlan, addWebInPlan);
                    // Continuing the example: C is classified as added and D as deleted, while A
                    // and B stay in validArcWebInDb.
                    GetWebChanges(addedWebs, updateWebs, validArcWebInDb, deleteWebs, deleteWebsInPlan, validChangesDic);

                    // Each planned web must be either stored or added. In the example, 3 planned
                    // equals 1 added plus 2 stored, so the check passes. A planned web with no row
                    // and no change breaks the equality and throws.
                    if (!(this._validWebsInPlan.Count == addedWebs.Count + validArcWebInDb.Count))
                        throw new Exception(string.Format("the code maybe something wrong, the count is not right."));

                    List<ArcWeb> addArcWebs;
                    List<ArcWebIncomplete> failedWebsCurrent;
                    List<UpdateObj<ArcWeb>> updateArcWebs;

                    // Loads added and updated webs from the server and pairs each updated web with
                    // its stored row.
                    LoadWebChanges(addedWebs, updateWebs, validArcWebInDb, validChangesDic, out addArcWebs, out failedWebsCurrent, out updateArcWebs);

                    // Writes adds, updates, deletes, failures and the new site change token in one
                    // call, together with the site, property and group records.
                    this._dbAccessForBackupChange.DdlWebs(addArcWebs, updateArcWebs, deleteWebs, failedWebsCurrent, newChangeToken, siteInfo, siteProps, arcGroupInfo, this._isFull);

                    // Only webs returned by the server load are listed here. An added or updated
                    // web that did not load appears neither here nor in the NoChange pass below.
                    foreach (ArcWeb webInfo in addArcWebs)
                    {
                        arcWebWithChanges.Add(new ArcWebWithChange(webInfo, ChangeReason.Insert, validChangesDic[webInfo.Id]));
                    }

                    foreach (UpdateObj<ArcWeb> webInfo in updateArcWebs)
                    {
                        arcWebWithChanges.Add(new ArcWebWithChange(webInfo.NewData, ChangeReason.Update, validChangesDic[webInfo.NewData.Id]));
                    }
                }
                else
                {
                    // Nothing changed, but the site token and site info are still written so the
                    // next run starts from the new token.
                    this._dbAccessForBackupChange.DdlWebs(null, null, null, null, newChangeToken, siteInfo, siteProps, arcGroupInfo, this._isFull);
                }

                // Planned stored webs that were neither added nor updated are returned as
                // NoChange. Their lists are still processed, but DealWebMetaData skips them.
                foreach (KeyValuePair<Guid, ArcWeb> arcInDbTemp in validArcWebInDb)
                {
                    if (addedWebs.Contains(arcInDbTemp.Value.Id))
                    {
                        continue;
                    }

                    if (updateWebs.Contains(arcInDbTemp.Value.Id))
                    {
                        continue;
                    }

                    arcWebWithChanges.Add(new ArcWebWithChange(arcInDbTemp.Value, ChangeReason.NoChange, null));
                }

                
            }

            return arcWebWithChanges;
        }

        /// <summary>
        /// Loads the added and updated webs from the server through _csomService.LoadWebs. A
        /// returned web found in addedWebs is an add; any other returned web is paired with its
        /// stored row as an update, so each such web must be in validArcWebInDb or the indexer
        /// throws.
        /// </summary>
        private void LoadWebChanges(List<Guid> addedWebs, List<Guid> updateWebs, Dictionary<Guid, ArcWeb> validArcWebInDb, Dictionary<Guid, ChangeWithReason> validChangesDic, out List<ArcWeb> addArcWebs, out List<ArcWebIncomplete> failedWebsCurrent, out List<UpdateObj<ArcWeb>> updateArcWebs)
        {
            addArcWebs = new List<ArcWeb>(addedWebs.Count);
            failedWebsCurrent = new List<ArcWebIncomplete>();
            updateArcWebs = new List<UpdateObj<ArcWeb>>(updateWebs.Count);
          
            List<Guid> webIdsToRetrive = new List<Guid>(addedWebs.Count + updateWebs.Count);
            webIdsToRetrive.AddRange(addedWebs);
            webIdsToRetrive.AddRange(updateWebs);

            // failedWebsCurrent is passed into the load and handed on to DdlWebs by the caller.
            IEnumerable<Web> loadWebs = this._csomService.LoadWebs(addedWebs, updateWebs, validChangesDic, failedWebsCurrent);
            var allWebs = DataConvertToDb.ConvertToArcWebs(loadWebs);

            foreach (ArcWeb webInfo in allWebs)
            {
                if (addedWebs.Contains(webInfo.Id))
                    addArcWebs.Add(webInfo);
                else
                {
                    ArcWeb existWeb = validArcWebInDb[webInfo.Id];
                    updateArcWebs.Add(new UpdateObj<ArcWeb>(existWeb, webInfo));
                }
            }
        }
        /// <summary>
        /// Maps each merged final change reason to a list. An Insert or Update flag, or an exact
        /// Move, makes the web an update when it is stored and an add when it is not. An exact
        /// Delete collects the row from either map, and ignores ids found in neither. Any other
        /// reason throws NotSupportedException.
        /// </summary>
        private static void GetWebChanges(List<Guid> addedWebs, List<Guid> updateWebs, Dictionary<Guid, ArcWeb> validArcWebInDb, List<ArcWeb> deleteWebs, Dictionary<Guid, ArcWeb> deleteWebsInPlan, Dictionary<Guid, ChangeWithReason> validChangesDic)
        {
            foreach (KeyValuePair<Guid, ChangeWithReason> validChange in validChangesDic)
            {
                ChangeWebInfo webInfo = 
                    (ChangeWebInfo)validChange.Value.Change;

                ChangeReason operType = validChange.Value.GetFinallyChangeDetail().Reason;
                // HasFlag is used, so combined reasons that include Insert land here first, and a
                // Delete combined with Insert or Update follows those branches.
                if (operType.HasFlag(ChangeReason.Insert))
                {
                    if (validArcWebInDb.ContainsKey(webInfo.WebId))
                        updateWebs.Add(webInfo.WebId);
                    else
                        addedWebs.Add(webInfo.WebId);
                }
                else if (operType.HasFlag(ChangeReason.Update))
                {
                    if (validArcWebInDb.ContainsKey(webInfo.WebId))
                        updateWebs.Add(webInfo.WebId);
                    else
                        addedWebs.Add(webInfo.WebId);
                }
                else if (operType == ChangeReason.Delete)
                {
                    ArcWeb webToDelete;
                    // The dropped-from-plan map is tried first, then the planned stored webs. A
                    // delete for an id found in neither map is ignored.
                    if (deleteWebsInPlan.TryGetValue(webInfo.WebId, out webToDelete) || validArcWebInDb.TryGetValue(webInfo.WebId, out webToDelete))
                        deleteWebs.Add(webToDelete);
                }
                else if (operType == ChangeReason.Move)
                {
                    if (validArcWebInDb.ContainsKey(webInfo.WebId))
                        updateWebs.Add(webInfo.WebId);
                    else
                        addedWebs.Add(webInfo.WebId);
                }
                else
                {
                    throw new NotSupportedException(string.Format("Not support the web [{0}] changeType [{1}]", webInfo.WebId, operType));
                }
            }
        }
        /// <summary>
        /// Builds one merged change per web id from four sources: planned webs missing from the
        /// catalog as Insert at DateTime.MinValue, stored incomplete records with their history,
        /// server changes, and stored webs dropped from the plan as Delete at the current time.
        /// After merging and sorting, only ids that are planned or dropped are kept.
        /// </summary>
        private Dictionary<Guid, ChangeWithReason> GetWebChangeDic(IEnumerable<ArcWebIncomplete> webIncompleted, IEnumerable<ChangeWithReason> webChanges, Dictionary<Guid, ArcWeb> deleteWebsInPlan, List<IArcWeb> addWebInPlan)
        {
            List<ChangeWithReason> allChangesWithIncompleted = new List<ChangeWithReason>(Enumerable.Count(webChanges));

            foreach (IArcWeb web in addWebInPlan)
            {
                allChangesWithIncompleted.Add(new ChangeWithReason(new ChangeWebInfo(web.Id), new ChangeDetail(ChangeReason.Insert, DateTime.MinValue)));
            }

            foreach (ArcWebIncomplete incompleted in webIncompleted)
            {
                allChangesWithIncompleted.Add(new ChangeWithReason(new ChangeWebInfo(incompleted.WebId), incompleted.GetChangeDetails()));
            }

            foreach (ChangeWithReason change in webChanges)
            {
                allChangesWithIncompleted.Add(change);
            }

            // One timestamp is shared by every synthetic delete in this call.
            DateTime deleteTime = DateTime.Now;
            foreach (KeyValuePair<Guid, ArcWeb> delete in deleteWebsInPlan)
            {
                allChangesWithIncompleted.Add(new ChangeWithReason(new ChangeWebInfo(delete.Value.Id), new ChangeDetail(ChangeReason.Delete, deleteTime)));
            }
            // MergeChange groups the entries by web id, so one entry per web reaches the
            // dictionary.
            List<ChangeWithReason> allChangesAfterMerge = ChangeUtils.MergeChange(allChangesWithIncompleted, c => ((ChangeWebInfo)c.Change).WebId).ToList();
            allChangesAfterMerge.Sort();

            // Server changes for webs outside the plan, and not among the dropped webs, are
            // discarded here.
            Dictionary<Guid, ChangeWithReason> validChangesDic = CollectionUtil.Dic_ConvertToDictionary(allChangesAfterMerge.Where(m => this._validWebsInPlan.ContainsKey(((ChangeWebInfo)m.Change).WebId) || deleteWebsInPlan.ContainsKey(((ChangeWebInfo)m.Change).WebId)), m => ((ChangeWebInfo)m.Change).WebId);

            return validChangesDic;
        }

        /// <summary>
        /// Skips webs marked NoChange. Otherwise it loads the web's metadata once and writes
        /// fields, content types, folders, users, groups and role definitions in that order, each
        /// replacing the stored set for this web through its Ddl call.
        /// </summary>
        protected virtual void DealWebMetaData(ArcWebWithChange web)
        {
            if (web.ChangeReason == ChangeReason.NoChange)
                return;

            // One metadata load is shared by every Deal call below, which avoids a round trip per
            // kind of metadata.
            Web webWithMetaData = this._csomService.LoadWebMetaData(web.ClientObject.Id);

            this.DealWebFields(web, webWithMetaData);

            this.DealWebContentTypes(web, webWithMetaData);

            this.DealWebFolders(web, webWithMetaData);

            this.DealWebUsers(web, webWithMetaData);

            this.DealWebGroups(web, webWithMetaData);

            IEnumerable<RoleDefinition> allRoleDefinitions = this._csomService.LoadWebRoleDefinitions(webWithMetaData);
            IEnumerable<ArcWebRoleDefinition> allArcWebRoleDefinitions = this.DataConvertToDb.ConvertToArcWebRoleDefinitions(web.ClientObject, allRoleDefinitions);
            this._dbAccessForBackupChange.DdlWebRoleDefinitions(web.ClientObject, allArcWebRoleDefinitions);

            IEnumerable<RoleAssignment> allRoleAssigments = this._csomService.LoadWebRoleAssiginment(webWithMetaData);
        }

        /// <summary>
        /// Loads the web's groups, converts them and writes them for this web.
        /// </summary>
        private void DealWebGroups(ArcWebWithChange web, Web webWithMetaData)
        {
            IEnumerable<Microsoft.SharePoint.Client.Group> allGroups = this._csomService.LoadWebGroups(webWithMetaData);
            IEnumerable<ArcGroup> allArcGroups = this.DataConvertToDb.ConvertToArcGroups(allGroups);


            this._dbAccessForBackupChange.DdlWebGroups(web.ClientObject, allArcGroups);
        }

        /// <summary>
        /// Loads the web's users, converts them and writes them for this web.
        /// </summary>
        private void DealWebUsers(ArcWebWithChange web, Web webWithMetaData)
        {
            IEnumerable<User> allUsers = this._csomService.LoadWebUsers(webWithMetaData);
            IEnumerable<ArcUser> allArcUsers = this.DataConvertToDb.ConvertToArcUsers(allUsers);

            this._dbAccessForBackupChange.DdlWebUsers(web.ClientObject, allArcUsers);
        }

        /// <summary>
        /// Loads the web's folders, converts them and writes them for this web.
        /// </summary>
        private void DealWebFolders(ArcWebWithChange web, Web webWithMetaData)
        {
            IEnumerable<Folder> allFolders = this._csomService.LoadWebFolders(webWithMetaData);
            IEnumerable<ArcFolder> allArcFolders = this.DataConvertToDb.ConvertToArcFolders(allFolders);

            this._dbAccessForBackupChange.DdlWebFolders(web.ClientObject, allArcFolders);
        }

        /// <summary>
        /// Writes the union of the web's available and own content types, de-duplicated by id. For
        /// example, available {A,B} and own {B,C} give [A,B,C]. It then writes each type's field
        /// links, and two link tables recording which types are available and which belong to the
        /// web.
        /// </summary>
        private void DealWebContentTypes(ArcWebWithChange web, Web webWithMetaData)
        {
            IEnumerable<Microsoft.SharePoint.Client.ContentType> availableCts = this._csomService.LoadWebAvailableContentType(webWithMetaData);
            IEnumerable<Microsoft.SharePoint.Client.ContentType> exsitCts = this._csomService.LoadWebContentTypes(webWithMetaData);

            IEnumerable<ArcContentType> allAvailableArcCts = this.DataConvertToDb.ConvertToArcContentTypes(availableCts);
            IEnumerable<ArcContentType> allArcCts = this.DataConvertToDb.ConvertToArcContentTypes(exsitCts);

            List<Microsoft.SharePoint.Client.ContentType> allContentTypes = new List<Microsoft.SharePoint.Client.ContentType>(availableCts);
            List<ArcContentType> allArcContentTypes = new List<ArcContentType>(allAvailableArcCts);
            // Own types keyed by id. Those already present among the available types are removed
            // below, so only the extra ones are appended.
            Dictionary<string, ArcContentType> currentExistArcCts = CollectionUtil.Dic_ConvertToDictionary(allArcCts, m => m.ContentTypeId);
            Dictionary<string, Microsoft.SharePoint.Client.ContentType> currentExistCts = CollectionUtil.Dic_ConvertToDictionary(exsitCts, m => m.Id.StringValue);

            // In the example, B is removed from both own-type dictionaries, leaving only C to
            // append.
            foreach (ArcContentType arcCt in allArcContentTypes)
            {
                if (currentExistArcCts.ContainsKey(arcCt.ContentTypeId))
                {
                    currentExistArcCts.Remove(arcCt.ContentTypeId);
                    currentExistCts.Remove(arcCt.ContentTypeId);
                }
            }

            // The ArcContentType list and the CSOM list are extended with the same leftover ids,
            // so the two stay parallel.
            allArcContentTypes.AddRange(currentExistArcCts.Values);
            allContentTypes.AddRange(currentExistCts.Values);

            this._dbAccessForBackupChange.DdlWebContentTypes(web.ClientObject, allArcContentTypes);

            Dictionary<string, ArcContentType> allArcContentTypesDic = CollectionUtil.Dic_ConvertToDictionary(allArcContentTypes, m => m.ContentTypeId);

            List<ArcContentTypeFieldLinkCollection> allFieldLinks = new List<ArcContentTypeFieldLinkCollection>();

            foreach (Microsoft.SharePoint.Client.ContentType contentType in allContentTypes)
            {
                // Relies on each converted ArcContentType carrying the same id string as its CSOM
                // type. A missing id throws KeyNotFoundException.
                ArcContentType arcContentType = allArcContentTypesDic[contentType.Id.StringValue];
                IEnumerable<ArcContentTypeFieldLinkCollection> fieldLinks = this.DataConvertToDb.ConvertToArcContentTypeFieldLinks(arcContentType, contentType.FieldLinks);
                allFieldLinks.AddRange(fieldLinks);
            }
            this._dbAccessForBackupChange.DdlWebContentTypeFieldLink(web.ClientObject, allFieldLinks);
            
            // allArcCts and allAvailableArcCts are the unmerged sets, so each link table reflects
            // its own source.
            IEnumerable<ArcWebContentTypeCollection> allWebContentTypes = this.DataConvertToDb.ConvertToArcWebContentTypes(web.ClientObject, allArcContentTypesDic, allArcCts);
            IEnumerable<ArcWebAvailableContentTypeCollection> allAvailableCollection = this.DataConvertToDb.ConvertToArcAvailableContentType(web.ClientObject, allArcContentTypesDic, allAvailableArcCts);
            this._dbAccessForBackupChange.DdlWebAvailableContentTypes(web.ClientObject, allAvailableCollection);
            this._dbAccessForBackupChange.DdlWebContentTypesCollection(web.ClientObject, allWebContentTypes);
        }

        /// <summary>
        /// Writes the union of available and own fields keyed by field id, then two link tables
        /// that point into that union: one for the web's own fields and one for its available
        /// fields.
        /// </summary>
        private void DealWebFields(ArcWebWithChange web, Web webWithMetaData)
        {
            IEnumerable<Microsoft.SharePoint.Client.Field> allAvailabelFields = this._csomService.LoadWebAvailableFields(webWithMetaData);
            IEnumerable<Microsoft.SharePoint.Client.Field> allfields = this._csomService.LoadWebFields(webWithMetaData);

            Dictionary<Guid, Microsoft.SharePoint.Client.Field> allFieldsDic = CollectionUtil.Dic_ConvertToDictionary(allAvailabelFields, m => m.Id);
            // Own fields are added into the dictionary built from the available fields, so each id
            // appears once.
            CollectionUtil.Dic_AddCollectionToDictionary(allfields, allFieldsDic, m => m.Id);

            IEnumerable<ArcField> totalArcFields = this.DataConvertToDb.ConvertToArcFields(allFieldsDic.Values);
            this._dbAccessForBackupChange.DdlWebTotalFields(web.ClientObject, totalArcFields);

            Dictionary<Guid, ArcField> totalArcFieldsDic = CollectionUtil.Dic_ConvertToDictionary(totalArcFields, m => m.Id);
            // References are dropped as soon as each collection has been written, which releases
            // the memory before the next load.
            totalArcFields = null;

            IEnumerable<ArcWebFieldsCollection> arcFields = this.DataConvertToDb.ConvertToArcWebFields(web.ClientObject, allfields, totalArcFieldsDic);
            this._dbAccessForBackupChange.DdlWebFields(web.ClientObject, arcFields);
            arcFields = null;

            IEnumerable<ArcWebAvailableFieldCollection> allArcAvailableFields = this.DataConvertToDb.ConvertToArcWebAvailableFields(web.ClientObject, allAvailabelFields, totalArcFieldsDic);
            this._dbAccessForBackupChange.DdlWebAvailableFields(web.ClientObject, allArcAvailableFields);

        }

        /// <summary>
        /// Works out whether the web is new, fetches its change token, and then either reconciles
        /// and processes all its planned lists (normal mode) or, in resume mode, processes only the
        /// stored lists whose saved index in g_listID_Lastpos is above 0.
        /// </summary>
        protected virtual void DealWebLists(ArcWebWithChange web)
        {
            Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format("Processing the WebLists  ID : {0}",web.ClientObject.Id));
            IEnumerable<ArcListWithChange> allWebLists = null;
            // A web counts as new on full runs or when its decision includes Insert. New webs
            // enumerate their lists instead of reading the change log.
            bool webIsNew = this._isFull || web.ChangeReason.HasFlag(ChangeReason.Insert);
            string weblistNewChangeToken = string.Empty;
            ArcWebChangeToken thisWebChangeToken = this.GetWebChangeToken(webIsNew, web.ClientObject);
            // No usable token: the web is treated as Insert from here on, which makes DdlLists
            // treat its lists as new. GetWebListsChanges also switches to enumeration for an empty
            // token.
            if(string.IsNullOrEmpty(thisWebChangeToken.StringValue))
            {
                web.ChangeReason = ChangeReason.Insert;
            }

            // 0 is the normal pass. A non-zero value means a run resuming unfinished lists.
            if(need2ContinueInBatch == 0)
            {
                IEnumerable<ArcList> allListsInDb = this._dbAccessForBackupChange.QueryAllListsWithPrimaryFields(web.ClientObject.Id);
                IEnumerable<ArcListIncomplete> allListIncompleted = this.GetListIncompletedInWeb(web);
                IEnumerable<ChangeWithReason> webListChanges = this.GetWebListsChanges(web, webIsNew, ref weblistNewChangeToken, thisWebChangeToken);
                // Writes list rows and returns each planned list with its decision. Each list is
                // then handled in turn.
                this.g_allLists = this.UpdateList(web, allListsInDb, allListIncompleted, webListChanges, thisWebChangeToken, weblistNewChangeToken, webIsNew);
               
                foreach (ArcListWithChange list in this.g_allLists)
                {
                    Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format("Processing the list ID : {0}", list.ClientObject.Id));
                    this.DealEachList(list,web.ClientObject.Url, web.ClientObject.Id);
                }
            }
            else
            {
                // In resume mode, lists come straight from the catalog, with no change query and
                // no DdlLists call.
                IEnumerable<ArcList> allListsInDb = this._dbAccessForBackupChange.QueryAllListsWithPrimaryFields(web.ClientObject.Id);
                foreach (ArcList list in allListsInDb)
                {
                    Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format("Processing the list ID : {0}", list.Id));
                    // With no saved positions, nothing is resumed for this web.
                    if (this.g_listID_Lastpos != null)
                    {
                        // Only lists with a positive saved index have items left. A list with 0
                        // has been fully processed.
                        if (this.g_listID_Lastpos.ContainsKey(list.Id) && this.g_listID_Lastpos[list.Id] > 0)
                        {
                            this.DealEachListInterval(list, web.ClientObject.Url, web.ClientObject.Id);
                        }
                        else
                        {
                            Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format("All the items of the list {0} are processed", list.Id));
                        }
                    }
                }
            }
           
        }

        /// <summary>
        /// Lists recorded as incomplete for this web, keyed by web id and PID.
        /// </summary>
        protected virtual IEnumerable<ArcListIncomplete> GetListIncompletedInWeb(ArcWebWithChange web)
        {
            return this._dbAccessForBackupChange.QueryListIncompleteds(web.ClientObject.Id, web.ClientObject.PID);
        }


        /// <summary>
        /// New webs, and webs without a stored token, enumerate every planned list of the web as
        /// new and take the web row's token as the new token. Otherwise the change log is read from
        /// the stored token, and the new token is taken from a fresh load of the web. If needFull
        /// is set, the result falls back to enumeration.
        /// </summary>
        protected virtual IEnumerable<ChangeWithReason> GetWebListsChanges(ArcWebWithChange web, bool isNewObject, ref string newChangeToken, ArcWebChangeToken webChangeToken)
        {
            IEnumerable<ChangeWithReason> webChanges = null;
            
           
            if (isNewObject
                || string.IsNullOrEmpty(webChangeToken.StringValue))
            {
                // The planned lists whose ParentWebId is this web. Enumeration is limited to them.
                List<Guid> allListIds = this._validListsInPlan.Values.Where(m => m.ParentWebId == web.ClientObject.Id).Select(m => m.Id).ToList();
                webChanges = Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.WebChangeUtil.GetChangeForNew(this._rootUrl, web.ClientObject.Url, web.ClientObject.Id, Guid.Empty, null, allListIds);
                newChangeToken = web.ClientObject.ChangeToken;
            }
            else
            {
                // The fresh load supplies the token that becomes the starting point of the next
                // run.
                Web changeTokenWeb = this._csomService.LoadWebChangeToken(web.ClientObject.Url);
                ArcWeb changeTokenArcWeb = this.DataConvertToDb.ConvertToArcWeb(changeTokenWeb);
                webChanges = Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.WebChangeUtil.GetChange(this._rootUrl, web.ClientObject.Url, Guid.Empty, webChangeToken.StringValue, out newChangeToken);
                // The token loaded before the query replaces the one returned through out.
                newChangeToken = changeTokenArcWeb.ChangeToken;
                Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.WebChangeUtil.m_bTokenChangeFromSP = false;
            }


            // needFull on the shared WebChangeUtil forces a full list enumeration for this web.
            if (Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.WebChangeUtil.needFull)
            {
                LogFactory.LogInstance.WriteWarning($" performing full for the list {web.ClientObject.Url} in the site, as unable to get the changes  ");
                List<Guid> allListIds = this._validListsInPlan.Values.Where(m => m.ParentWebId == web.ClientObject.Id).Select(m => m.Id).ToList();
                webChanges = Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.WebChangeUtil.GetChangeForNew(this._rootUrl, web.ClientObject.Url, web.ClientObject.Id, Guid.Empty, null, allListIds);
                newChangeToken = web.ClientObject.ChangeToken;
            }

            return webChanges;
        }
        /// <summary>
        /// For a new web, the token is built from the web row itself. Otherwise the stored token
        /// for the web id and PID is returned. When none is stored, the web row's token is returned
        /// with StringValue set to null, which makes every caller fall back to full enumeration.
        /// </summary>
        protected virtual ArcWebChangeToken GetWebChangeToken(bool isNewObject, ArcWeb web)
        {
            // WebPId records the parent id, so the token row is tied to the web's position in the
            // hierarchy.
            ArcWebChangeToken thisWebChangeToken = new ArcWebChangeToken() { StringValue = web.ChangeToken, WebId = web.Id, WebPId = web.PID };
            if (isNewObject)
                return thisWebChangeToken;

            ArcWebChangeToken webChangeToken = this._dbAccessForBackupChange.QueryWebChangeToken(web.Id, web.PID);
            if (webChangeToken == null)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("can get web {1}[{0}] change token", web.Id, web.Title));
                thisWebChangeToken.StringValue = null;
                return thisWebChangeToken;
            }
            return webChangeToken;
        }

        /// <summary>
        /// Does for one web's lists what UpdateWebsInSite does for webs: it splits stored lists
        /// into planned and dropped, finds planned lists with no row (on incremental runs), merges
        /// and classifies changes, loads them, writes them through DdlLists, and returns adds,
        /// updates and the untouched planned stored lists as NoChange. DdlLists is told the lists
        /// are new on full runs or when the web is Insert.
        /// </summary>
        protected virtual IEnumerable<ArcListWithChange> UpdateList(ArcWebWithChange web, IEnumerable<ArcList> arcListsInDb, IEnumerable<ArcListIncomplete> listIncompleted, IEnumerable<ChangeWithReason> listChanges, ArcWebChangeToken webChangeToken, string newChangeToken, bool isNewWebObject)
        {
            Dictionary<Guid, ArcList> validArcListInDb = new Dictionary<Guid, ArcList>(Enumerable.Count(arcListsInDb));
            List<Guid> addedLists = new List<Guid>();
            List<Guid> updateLists = new List<Guid>();

            // The planned lists of this web only, keyed by list id. This map decides which stored
            // lists count as dropped.
            Dictionary<Guid, IArcList> validListsInPlanForWeb = CollectionUtil.Dic_ConvertToDictionary(this._validListsInPlan.Where(m => m.Value.ParentWebId == web.ClientObject.Id).Select(m => m.Value), m => m.Id);
            List<ArcListWithChange> changesForEachList = new List<ArcListWithChange>(validListsInPlanForWeb.Count);
            Dictionary<Guid, ArcList> deleteLists = new Dictionary<Guid, ArcList>(Enumerable.Count(arcListsInDb));
            List<ArcList> deleteArcLists = new List<ArcList>(validListsInPlanForWeb.Count);

            // Dictionary.Add throws if the catalog returns the same list id twice for this web.
            foreach (ArcList arcListInDb in arcListsInDb)
            {
                if (validListsInPlanForWeb.ContainsKey(arcListInDb.Id))
                    validArcListInDb.Add(arcListInDb.Id, arcListInDb);
                else
                    deleteLists.Add(arcListInDb.Id, arcListInDb);
            }

            List<IArcList> addedListsInPlan = new List<IArcList>(validListsInPlanForWeb.Count);
            // Full or new webs skip this, because their list changes already enumerate every
            // planned list.
            if (!isNewWebObject)
            {
                foreach (KeyValuePair<Guid, IArcList> validList in validListsInPlanForWeb)
                {
                    if (!validArcListInDb.ContainsKey(validList.Key))
                        addedListsInPlan.Add(validList.Value);
                }
                LogFactory.LogInstance.WriteInfo(string.Format("new in plan is {0}", addedListsInPlan.Count));
            }

            // Any source with content triggers the reconcile. Otherwise only the web's new list
            // token is written.
            if (Enumerable.Count(listIncompleted) != 0
                || Enumerable.Count(listChanges) != 0
                || Enumerable.Count(deleteLists) != 0
                || addedListsInPlan.Count != 0)
            {
                Dictionary<Guid, ChangeWithReason> validChangesDic = GetListChangeDic(web, listIncompleted, listChanges, validArcListInDb,  validListsInPlanForWeb, deleteLists, addedListsInPlan);
                GetListChanges(validArcListInDb, addedLists, updateLists, deleteLists, deleteArcLists, validChangesDic);

                // Each planned list must be stored or added. For example, 4 planned lists with 3
                // stored need exactly 1 add. Any other total throws.
                if (!(validListsInPlanForWeb.Count == addedLists.Count + validArcListInDb.Count))
                    throw new Exception(string.Format("the code maybe something wrong, the count is not right. in update list"));

                List<ArcList> addArcLists;
                List<ArcListIncomplete> failedListsCurrent;
                List<UpdateObj<ArcList>> updateArcLists;


                // Loads added and updated lists from the server under this web's URL.
                LoadListChanges(web, validArcListInDb, addedLists, updateLists, validChangesDic, out addArcLists, out failedListsCurrent, out updateArcLists);

                // The last argument tells DdlLists whether to treat the lists as new.
                this._dbAccessForBackupChange.DdlLists(web.ClientObject, addArcLists, updateArcLists, deleteArcLists, failedListsCurrent, newChangeToken, webChangeToken, _isFull || web.ChangeReason.HasFlag(ChangeReason.Insert));

                // Only lists returned by the server load are listed. Lists that failed to load go
                // to DdlLists as failures.
                foreach (ArcList listInfo in addArcLists)
                {
                    
                    changesForEachList.Add(new ArcListWithChange(listInfo, ChangeReason.Insert, validChangesDic[listInfo.Id]));
                }

                foreach (UpdateObj<ArcList> listInfo in updateArcLists)
                {
                    changesForEachList.Add(new ArcListWithChange(listInfo.NewData, ChangeReason.Update, validChangesDic[listInfo.NewData.Id]));
                }
            }
            else
            {
                // Nothing changed, but the web's new list token is still written.
                this._dbAccessForBackupChange.DdlLists(web.ClientObject, null, null, null, null, newChangeToken, webChangeToken, _isFull || web.ChangeReason.HasFlag(ChangeReason.Insert));
            }

            // Planned stored lists with no add or update become NoChange. Their items are still
            // processed, and DealListMetaData skips the metadata writes for them.
            foreach (KeyValuePair<Guid, ArcList> arcListTemp in validArcListInDb)
            {
                if (addedLists.Contains(arcListTemp.Value.Id))
                {
                    continue;
                }

                if (updateLists.Contains(arcListTemp.Value.Id))
                {
                    continue;
                }

                changesForEachList.Add(new ArcListWithChange(arcListTemp.Value, ChangeReason.NoChange, null));
            }
            return changesForEachList;
        }

        /// <summary>
        /// Loads the added and updated lists of one web. A returned list found in addedLists is an
        /// add; any other returned list is paired with its stored row, so it must be in
        /// validArcListInDb or the indexer throws.
        /// </summary>
        private void LoadListChanges(ArcWebWithChange web, Dictionary<Guid, ArcList> validArcListInDb, List<Guid> addedLists, List<Guid> updateLists, Dictionary<Guid, ChangeWithReason> validChangesDic, out List<ArcList> addArcLists, out List<ArcListIncomplete> failedListsCurrent, out List<UpdateObj<ArcList>> updateArcLists)
        {
            addArcLists = new List<ArcList>(addedLists.Count);
            failedListsCurrent = new List<ArcListIncomplete>();
            updateArcLists = new List<UpdateObj<ArcList>>(updateLists.Count);
            
            List<Guid> idsNeedToLoad = new List<Guid>(addedLists.Count + updateLists.Count);
            idsNeedToLoad.AddRange(addedLists);
            idsNeedToLoad.AddRange(updateLists);

            // failedListsCurrent is passed into the load and handed on to DdlLists by the caller.
            IEnumerable<List> loadLists = this._csomService.LoadLists(web.ClientObject.Url, addedLists, updateLists, validChangesDic, failedListsCurrent);
          
            IEnumerable<ArcList> Lists = DataConvertToDb.ConvertToArcLists(loadLists);

            foreach (ArcList listInfo in Lists)
            {
                if (addedLists.Contains(listInfo.Id))
                    addArcLists.Add(listInfo);
                else
                {
                    ArcList existList = validArcListInDb[listInfo.Id];
                    updateArcLists.Add(new UpdateObj<ArcList>(existList, listInfo));
                }
            }
        }

        /// <summary>
        /// Same decision table as GetWebChanges, applied to list ids: an Insert or Update flag, or
        /// an exact Move, makes an update when stored and an add otherwise. An exact Delete
        /// collects the row from either map. Any other reason throws.
        /// </summary>
        private static void GetListChanges(Dictionary<Guid, ArcList> validArcListInDb, List<Guid> addedLists, List<Guid> updateLists, Dictionary<Guid, ArcList> deleteInPlans, List<ArcList> deleteLists, Dictionary<Guid, ChangeWithReason> changeItems)
        {
            foreach (KeyValuePair<Guid, ChangeWithReason> validChange in changeItems)
            {
                ChangeListInfo listInfo = (ChangeListInfo)validChange.Value.Change;

                ChangeReason operType = validChange.Value.GetFinallyChangeDetail().Reason;
                if (operType.HasFlag(ChangeReason.Insert))
                {
                    if (validArcListInDb.ContainsKey(listInfo.ListId))
                        updateLists.Add(listInfo.ListId);
                    else
                        addedLists.Add(listInfo.ListId);
                }
                else if (operType.HasFlag(ChangeReason.Update))
                {
                    if (validArcListInDb.ContainsKey(listInfo.ListId))
                        updateLists.Add(listInfo.ListId);
                    else
                        addedLists.Add(listInfo.ListId);
                }
                else if (operType == ChangeReason.Delete)
                {
                    ArcList listToDelete;
                    // Dropped lists are tried first, then planned stored lists. Unknown ids are
                    // ignored.
                    if (deleteInPlans.TryGetValue(listInfo.ListId, out listToDelete) || validArcListInDb.TryGetValue(listInfo.ListId, out listToDelete))
                        deleteLists.Add(listToDelete);
                }
                else if (operType == ChangeReason.Move)
                {
                    if (validArcListInDb.ContainsKey(listInfo.ListId))
                        updateLists.Add(listInfo.ListId);
                    else
                        addedLists.Add(listInfo.ListId);
                }
                else
                {
                    throw new NotSupportedException(string.Format("Not support the list [{0}] changeType [{1}]", listInfo.ListId, operType));
                }
            }
        }
        /// <summary>
        /// Same merge as GetWebChangeDic, scoped to one web: planned lists with no row become
        /// Insert at DateTime.MinValue, stored incomplete records are added with their history,
        /// then server changes, then dropped lists as Delete at the current time. The result is
        /// merged per list id, sorted and filtered to planned or dropped lists.
        /// </summary>
        private static Dictionary<Guid, ChangeWithReason> GetListChangeDic(ArcWebWithChange web, IEnumerable<ArcListIncomplete> listIncompleted, IEnumerable<ChangeWithReason> listChanges, Dictionary<Guid, ArcList> validArcListInDb, Dictionary<Guid, IArcList> validListsInPlanForWeb, Dictionary<Guid, ArcList> deleteInPlans, List<IArcList> addedListsInPlan)
        {
            List<ChangeWithReason> allChangesWithIncompleted = new List<ChangeWithReason>(validArcListInDb.Count);

            foreach (IArcList list in addedListsInPlan)
            {
                // The synthetic change records the web id as well as the list id.
                allChangesWithIncompleted.Add(new ChangeWithReason(new ChangeListInfo(web.ClientObject.Id, list.Id), new ChangeDetail(ChangeReason.Insert, DateTime.MinValue)));
            }

            foreach (ArcListIncomplete incompleted in listIncompleted)
            {
                allChangesWithIncompleted.Add(new ChangeWithReason(new ChangeListInfo(web.ClientObject.Id, incompleted.ListId), incompleted.GetChangeDetails()));
            }

            foreach (ChangeWithReason change in listChanges)
            {
                allChangesWithIncompleted.Add(change);
            }

            // One timestamp is shared by every synthetic delete in this call.
            DateTime deleteTime = DateTime.Now;
            foreach (KeyValuePair<Guid, ArcList> delete in deleteInPlans)
            {
                allChangesWithIncompleted.Add(new ChangeWithReason(new ChangeListInfo(web.ClientObject.Id, delete.Value.Id), new ChangeDetail(ChangeReason.Delete, deleteTime)));
            }
            List<ChangeWithReason> allChangesAfterMerge = ChangeUtils.MergeChange(allChangesWithIncompleted, c => ((ChangeListInfo)c.Change).ListId).ToList();
            allChangesAfterMerge.Sort();

            // Changes for lists outside this web's plan, and not among the dropped lists, are
            // discarded.
            Dictionary<Guid, ChangeWithReason> validChangesDic = CollectionUtil.Dic_ConvertToDictionary(allChangesAfterMerge.Where(m => validListsInPlanForWeb.ContainsKey(((ChangeListInfo)m.Change).ListId) || deleteInPlans.ContainsKey(((ChangeListInfo)m.Change).ListId)), m => ((ChangeListInfo)m.Change).ListId);

            return validChangesDic;
        }

        /// <summary>
        /// Appends the list's catalog entry to the last web in _siteInfo, handles list metadata,
        /// and then processes items. Items are taken in batches only when IsUseMemoryFix is on and
        /// the run is full. Otherwise every item is handled in one pass.
        /// </summary>
        protected virtual void DealEachList(ArcListWithChange list, string url, Guid webId)
        {
            try
            {
                ListsInfo listInfo = new ListsInfo();
                // Arguments fill {2}{0}_{3}_{1} as List_, the list id, _rootSiteId and
                // Catalog.sqlite, giving List_<listId>_<rootSiteId>_Catalog.sqlite.
                listInfo.ListDBFileName = string.Format("{2}{0}_{3}_{1}", list.ClientObject.Id.ToString(), "Catalog.sqlite", "List_", this._rootSiteId.ToString());
                listInfo.ListDBFilePath = IOEx.PathCombine(this._rootFolder, listInfo.ListDBFileName);
                listInfo.ListLocalDestFolder = IOEx.PathCombine(_siteInfo.SiteLocalDestFolder, list.ClientObject.Title);
                // Attaches the entry to the most recently added web. This relies on DealEachWeb
                // having just added the owning web.
                this._siteInfo.Webs[this._siteInfo.Webs.Count-1].ListsInfo.Add(listInfo);
            }
            catch (Exception ex)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(String.Format("DealEachList : Exception while adding the lists info in the web {0}", ex.Message.ToString()));
                

            }
            IEnumerable<Field> allFields = DealListMetaData(list, url);
            // Fields keyed by InternalName. Item conversion in the change utilities reads them
            // through ListFieldDics.
            Dictionary<string, Field> allFieldDic = CollectionUtil.Dic_ConvertToDictionary(allFields, f => f.InternalName);
            Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format("DealEachList, the list ID : {0}",list.ClientObject.Id));
            if (Office365.Exchange.Util.Setting.CloudConfig.Instance.IsUseMemoryFix)
            {
                if (_isFull)
                {
                    this.DealListItemsByCount(list, url, webId, allFieldDic);
                }
                else
                {
                    this.DealListItems(list, url, webId, allFieldDic);
                }
            }
            else
            {
                // With IsUseMemoryFix off, incremental and full runs both use the single-pass
                // path.
                this.DealListItems(list, url, webId, allFieldDic);
            }
        }
   
        /// <summary>
        /// Resumes an unfinished list from its saved index and paging position. Its fields are
        /// loaded only for item conversion; no list metadata is written on this path.
        /// </summary>
        protected virtual void DealEachListInterval(ArcList list, string url, Guid webId )
        {
            IEnumerable<Field> allFields = DealListMetaDataInterval(list, url);
            Dictionary<string, Field> allFieldDic = CollectionUtil.Dic_ConvertToDictionary(allFields, f => f.InternalName);
            Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format("DealEachListInterval Start, the list ID : {0}", list.Id));
           
            // Continues from g_listID_Lastpos and g_list_GUID, which were saved when the earlier
            // pass stopped.
            this.DealListItemsByCountInterval(list, url, webId, allFieldDic);
            
            Pellara.Office365.Log.LogFactory.LogInstance.WriteWarning(string.Format("DealEachListInterval End, the list ID : {0}", list.Id));

        }

        /// <summary>
        /// Processes a list's items window by window, starting at the saved index. Each window is
        /// converted, written through UpdateListItem and its files downloaded before the next
        /// window starts. When the limit is reached or the source is exhausted, the index and
        /// paging position are saved, and if items remain the list is recorded as incomplete and
        /// need2ContinueInBatch is set to 1.
        /// </summary>
        protected virtual void DealListItemsByCount(ArcListWithChange list, string url, Guid webId, Dictionary<string, Field> fields)
        {
            bool listIsNew = this._isFull || list.ChangeReason.HasFlag(ChangeReason.Insert);
            // A missing stored token yields a null StringValue, which marks the list Insert so its
            // items are written as new.
            ArcListChangeToken listChangeToken = this.GetListChangeToken(listIsNew, list.ClientObject);
            if (string.IsNullOrEmpty(listChangeToken.StringValue))
            {
                list.ChangeReason = ChangeReason.Insert;
            }

            string listItemNewChangeToken = string.Empty;
            // This is the starting token for the change log. It advances after every change-log
            // window.
            string initialChangeToken = listChangeToken.StringValue;
            // A first visit starts at 0 and registers the list with that index. A saved index
            // resumes from there.
            int index = 0;
            if(g_listID_Lastpos != null)
            {
                if(g_listID_Lastpos.ContainsKey(list.ClientObject.Id))
                {
                    index = g_listID_Lastpos[list.ClientObject.Id];
                }
                else
                {
                    g_listID_Lastpos.Add(list.ClientObject.Id, index);
                }
            }

            // Upper bound for this run. With MaxItemstoProcessInAInterval 5000 and a start of 0,
            // the loop stops once startIndex reaches 5000.
            int endIndex = index + Office365.Exchange.Util.Setting.CloudConfig.Instance.MaxItemstoProcessInAInterval;

            int startIndex = index;
            ListItemCollectionPosition position = null;
            // A saved paging position is reused only when the list is enumerated. Change-log
            // processing does not use it.
            if (listIsNew)
            {
                if (g_list_GUID != null)
                {
                    if (g_list_GUID.ContainsKey(list.ClientObject.Id))
                    {
                        position = g_list_GUID[list.ClientObject.Id];
                    }
                }
            }
            bool exitFlag = false;
            Microsoft.SharePoint.Client.List llist = null;

            // Filled by the change-log query and read below to decide whether to stop.
            ChangeCollection changeRes = null;
            
            while (true)
            {
               
                index = startIndex;
                // Each window is SharePointLoadListItemCountInCAML wide. With a width of 1000
                // starting at 0, the windows run 0–1000, 1000–2000 and so on, and the fifth one
                // ends at 5000, meeting the limit above.
                startIndex += Office365.Exchange.Util.Setting.CloudConfig.Instance.SharePointLoadListItemCountInCAML;

                LogFactory.LogInstance.WriteInfo($"DealListItemsByCount startIndex : {index}, endIndex : {startIndex}");

                IEnumerable<ChangeWithReason> listItemChanges = null;

                // position and changeRes are passed by ref, so the next window continues where
                // this one left off.
                listItemChanges = this.GetListItemChangesByIndex(list, url, webId, listIsNew, initialChangeToken, ref listItemNewChangeToken, fields, ref llist, index, startIndex, ref position, ref changeRes);

                // When there is no usable change collection, the list is treated as enumerated
                // from here on, and the exit test below switches to the enumeration rules.
                if (changeRes == null || !ClientObjectCollectionUtils.IsCollectionValid(changeRes))
                {
                    listIsNew = true;
                }

                IEnumerable<ArcListItemIncomplete> allListItemIncompleted = this.GetListItemIncompleted(list);

                IEnumerable<ArcListItem> allListItemsInDb = null;

                // Stored items are queried only when there is something to reconcile. Otherwise an
                // empty set avoids reading the whole list from the catalog.
                if (listItemChanges != null
                    && Enumerable.Count(listItemChanges) != 0
                    || allListItemIncompleted !=null
                    && Enumerable.Count(allListItemIncompleted) != 0)
                    allListItemsInDb = this._dbAccessForBackupChange.QueryListItemsWithPK(list.ClientObject.Id, list.ClientObject.PID);
                else
                    allListItemsInDb = new List<ArcListItem>(0);

                // Writes item rows for this window and returns, per item id, the files and
                // attachments to download.
                Dictionary<int, IArcListFileCollections> listItemFileCollections = this.UpdateListItem(url, list, allListItemsInDb, allListItemIncompleted, listItemChanges, listChangeToken, listItemNewChangeToken, fields);

                if (allListItemsInDb != null)
                {
                    allListItemsInDb = null;
                }



                if (listItemChanges != null)
                {
                    listItemChanges = null;
                }

                // Downloads run synchronously here, so each window finishes before the next query.
                foreach (KeyValuePair<int, IArcListFileCollections> listItem in listItemFileCollections)
                {
                    this.DealEachListItemForFile(url, webId, list.ClientObject.Title, list.ClientObject.Id, listItem.Key, listItem.Value);
                }

                // Enumeration stops when the window limit is reached or when the paging position
                // comes back null, meaning the last page was read.
                if (listIsNew)
                {
                    if (startIndex >= endIndex)
                    {
                        exitFlag = true;
                    }

                    if (position == null)
                    {
                        exitFlag = true;
                    }
                }
                else
                {
                    // The change log stops when a query returns no changes or reports no more
                    // items. The token advances after each window.
                    if(changeRes.Count == 0)
                    {
                        exitFlag = true;
                    }
                    initialChangeToken = listItemNewChangeToken;
                    if (!changeRes.AreItemsAvailable)
                    exitFlag = true;
                }
                if (allListItemIncompleted != null)
                {
                    allListItemIncompleted = null;
                }
                if (allListItemsInDb != null)
                {
                    allListItemsInDb = null;
                }

                if (listItemChanges != null)
                {
                    listItemChanges = null;
                }
                
                
                // On exit, the position and the next index are saved for this list so a later pass
                // can resume.
                if (exitFlag)
                {



                    // The dictionary is created on first use, so a saved position is stored even
                    // when none existed before.
                    if (g_list_GUID == null)
                    {
                        g_list_GUID = new Dictionary<Guid, ListItemCollectionPosition>();
                    }
                    if (g_list_GUID != null)
                    {
                        if (g_list_GUID.ContainsKey(list.ClientObject.Id))
                        {
                            g_list_GUID[list.ClientObject.Id] = position;
                        }
                        else
                        {
                            g_list_GUID.Add(list.ClientObject.Id, position);
                        }

                    }

                    if (this.g_listID_Lastpos == null)
                    {
                        this.g_listID_Lastpos = new Dictionary<Guid, int>();
                    }

                    if (g_listID_Lastpos.ContainsKey(list.ClientObject.Id))
                    {
                        g_listID_Lastpos[list.ClientObject.Id] = startIndex;
                    }
                    else
                    {
                        g_listID_Lastpos.Add(list.ClientObject.Id, startIndex);
                    }

                    // A null position means enumeration finished, so the saved index is reset to 0
                    // and the list is not resumed. On change-log processing the position normally
                    // stays null, giving 0 as well.
                    if (position == null)
                    {
                        this.g_listID_Lastpos[list.ClientObject.Id] = 0;

                    }
                    // Items remain: the flag tells DealWebLists to resume, and the list is stored
                    // as incomplete with an Update at the current time, so the next reconcile
                    // includes it.
                    if (this.g_listID_Lastpos[list.ClientObject.Id] > 0)
                    {
                        need2ContinueInBatch = 1;
                        ArcListIncomplete listIncompleted = new ArcListIncomplete()
                        {
                            ListId = list.ClientObject.Id
                        };
                        ChangeDetail addedChange = new ChangeDetail(ChangeReason.Update, DateTime.Now);
                        List<ChangeDetail> listAddedChange = new List<ChangeDetail>(1);
                        listAddedChange.Add(addedChange);
                        listIncompleted.SetChangeHistory(listAddedChange);
                        // Stored under the web id, matching how GetListIncompletedInWeb reads
                        // incomplete lists back.
                        this._dbAccessForBackupChange.UpdateListIncompleted(webId, listIncompleted);



                    }



                    LogFactory.LogInstance.WriteInfo($"DealListItesByCount Break:  need2ContinueInBatch :{need2ContinueInBatch} ");
                    LogFactory.LogInstance.WriteInfo($"DealListItesByCount Break:  g_listID_Lastpos[list.Id] :{list.ClientObject.Id} Lastpos :{g_listID_Lastpos[list.ClientObject.Id]} ");
                    LogFactory.LogInstance.WriteInfo($"DealListItesByCount Break:  g_listID_Lastpos[list.Id] :{list.ClientObject.Id} Lastpos :{g_listID_Lastpos[list.ClientObject.Id]} ");
                    LogFactory.LogInstance.WriteInfo($"DealListItesByCount Break:  g_list_GUID[list.Id] :{list.ClientObject.Id} Lastpos :{g_list_GUID[list.ClientObject.Id]} ");
                    break;
                }
                    
            }
        }

        /// <summary>
        /// Resume counterpart of DealListItemsByCount for a stored list. The list is wrapped as
        /// Update, treated as new only on full runs, and continued from the saved index and
        /// position. The stored token is read only when need2ContinueInBatch is above zero. Stored
        /// items are queried for every window. With SharePointUseParallelism on, each window's
        /// downloads run on a Task while the next window is queried and written.
        /// </summary>
        protected virtual void DealListItemsByCountInterval(ArcList list, string url, Guid webId, Dictionary<string, Field> fields)
        {
            // The wrapper has no change history. It is only needed because UpdateListItem and
            // GetListItemIncompleted take an ArcListWithChange.
            ArcListWithChange listWithChange = new ArcListWithChange(list, ChangeReason.Update, null);
            bool listIsNew = this._isFull;
            ArcListChangeToken listChangeToken = null;
            if(need2ContinueInBatch > 0)
            {
                // isNewObj is false, so the stored token is queried. When none is stored,
                // StringValue comes back null.
                listChangeToken = this.GetListChangeToken(false, list);
            }

            string listItemNewChangeToken = string.Empty;
            // The interval change query only enumerates, so no starting token is needed.
            string initialChangeToken = string.Empty;
            int index = 0;
            if (g_listID_Lastpos != null)
            {
                if (g_listID_Lastpos.ContainsKey(list.Id))
                {
                    index = g_listID_Lastpos[list.Id];
                }
            }

            // Same window limit as the first pass, measured from the saved index. A saved 5000
            // with a limit of 5000 gives an end of 10000.
            int endIndex = index + Office365.Exchange.Util.Setting.CloudConfig.Instance.MaxItemstoProcessInAInterval;

            int startIndex = index;
            ListItemCollectionPosition position = null;
            
            // The position saved by the first pass resumes the CAML paging.
            if (g_list_GUID.ContainsKey(list.Id))
            {
                position = g_list_GUID[list.Id];
            }
            
            bool exitFlag = false;
           
            Microsoft.SharePoint.Client.List llist = null;

            ChangeCollection changeRes = null;
            // At most one download Task is outstanding. It is awaited before the next one starts
            // and again on exit.
            Task MyDbTask = null;
            while (true)
            {

                index = startIndex;
                startIndex += Office365.Exchange.Util.Setting.CloudConfig.Instance.SharePointLoadListItemCountInCAML;

                LogFactory.LogInstance.WriteInfo($" startIndex : {index}, endIndex : {startIndex}");

                IEnumerable<ChangeWithReason> listItemChanges = null;


                // On full runs this reads the next window. On other runs it returns null.
                listItemChanges = this.GetListItemChangesByIndexInterval(list, url, webId, listIsNew, initialChangeToken, ref listItemNewChangeToken, fields, ref llist, index, startIndex, ref position, ref changeRes);

               
                IEnumerable<ArcListItem> allListItemsInDb = this._dbAccessForBackupChange.QueryListItemsWithPK(list.Id, list.PID);
               
                IEnumerable<ArcListItemIncomplete> allListItemIncompleted = this.GetListItemIncompleted(listWithChange);
                
                    // Writes this window's item rows and returns the files to download for the
                    // window.
                    Dictionary<int, IArcListFileCollections> listItemFileCollections = this.UpdateListItem(url, listWithChange, allListItemsInDb, allListItemIncompleted, listItemChanges, listChangeToken, listItemNewChangeToken, fields);

                    if (allListItemsInDb != null)
                    {
                        allListItemsInDb = null;
                    }



                    if (listItemChanges != null)
                    {
                        listItemChanges = null;
                    }

                    // Waits for the previous window's downloads before starting new ones, so
                    // downloads never overlap and exceptions from them surface here.
                    if (MyDbTask != null)
                    {
                        MyDbTask.Wait();
                        MyDbTask.Dispose();
                    }
                    MyDbTask = null;

                    if (Office365.Exchange.Util.Setting.CloudConfig.Instance.SharePointUseParallelism)
                    {
                        // listItemFileCollections is declared inside the loop, so each Task
                        // captures its own window's map.
                        MyDbTask = Task.Run(() => DealEachListItemForListInterval(url, webId, list.Title, list.Id, listItemFileCollections));
                    }
                    else
                    {
                        foreach (KeyValuePair<int, IArcListFileCollections> listItem in listItemFileCollections)
                        {
                            this.DealEachListItemForFile(url, webId, list.Title, list.Id, listItem.Key, listItem.Value);
                        }
                    }

                // Full runs stop at the window limit or when the paging position runs out.
                if (_isFull)
                {
                    if (startIndex >= endIndex)
                    {
                        exitFlag = true;
                    }

                    if (position == null)
                    {
                        exitFlag = true;
                    }
                }
                else
                {
                    // An empty or exhausted change collection ends the batch and clears the resume
                    // flag.
                    if (changeRes.Count == 0)
                    {
                       
                        exitFlag = true;
                        this.need2ContinueInBatch = 0;
                    }
                
                    initialChangeToken = listItemNewChangeToken;
                    if (!changeRes.AreItemsAvailable)
                    {
                        this.need2ContinueInBatch = 0;
                        exitFlag = true;
                    }
                }
                if (allListItemIncompleted != null)
                {
                    allListItemIncompleted = null;
                }
                if (allListItemsInDb != null)
                {
                    allListItemsInDb = null;
                }

                if (listItemChanges != null)
                {
                    listItemChanges = null;
                }


                // Before saving state, any outstanding download Task is awaited, so the saved
                // position never runs ahead of finished downloads.
                if (exitFlag)
                {
                    if(Office365.Exchange.Util.Setting.CloudConfig.Instance.SharePointUseParallelism)
                    {
                        if (MyDbTask != null)
                        {
                            MyDbTask.Wait();
                            MyDbTask.Dispose();
                        }
                    }
                    
                    // Only a non-null position is written back. A finished list keeps its old
                    // entry, and its saved index is set to 0 below.
                    if (position != null)
                    {
                        if (g_list_GUID.ContainsKey(list.Id))
                        {
                            g_list_GUID[list.Id] = position;
                        }
                        else
                        {
                            g_list_GUID.Add(list.Id, position);
                        }

                    }

                    if (this.g_listID_Lastpos == null)
                    {
                        this.g_listID_Lastpos = new Dictionary<Guid, int>();
                    }

                    if (g_listID_Lastpos.ContainsKey(list.Id))
                    {
                        g_listID_Lastpos[list.Id] = startIndex;
                    }
                    else
                    {
                        g_listID_Lastpos.Add(list.Id, startIndex);
                    }

                    if (position == null)
                    {
                        this.g_listID_Lastpos[list.Id] = 0;

                    }
                    // Items remain: the resume flag is set again and the list is stored as
                    // incomplete, as in DealListItemsByCount.
                    if (this.g_listID_Lastpos[list.Id] > 0)
                    {
                        need2ContinueInBatch = 1;
                        ArcListIncomplete listIncompleted = new ArcListIncomplete()
                        {
                            ListId = list.Id
                        };
                        ChangeDetail addedChange = new ChangeDetail(ChangeReason.Update, DateTime.Now);
                        List<ChangeDetail> listAddedChange = new List<ChangeDetail>(1);
                        listAddedChange.Add(addedChange);
                        listIncompleted.SetChangeHistory(listAddedChange);
                        this._dbAccessForBackupChange.UpdateListIncompleted(webId, listIncompleted);



                    }



                    LogFactory.LogInstance.WriteInfo($"DealListItesByCountInterval Break:  need2ContinueInBatch :{need2ContinueInBatch} ");
                    LogFactory.LogInstance.WriteInfo($"DealListItesByCountInterval Break:  g_listID_Lastpos[list.Id] :{list.Id} Lastpos :{g_listID_Lastpos[list.Id]} ");
                    LogFactory.LogInstance.WriteInfo($"DealListItesByCountInterval Break:  g_listID_Lastpos[list.Id] :{list.Id} Lastpos :{g_listID_Lastpos[list.Id]} ");
                    LogFactory.LogInstance.WriteInfo($"DealListItesByCountInterval Break:  g_list_GUID[list.Id] :{list.Id} Lastpos :{g_list_GUID[list.Id]} ");
                    break;
                }

            }
        }

        /// <summary>
        /// Loads the list's fields through its metadata, for item conversion only. Nothing is
        /// written to the catalog.
        /// </summary>
        protected virtual IEnumerable<Field> DealListMetaDataInterval(ArcList list, string webUrl)
        {

            Microsoft.SharePoint.Client.List listWithMetaData = this._csomService.LoadListMetaData(webUrl, list.Id);
            IEnumerable<Field> allfields = this._csomService.LoadListFields(webUrl, listWithMetaData);
           
            return allfields;
        }

        /// <summary>
        /// Fields are loaded for every list, because item conversion needs them. For lists with a
        /// change, fields, content types, content-type field links and views are also written.
        /// NoChange lists return before any write.
        /// </summary>
        protected virtual IEnumerable<Field> DealListMetaData(ArcListWithChange list, string webUrl)
        {
           
            Microsoft.SharePoint.Client.List listWithMetaData = this._csomService.LoadListMetaData(webUrl, list.ClientObject.Id);
            IEnumerable<Field> allfields = this._csomService.LoadListFields(webUrl, listWithMetaData);
            if (list.ChangeReason == ChangeReason.NoChange)
                return allfields;

            IEnumerable<ArcField> arcFields = this.DataConvertToDb.ConvertToArcFields(allfields);

            this._dbAccessForBackupChange.UpdateOrAddListFields(list.ClientObject, arcFields);
            // Content types are written before their field links, because each link refers to a
            // converted type by id.
            IEnumerable<ContentType> allCts = this._csomService.LoadListContentTypes(webUrl, listWithMetaData);
            IEnumerable<ArcContentType> allArcCts = this.DataConvertToDb.ConvertToArcContentTypes(allCts);
            this._dbAccessForBackupChange.DdlContentTypes(list.ClientObject, allArcCts);

            Dictionary<string, ArcContentType> allArcCtDic = CollectionUtil.Dic_ConvertToDictionary(allArcCts, m => m.ContentTypeId);

            List<ArcContentTypeFieldLinkCollection> allFieldLinks = new List<ArcContentTypeFieldLinkCollection>();

            foreach (ContentType contentType in allCts)
            {
                // Relies on each converted ArcContentType keeping the same id string as the CSOM
                // type. A missing id throws KeyNotFoundException.
                ArcContentType arcContentType = allArcCtDic[contentType.StringId];
                IEnumerable<ArcContentTypeFieldLinkCollection> fieldLinks = this.DataConvertToDb.ConvertToArcContentTypeFieldLinks(arcContentType, contentType.FieldLinks);
                allFieldLinks.AddRange(fieldLinks);
            }
            this._dbAccessForBackupChange.DdlListContentTypeFieldLink(list.ClientObject, allFieldLinks);

            IEnumerable<View> allViews = this._csomService.LoadListViews(webUrl, listWithMetaData);
            IEnumerable<ArcView> allArcViews = this.DataConvertToDb.ConvertToArcViews(allViews);
            this._dbAccessForBackupChange.UpdateOrAddListViews(list.ClientObject, allArcViews);


            return allfields;
        }
       
        /// <summary>
        /// Reads the next window of items by enumeration when isNewObj is true, advancing position
        /// by ref. When isNewObj is false it returns null and changeCollection is left as passed.
        /// </summary>
        protected virtual IEnumerable<ChangeWithReason> GetListItemChangesByIndexInterval(ArcList list, string url, Guid webId, bool isNewObj, string listChangeToken, ref string newChangeToken, Dictionary<string, Field> fieldDics, ref Microsoft.SharePoint.Client.List llist, int startIndex, int endIndex, ref ListItemCollectionPosition position, ref ChangeCollection changeCollection)
        {
            IEnumerable<ChangeWithReason> listItemChanges = null;
            // The factory's shared utility is used, so setting ListFieldDics affects every later
            // query through it.
            ChangeQueryUtil<int> listItemChangeUtil = Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.ListChangeUtil;
            ((IListChangeFieldParameter)listItemChangeUtil).ListFieldDics = fieldDics;


            if (isNewObj)
            {
                listItemChanges = listItemChangeUtil.GetChangeForNewByCount(ref position, this._rootUrl, llist, url, list.Id, null, null, startIndex, endIndex);

                // The caller always passes an empty token here, so the list's current token
                // becomes the new token.
                if (string.IsNullOrEmpty(listChangeToken))
                {
                    newChangeToken = list.CurrentChangeToken;
                }
            }

            return listItemChanges;
        }
        /// <summary>
        /// For a new list, or one with no token, it reads one window of items by enumeration,
        /// advancing position. Otherwise it reads the change log from the stored token into
        /// changeCollection, clears need2ContinueInBatch, and takes the new token from a fresh load
        /// of the list. If needFull is set, it falls back to enumerating the window.
        /// </summary>
        protected virtual IEnumerable<ChangeWithReason> GetListItemChangesByIndex(ArcListWithChange list, string url, Guid webId, bool isNewObj, string listChangeToken, ref string newChangeToken, Dictionary<string, Field> fieldDics, ref Microsoft.SharePoint.Client.List llist, int startIndex, int endIndex, ref ListItemCollectionPosition position, ref ChangeCollection changeCollection  )
        {
            IEnumerable<ChangeWithReason> listItemChanges = null;
            ChangeQueryUtil<int> listItemChangeUtil = Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.ListChangeUtil;
            ((IListChangeFieldParameter)listItemChangeUtil).ListFieldDics = fieldDics;


            if (isNewObj
                || string.IsNullOrEmpty(listChangeToken))
            {
                listItemChanges = listItemChangeUtil.GetChangeForNewByCount(ref position, this._rootUrl, llist, url, list.ClientObject.Id, null, null, startIndex, endIndex );
                
                if (string.IsNullOrEmpty(listChangeToken))
                {
                    newChangeToken = list.ClientObject.CurrentChangeToken;
                }
            }
            else
            {
                // The fresh load supplies the token stored for the next run.
                Microsoft.SharePoint.Client.List changeTokenList = this._csomService.LoadListChangeToken(url, list.ClientObject.Id);
                ArcList changeTokenArcList = this.DataConvertToDb.ConvertToArcList(changeTokenList);
              
                listItemChanges = listItemChangeUtil.GetChange(this._rootUrl, url, list.ClientObject.Id, listChangeToken, out newChangeToken);
                this.need2ContinueInBatch = 0;
                // This call's result is what is returned. It also fills changeCollection, which
                // the caller reads for its exit test.
                listItemChanges = listItemChangeUtil.GetChangeInIntervals(this._rootUrl, url, list.ClientObject.Id, listChangeToken, out newChangeToken, ref changeCollection);
                Pellara.Office365.Log.LogFactory.LogInstance.WriteDebug("list.ClientObject.CurrentChangeToken ", list.ClientObject.CurrentChangeToken);
                // The freshly loaded token replaces the one returned through out.
                newChangeToken = changeTokenArcList.CurrentChangeToken;
                Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.ListChangeUtil.m_bTokenChangeFromSP = false;
            }


            // needFull switches to windowed enumeration using the same position and window bounds.
            if (listItemChangeUtil.needFull)
            {
                listItemChanges = listItemChangeUtil.GetChangeForNewByCount(ref position, this._rootUrl, llist, url, list.ClientObject.Id, null, null, startIndex, endIndex);

                if (string.IsNullOrEmpty(listChangeToken))
                {
                    newChangeToken = list.ClientObject.CurrentChangeToken;
                }
            }
            return listItemChanges;
        }

        /// <summary>
        /// Single-pass item processing: it decides whether the list is new, reads all item changes,
        /// reconciles them with stored and incomplete items, writes them, and downloads the files.
        /// </summary>
        protected virtual void DealListItems(ArcListWithChange list, string url, Guid webId, Dictionary<string, Field> fields)
        {
            bool listIsNew = this._isFull || list.ChangeReason.HasFlag(ChangeReason.Insert);
            ArcListChangeToken listChangeToken = this.GetListChangeToken(listIsNew, list.ClientObject);
            // A missing stored token marks the list Insert, so UpdateListItem writes its items as
            // new.
            if (string.IsNullOrEmpty(listChangeToken.StringValue))
            {
                list.ChangeReason = ChangeReason.Insert;
            }

            string listItemNewChangeToken = string.Empty;
            IEnumerable<ChangeWithReason> listItemChanges = this.GetListItemChanges(list, url, webId, listIsNew, listChangeToken, ref listItemNewChangeToken, fields);

            IEnumerable<ArcListItemIncomplete> allListItemIncompleted = this.GetListItemIncompleted(list);

            IEnumerable<ArcListItem> allListItemsInDb = null;

            // Stored items are read only when changes or incomplete records exist.
            if (listItemChanges != null 
                && Enumerable.Count(listItemChanges) != 0
                || allListItemIncompleted !=null
                && Enumerable.Count(allListItemIncompleted) != 0)
                allListItemsInDb = this._dbAccessForBackupChange.QueryListItemsWithPK(list.ClientObject.Id, list.ClientObject.PID);
            else
                allListItemsInDb = new List<ArcListItem>(0);


            Dictionary<int, IArcListFileCollections> listItemFileCollections = this.UpdateListItem(url, list, allListItemsInDb, allListItemIncompleted, listItemChanges, listChangeToken, listItemNewChangeToken, fields);

            // Empties the caller's field dictionary after use. The same instance was assigned to
            // ListChangeUtil.ListFieldDics, so it is emptied there too.
            fields.Clear();

            foreach (KeyValuePair<int, IArcListFileCollections> listItem in listItemFileCollections)
            {
                this.DealEachListItemForFile(url, webId, list.ClientObject.Title, list.ClientObject.Id, listItem.Key, listItem.Value);
            }
        }

        /// <summary>
        /// Incomplete items for this list, keyed by list id and PID.
        /// </summary>
        protected virtual IEnumerable<ArcListItemIncomplete> GetListItemIncompleted(ArcListWithChange list)
        { 
            return this._dbAccessForBackupChange.QueryListItemIncompleteds(list.ClientObject.Id, list.ClientObject.PID);
        }

        /// <summary>
        /// New lists, and lists with no token, enumerate every item and take the list's current
        /// token when none was stored. Otherwise the change log is read from the stored token, and
        /// the new token is taken from a fresh load of the list. If needFull is set, every item is
        /// enumerated instead.
        /// </summary>
        protected virtual IEnumerable<ChangeWithReason> GetListItemChanges(ArcListWithChange list, string url, Guid webId, bool isNewObj, ArcListChangeToken listChangeToken, ref string newChangeToken, Dictionary<string, Field> fieldDics)
        {
            IEnumerable<ChangeWithReason> listItemChanges = null;

            ChangeQueryUtil<int> listItemChangeUtil = Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.ListChangeUtil;
            ((IListChangeFieldParameter)listItemChangeUtil).ListFieldDics = fieldDics;
            if (isNewObj
                || string.IsNullOrEmpty(listChangeToken.StringValue))
            {
                listItemChanges = listItemChangeUtil.GetChangeForNew(this._rootUrl, url, webId, list.ClientObject.Id, null, null);
                
                if (string.IsNullOrEmpty(listChangeToken.StringValue))
                {
                    newChangeToken = list.ClientObject.CurrentChangeToken;
                }
            }
            else
            {
                // The fresh load supplies the token stored for the next run.
                Microsoft.SharePoint.Client.List changeTokenList = this._csomService.LoadListChangeToken(url, list.ClientObject.Id);
                ArcList changeTokenArcList = this.DataConvertToDb.ConvertToArcList(changeTokenList);
                listItemChanges = listItemChangeUtil.GetChange(this._rootUrl, url, list.ClientObject.Id, listChangeToken.StringValue, out newChangeToken);
                newChangeToken = changeTokenArcList.CurrentChangeToken;
                Office365.SharePoint.Protect.Backup.Util.ChangeQueryUtilFactory.ListChangeUtil.m_bTokenChangeFromSP = false;
            }
            // The needFull fallback replaces the changes. newChangeToken keeps the value set
            // above.
            if (listItemChangeUtil.needFull)
            {
                listItemChanges = listItemChangeUtil.GetChangeForNew(this._rootUrl, url, webId, list.ClientObject.Id, null, null);
            }
            return listItemChanges;
        }

        /// <summary>
        /// Returns a token built from the list's current token when the list is new. Otherwise it
        /// returns the stored token for the list id and PID. When none is stored, it returns the
        /// built token with StringValue set to null, so callers fall back to full enumeration.
        /// </summary>
        protected virtual ArcListChangeToken GetListChangeToken(bool isNewObj, ArcList list)
        {
            ArcListChangeToken thisListChangeToken = new ArcListChangeToken() { ListId = list.Id, ListPId = list.PID };
            thisListChangeToken.StringValue = list.CurrentChangeToken;
            if (isNewObj)
                return thisListChangeToken;

            ArcListChangeToken listChangeToken = this._dbAccessForBackupChange.QueryListChangeToken(list.Id, list.PID);
            if (listChangeToken == null)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("cannt get list {1}[{0}] change token", list.Id, list.Title));
                thisListChangeToken.StringValue = null;
                return thisListChangeToken;
            }
            return listChangeToken;
        }

        /// <summary>
        /// Downloads every item's files for one window. DealListItemsByCountInterval runs it on a
        /// background Task.
        /// </summary>
        protected virtual void DealEachListItemForListInterval(string url, Guid webId, string listTitle, Guid listId, Dictionary<int, IArcListFileCollections> listItemFileCollections )
        {
            foreach (KeyValuePair<int, IArcListFileCollections> listItem in listItemFileCollections)
            {
                this.DealEachListItemForFile(url, webId, listTitle, listId, listItem.Key, listItem.Value);
            }
        }

        /// <summary>
        /// Does nothing unless SharePointTestDownloadFile is on. Otherwise it builds an incomplete
        /// record from the collection's change reason and time, unless that reason is Ignore, then
        /// downloads attachments before files.
        /// </summary>
        protected virtual void DealEachListItemForFile(string url, Guid webId, string listTitle, Guid listId, int listItemId, IArcListFileCollections fileCollection)
        {
            
            if (!Office365.Exchange.Util.Setting.CloudConfig.Instance.SharePointTestDownloadFile)
                return;

            ArcListItemIncomplete listItemIncompleted = null;
            if (fileCollection.ChangeReason != Model.ChangeReason.Ignore)
            {
                listItemIncompleted = new ArcListItemIncomplete() { ListItemId = listItemId };
                listItemIncompleted.SetChangeHistory(new List<ChangeDetail>(1) { new ChangeDetail(fileCollection.ChangeReason, fileCollection.ChangeTime) });
            }

            // Attachments are handled only when the collection has at least one.
            if(fileCollection.Attachments !=null && Enumerable.Count(fileCollection.Attachments) > 0)
                this.DealListItemAttachments(webId, url, listId, listTitle, fileCollection.Attachments, listItemId, fileCollection.ListItemDisplayName, listItemIncompleted); 

            // Files are handled when there is a latest file or at least one older version.
            if(fileCollection.LatestFile != null ||(fileCollection.FileVersions !=null && Enumerable.Count(fileCollection.FileVersions) > 0))
                this.DealListItemFiles(url, webId, listId, listTitle, listItemId, fileCollection, listItemIncompleted);
        }

        /// <summary>
        /// Downloads attachments in order. The first failure propagates and stops the remaining
        /// attachments of the item.
        /// </summary>
        protected virtual void DealListItemAttachments(Guid webId, string webUrl, Guid listId, string listTitle, IEnumerable<IArcAttachmentForDownloading> attachments, int listItemId, string listItemTitle, ArcListItemIncomplete incompleted)
        {
            foreach (IArcAttachmentForDownloading attachment in attachments)
            {
                this.DownloadAttachment(webId, webUrl, listId, listTitle, listItemId, listItemTitle, attachment, incompleted);
            }
        }

        /// <summary>
        /// Downloads one attachment under _rootFolder through a pooled client context for the web
        /// URL, and returns its length. On failure it counts a skipped file, appends the
        /// attachment's local path to the skipped-files log for this catalog id, and rethrows.
        /// </summary>
        protected virtual long DownloadAttachment(Guid webId, string webUrl, Guid listId, string listTitle, int listItemId, string listItemTitle, IArcAttachmentForDownloading attachmentForDownloading, ArcListItemIncomplete incompleted)
        {
            long fileLength = 0;
            try
            {
                // The format string and its arguments describe the operation for the pool.
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, context =>
                    {
                        fileLength = FileUploadAndDownloadService.DownloadFile_Attachment(context, attachmentForDownloading, this._rootFolder);
                    },
                    "Save [{0}][{1}] List Item [{2}]'s Attachments [{3}]", webUrl, listTitle, listItemId, attachmentForDownloading.ServerFileName);
            }
            catch (Exception ex)
            {
                // Interlocked is needed because this can run on the download Task while other code
                // reads the counter.
                System.Threading.Interlocked.Increment(ref SkippedFileCount);
                SkippedLogFile.WriteLog(_rootSiteId.ToString(), attachmentForDownloading.LocalFilePath);

                if (incompleted == null)
                {
                    incompleted = new ArcListItemIncomplete() { ListItemId = listItemId };
                }

                throw ex;
            }

            return fileLength;
        }

        /// <summary>
        /// Empty here. It is virtual, so a derived class can check the file count.
        /// </summary>
        protected virtual void VerifyListItemFileCount(Guid listId, int listItemId, int fileCount, bool isEnd = false)
        {
        }

        /// <summary>
        /// Downloads every older version first and then the latest file, after the count hooks run.
        /// A failure in any download propagates and stops the rest.
        /// </summary>
        protected virtual void DealListItemFiles(string webUrl, Guid webId, Guid listId, string listTitle, int listItemId, IArcListFileCollections fileCollection, ArcListItemIncomplete incompleted)
        {
            this.SetFileCounts(fileCollection);
            VerifyListItemFileCount(listId, listItemId,fileCollection.GetFileCount());
            if(fileCollection.FileVersions != null)
            {
                foreach (IArcFileVersionForDownloading fileVersion in fileCollection.FileVersions)
                {
                    this.DownloadFileVersion(webUrl, webId, listId, listTitle, listItemId, fileCollection.ListItemDisplayName, fileVersion, incompleted);
                }
            }


            if (fileCollection.LatestFile != null)
                this.DownloadLasterFileVersion(webUrl, webId, listId, listTitle, listItemId, fileCollection.ListItemDisplayName, fileCollection.LatestFile, incompleted);
        }

        /// <summary>
        /// Empty here. It is virtual, so a derived class can record counts before downloading.
        /// </summary>
        protected virtual void SetFileCounts(IArcListFileCollections fileCollection)
        {
           
        }
       
        /// <summary>
        /// Downloads one file version into _rootFolder under the list and web ids and returns its
        /// length. Failures are counted, logged by local path and rethrown.
        /// </summary>
        protected virtual long DownloadFileVersion(string webUrl, Guid webId, Guid listId, string listTitle, int listItemId, string listItemTitle, IArcFileVersionForDownloading fileDownloading, ArcListItemIncomplete incompleted)
        {
            long length = 0;
            try
            {
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, context =>
                    {
                        length = FileUploadAndDownloadService.DownloadFile_OneVersion(context, fileDownloading, this._rootFolder, listTitle, listId, webId, listItemId);
                    },
                    "Downloading [{0}][{1}] List Item [{2}]'s File versions", webUrl, listTitle, listItemId);
            }
            catch (Exception ex)
            {
                System.Threading.Interlocked.Increment(ref SkippedFileCount);
                SkippedLogFile.WriteLog(_rootSiteId.ToString(), fileDownloading.LocalFilePath);

                
                if (incompleted == null)
                {
                    incompleted = new ArcListItemIncomplete() { ListItemId = listItemId };
                }

                throw ex;
            }

            return length;
        }

        /// <summary>
        /// Downloads the latest file and returns its length. On failure it also removes the item's
        /// stored record through DeleteListInfo before rethrowing, and the skipped-files log gets
        /// the server URL instead of a local path.
        /// </summary>
        protected virtual long DownloadLasterFileVersion(string webUrl, Guid webId, Guid listId, string listTitle, int listItemId, string listItemTitle, IArcFileVersionForDownloading latestFile, ArcListItemIncomplete incompleted)
        {
            long length = 0;
            try
            {
                SharePointContextPool.GetInstance(_rootUrl).ExecuteQuery(webUrl, context =>
                    {
                        length = FileUploadAndDownloadService.DownloadFile_LatestVersion(context, latestFile, listItemId, this._rootFolder, listId, listTitle, webId);
                    },
                    "Downloading [{0}][{1}] List Item [{2}]'s latest file", webUrl, listTitle, listItemId);
            }
            catch (Exception ex)
            {
                System.Threading.Interlocked.Increment(ref SkippedFileCount);
                SkippedLogFile.WriteLog(_rootSiteId.ToString(), latestFile.ServerUrl);
                this._dbAccessForBackupChange.DeleteListInfo(listItemId, listId);
                if (incompleted == null)
                {
                    incompleted = new ArcListItemIncomplete() { ListItemId = listItemId };
                }

                throw ex;
            }
            return length;
        }

        /// <summary>
        /// Reconciles item changes and incomplete items against stored items, loads the added and
        /// updated items, and writes adds, updates, deletes and failures through DdlListItems,
        /// whose result maps each item id to the files to download. With no changes and no
        /// incomplete items, DdlListItems is still called with nulls so the new token is written.
        /// Items are treated as new on full runs or for Insert lists.
        /// </summary>
        protected virtual Dictionary<int, IArcListFileCollections> UpdateListItem(string webUrl, ArcListWithChange list, IEnumerable<ArcListItem> allListItems, IEnumerable<ArcListItemIncomplete> allListItemIncompleted, IEnumerable<ChangeWithReason> listItemChanges, ArcListChangeToken listChange, string newChangeToken, Dictionary<string, Field> fieldDics)
        {

            // Stored items keyed by item id. Items are decided as update or add against this map.
            Dictionary<int, ArcListItem> validArcListItemInDb = CollectionUtil.Dic_ConvertToDictionary(allListItems, m => m.Id);

            List<int> addedListItems = new List<int>();
            List<int> updateListItems = new List<int>();

            Dictionary<int, ArcListItem> deleteListItems = new Dictionary<int, ArcListItem>(Enumerable.Count(allListItems));
            List<ArcListItemPackageWithChange> listItemsTodoTransfer = new List<ArcListItemPackageWithChange>(this._validListsInPlan.Count);

            if (Enumerable.Count(allListItemIncompleted) != 0
                || Enumerable.Count(listItemChanges) != 0)
            {
                List<ChangeWithReason> allChangesWithIncompletedForCheck = new List<ChangeWithReason>();
                bool containsMoveIn = false;
                Dictionary<int, ChangeWithReason> allChangesDicForCheck = null;
                // The empty list is filled with incomplete and server changes, then replaced
                // through out by the merged list.
                GetListItemChangeDic(list, allListItemIncompleted, listItemChanges, allChangesWithIncompletedForCheck, out allChangesWithIncompletedForCheck, out allChangesDicForCheck, out containsMoveIn);

                // Deletes are collected only from stored items. A delete for an item that was
                // never stored is dropped.
                GetListItemChanges(validArcListItemInDb, addedListItems, deleteListItems, updateListItems, allChangesWithIncompletedForCheck);

                
                List<ArcListItemIncomplete> failedListItemsCurrent;
                List<ListItemPackage> addListItemPackages;
                List<UpdateObj<ListItemPackage>> updateListItemPackages;

                // isMoveIn tells the server load that at least one item was moved into the list.
                LoadListItemChanges(webUrl, list, listItemChanges, fieldDics, validArcListItemInDb, addedListItems, updateListItems, allChangesDicForCheck, containsMoveIn, out failedListItemsCurrent, out addListItemPackages, out updateListItemPackages);

                return this._dbAccessForBackupChange.DdlListItems(list.ClientObject.Id, addListItemPackages, updateListItemPackages, deleteListItems.Values, failedListItemsCurrent, _isFull || list.ChangeReason.HasFlag(ChangeReason.Insert), listChange, newChangeToken);
            }
            else
            {
                return this._dbAccessForBackupChange.DdlListItems(list.ClientObject.Id, null, null, null, null, _isFull || list.ChangeReason.HasFlag(ChangeReason.Insert), listChange, newChangeToken);
            }
        }

        /// <summary>
        /// Same steps as UpdateListItem, except the delete map is created without a preset
        /// capacity.
        /// </summary>
        protected virtual Dictionary<int, IArcListFileCollections> UpdateListItemInterval(string webUrl, ArcListWithChange list, IEnumerable<ArcListItem> allListItems, IEnumerable<ArcListItemIncomplete> allListItemIncompleted, IEnumerable<ChangeWithReason> listItemChanges, ArcListChangeToken listChange, string newChangeToken, Dictionary<string, Field> fieldDics)
        {

            Dictionary<int, ArcListItem> validArcListItemInDb = CollectionUtil.Dic_ConvertToDictionary(allListItems, m => m.Id);

            List<int> addedListItems = new List<int>();
            List<int> updateListItems = new List<int>();

            Dictionary<int, ArcListItem> deleteListItems = new Dictionary<int, ArcListItem>();
            List<ArcListItemPackageWithChange> listItemsTodoTransfer = new List<ArcListItemPackageWithChange>(this._validListsInPlan.Count);

            if (Enumerable.Count(allListItemIncompleted) != 0
                || Enumerable.Count(listItemChanges) != 0)
            {
                List<ChangeWithReason> allChangesWithIncompletedForCheck = new List<ChangeWithReason>();
                bool containsMoveIn = false;
                Dictionary<int, ChangeWithReason> allChangesDicForCheck = null;
                GetListItemChangeDic(list, allListItemIncompleted, listItemChanges, allChangesWithIncompletedForCheck, out allChangesWithIncompletedForCheck, out allChangesDicForCheck, out containsMoveIn);

                GetListItemChanges(validArcListItemInDb, addedListItems, deleteListItems, updateListItems, allChangesWithIncompletedForCheck);


                List<ArcListItemIncomplete> failedListItemsCurrent;
                List<ListItemPackage> addListItemPackages;
                List<UpdateObj<ListItemPackage>> updateListItemPackages;

                LoadListItemChanges(webUrl, list, listItemChanges, fieldDics, validArcListItemInDb, addedListItems, updateListItems, allChangesDicForCheck, containsMoveIn, out failedListItemsCurrent, out addListItemPackages, out updateListItemPackages);

                return this._dbAccessForBackupChange.DdlListItems(list.ClientObject.Id, addListItemPackages, updateListItemPackages, deleteListItems.Values, failedListItemsCurrent, _isFull || list.ChangeReason.HasFlag(ChangeReason.Insert), listChange, newChangeToken);
            }
            else
            {
                return this._dbAccessForBackupChange.DdlListItems(list.ClientObject.Id, null, null, null, null, _isFull || list.ChangeReason.HasFlag(ChangeReason.Insert), listChange, newChangeToken);
            }
        }

        /// <summary>
        /// Builds the item packages to write. For new lists, the packages already carried by the
        /// enumerated changes are used, with no second server call. Otherwise the added and updated
        /// ids are loaded from the server. Packages whose id is in updateListItems are paired with
        /// their stored row, and all other packages are adds.
        /// </summary>
        private void LoadListItemChanges(string webUrl, ArcListWithChange list, IEnumerable<ChangeWithReason> listItemChanges, Dictionary<string, Field> fieldDics, Dictionary<int, ArcListItem> validArcListItemInDb, List<int> addedListItems, List<int> updateListItems, Dictionary<int, ChangeWithReason> allChangesDic, bool isMoveIn, out List<ArcListItemIncomplete> failedListItemsCurrent, out List<ListItemPackage> addListItemPackages, out List<UpdateObj<ListItemPackage>> updateListItemPackages)
        {
            failedListItemsCurrent = new List<ArcListItemIncomplete>();
            addListItemPackages = new List<ListItemPackage>(Enumerable.Count(addedListItems));
            updateListItemPackages = new List<UpdateObj<ListItemPackage>>(Enumerable.Count(updateListItems));
            IEnumerable<ListItemPackage> listItems = null;
            
            // GetChangeForNew and GetChangeForNewByCount return changes that carry the loaded
            // item, so casting to ChangeItemInfo gives the package directly.
            if (this._isFull || list.ChangeReason.HasFlag(ChangeReason.Insert))
            {
                List<ListItemPackage> packages = new List<ListItemPackage>(Enumerable.Count(listItemChanges));
                foreach (ChangeWithReason change in listItemChanges)
                {
                    packages.Add(((ChangeItemInfo)change.Change).Item);
                }
                listItems = packages;
            }
            else
            {
                // Attachments are loaded only when the list has them enabled.
                // failedListItemsCurrent is passed to the load and returned through out.
                listItems = this._csomService.LoadListItems(webUrl, list.ClientObject, addedListItems, updateListItems, allChangesDic, failedListItemsCurrent, list.ClientObject.EnableAttachments, fieldDics, isMoveIn);
            }

            foreach (ListItemPackage listItemPackage in listItems)
            {
                // The stored row is wrapped as a package to serve as the old side of the update
                // pair.
                if (updateListItems.Contains(listItemPackage.ListItem.Id))
                {
                    ArcListItem exsitListItem = validArcListItemInDb[listItemPackage.ListItem.Id];
                    ListItemPackage packTemp = new ListItemPackage() { ListItem = exsitListItem };
                    updateListItemPackages.Add(new UpdateObj<ListItemPackage>(packTemp, listItemPackage));
                }
                else
                {
                    addListItemPackages.Add(listItemPackage);
                }
            }
        }
        /// <summary>
        /// Same decision table as for webs and lists, applied to item ids, except that an exact
        /// Delete is honoured only for items already stored.
        /// </summary>
        private static void GetListItemChanges(Dictionary<int, ArcListItem> validArcListItemInDb, List<int> addedListItems, Dictionary<int, ArcListItem> deleteListItems, List<int> updateListItems, List<ChangeWithReason> allChangesAfterMerge)
        {
            foreach (ChangeWithReason change in allChangesAfterMerge)
            {
                ChangeItemInfo itemInfo = (ChangeItemInfo)change.Change;

                ChangeReason operType = change.GetFinallyChangeDetail().Reason;
                if (operType.HasFlag(ChangeReason.Insert))
                {
                    if (validArcListItemInDb.ContainsKey(itemInfo.ItemId))
                        updateListItems.Add(itemInfo.ItemId);
                    else
                        addedListItems.Add(itemInfo.ItemId);
                }
                else if (operType.HasFlag(ChangeReason.Update))
                {
                    if (validArcListItemInDb.ContainsKey(itemInfo.ItemId))
                        updateListItems.Add(itemInfo.ItemId);
                    else
                        addedListItems.Add(itemInfo.ItemId);
                }
                else if (operType == ChangeReason.Delete)
                {
                    // Dictionary.Add throws if two merged changes delete the same item id.
                    // MergeChange groups by item id beforehand.
                    ArcListItem listItemToDelete;
                    if (validArcListItemInDb.TryGetValue(itemInfo.ItemId, out listItemToDelete))
                    {
                        deleteListItems.Add(listItemToDelete.Id, listItemToDelete);
                    }
                }
                else if (operType == ChangeReason.Move)
                {
                    if (validArcListItemInDb.ContainsKey(itemInfo.ItemId))
                        updateListItems.Add(itemInfo.ItemId);
                    else
                        addedListItems.Add(itemInfo.ItemId);
                }
                else
                {
                    throw new NotSupportedException(string.Format("Not support the list item [{0}] changeType [{1}]", itemInfo.ItemId, operType));
                }
            }
        }
        /// <summary>
        /// Appends incomplete items, converted to changes, and then server changes to the list
        /// passed in. It merges them per item id, sorts, and logs one line per merged change. It
        /// sets containsMoveIn when any final reason is exactly MoveIn, and keys the merged changes
        /// by item id.
        /// </summary>
        private static void GetListItemChangeDic(ArcListWithChange list, IEnumerable<ArcListItemIncomplete> allListItemIncompleted, IEnumerable<ChangeWithReason> listItemChanges, List<ChangeWithReason> allChangesWithIncompleted, out List<ChangeWithReason> allChangesAfterMerge, out Dictionary<int, ChangeWithReason> allChangesDic, out bool containsMoveIn)
        {
            foreach (ArcListItemIncomplete incompleted in allListItemIncompleted)
            {
                allChangesWithIncompleted.Add(new ChangeWithReason(new ChangeItemInfo(list.ClientObject.Id, incompleted.ListItemId), incompleted.GetChangeDetails()));
            }

            foreach (ChangeWithReason change in listItemChanges)
            {
                allChangesWithIncompleted.Add(change);
            }

            // The merge yields one change per item id, which the dictionary built below needs.
            allChangesAfterMerge = ChangeUtils.MergeChange(allChangesWithIncompleted, c => ((ChangeItemInfo)c.Change).ItemId).ToList();
            allChangesAfterMerge.Sort();
            // The summary is built only when there are changes, so an unchanged list adds nothing
            // to the log.
            if (allChangesAfterMerge.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine().AppendFormat("List [{0}][{1}] contains {2} changes after change merge.", list.ClientObject.Id, list.ClientObject.Title, allChangesAfterMerge.Count).AppendLine();
                foreach (ChangeWithReason temp in allChangesAfterMerge)
                {
                    ChangeItemInfo info = temp.Change as ChangeItemInfo;
                    ChangeDetail changeDetail = temp.GetFinallyChangeDetail();
                    sb.AppendFormat("  List item [{0}] change [{1}].", info.ItemId, changeDetail.Reason).AppendLine();
                }
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(sb.ToString());
            }

            // Set to true if at least one merged item's final reason is exactly MoveIn.
            containsMoveIn = false;
            foreach (ChangeWithReason changeTemp in allChangesAfterMerge)
            {
                if (changeTemp.GetFinallyChangeDetail().Reason == ChangeReason.MoveIn)
                    containsMoveIn = true;
            }

            allChangesDic = CollectionUtil.Dic_ConvertToDictionary(allChangesAfterMerge, m => ((ChangeItemInfo)m.Change).ItemId);
        }

        /// <summary>
        /// With the TestBackupSpWebs override enabled, only webs whose title it lists are valid.
        /// Otherwise, select types at or below ParentSelectedClosely in enum order are invalid, and
        /// the web URL must equal the root URL, ignoring scheme, or lie under it. A web under the
        /// root URL passes; a sibling site's URL does not.
        /// </summary>
        protected virtual bool IsWebInvalid(IArcWeb webInTree, SelectType selectType)
        {
            if (ThreadData.TestBackupSpWebs.IsEnable())
            {
                string value;
                if (ThreadData.TestBackupSpWebs.TryGetValue(webInTree.Title, out value))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                // The comparison is on the numeric enum values, so the order of SelectType's
                // members matters.
                if ((int)selectType <= (int)SelectType.ParentSelectedClosely)
                    return true;

                // Equal, EqualWithDifferentScheme and Child are accepted. Every other relationship
                // makes the web invalid.
                UriEx.UrlRelationShipDetail result = UriEx.GetUrlRelationShipDetail(this._rootUrl, webInTree.Url);

                switch (result)
                {
                    case UriEx.UrlRelationShipDetail.Child:
                    case UriEx.UrlRelationShipDetail.EqualWithDifferentScheme:
                    case UriEx.UrlRelationShipDetail.Equal:
                        return false;
                }

                return true;
            }
        }

        /// <summary>
        /// With the TestBackupSpLists override enabled, only lists whose title it lists are valid.
        /// Otherwise the list's base template must be supported, and its select type must be above
        /// ParentSelectedClosely in enum order.
        /// </summary>
        protected virtual bool IsListInvalid(IArcList listInTree, IArcWeb parentWeb, SelectType selectType)
        {
            if (ThreadData.TestBackupSpLists.IsEnable())
            {
                string value;
                if (ThreadData.TestBackupSpLists.TryGetValue(listInTree.Title, out value))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                // Lists with unsupported templates are rejected before the selection is checked.
                if (!listInTree.BaseTemplate.IsSupport())
                {
                    return true;
                }

                if ((int)selectType <= (int)SelectType.ParentSelectedClosely)
                    return true;

                return false;
            }
        }
        /// <summary>
        /// Appends one line per skipped file to a log file named after the job and the catalog id.
        /// </summary>
        class SkippedLogFile
        {
            public const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff";
            public const string blank = "\t";

            /// <summary>
            /// Joins the parts with tabs: the time in TimeFormat, the thread id padded to four
            /// digits (7 gives 0007), the parent thread id when ThreadData has one, and the
            /// message.
            /// </summary>
            public static string GetPrefixMessage(string message)
            {
                List<string> logPrefix = new List<string>(10);
                logPrefix.Add(DateTime.Now.ToString(SkippedLogFile.TimeFormat));
                logPrefix.Add(System.Threading.Thread.CurrentThread.ManagedThreadId.ToString("D4"));

                if (!string.IsNullOrEmpty(ThreadData.ParentThreadId))
                {
                    logPrefix.Add(ThreadData.ParentThreadId);
                }

                logPrefix.Add(message);

                return string.Join(SkippedLogFile.blank, logPrefix.ToArray());
            }
            /// <summary>
            /// Appends one prefixed line and closes the file on each call. Any exception, including
            /// a missing folder that cannot be created, returns false instead of throwing, so a
            /// logging failure never masks the download error.
            /// </summary>
            public static bool WriteLog(string strFileName, string strMessage)
            {
                try
                {
                    // The log folder is two levels above the Office365 bin folder, then
                    // Logs\Office365Log, normalised by GetFullPath.
                    string path = Pellara.Office365.Exchange.Util.AssemblyPathUtil.GetOffice365BinFolder(true);

                    path = IOEx.PathCombine(path, "..");
                    path = IOEx.PathCombine(path, "..");
                    path = IOEx.PathCombine(path, "Logs");
                    path = IOEx.PathCombine(path, "Office365Log");

                    path = Path.GetFullPath(path);

                    if (!IOEx.DirectoryExist(path))
                    {
                        IOEx.CreateDirectory(path);
                    }



                    // The resulting name is SP365_Backup_<JobId>_Skipped_files_ followed by the
                    // name passed in, which callers give as the catalog id.
                    strFileName = String.Format("SP365_Backup_{0}_Skipped_files_" + strFileName, ThreadData.JobId);
                    // FileMode.Append creates the file on first use and adds to it afterwards.
                    FileStream fs = new FileStream(string.Format("{0}\\{1}", path, strFileName), FileMode.Append, FileAccess.Write);
                    StreamWriter m_streamWriter = new StreamWriter(fs);

                    m_streamWriter.WriteLine(GetPrefixMessage(strMessage));
                    m_streamWriter.Close();
                    fs.Close();

                    return true;
                }
                catch (Exception) { return false; }
            }
        }

        /// <summary>
        /// Holds the same parameters that DealEachListItemForListInterval takes, each behind a
        /// get/set property.
        /// </summary>
        class DownLoadThreadParams
        {
            private string _url;
            private Guid _webId;
            private string _listTitle;
            private Guid _listId;
            private Dictionary<int, IArcListFileCollections> _listItemFileCollections;
            public string url { set { _url = value; } get { return _url; } }
            public Guid webId { set { _webId = value; } get { return _webId; } }
            public string listTitle { set { _listTitle = value; } get { return _listTitle; } }
            public Guid listId { set { _listId = value; } get { return _listId; } }
            public Dictionary<int, IArcListFileCollections> listItemFileCollections { set { _listItemFileCollections = value; } get { return _listItemFileCollections; } }
        }
    }


}
