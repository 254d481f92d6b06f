/*
 * Restores SharePoint lists from a local backup database into a live site, and can first bring
 * back or recreate the site collection itself. Restore builds a selection tree from the chosen
 * URLs and walks it with RestoreNode and RestoreWeb. That walk gathers one RestoreListFromTree per
 * list, each holding its chains of parent webs in the database and on the server, and hands each
 * one to RestoreEachList. Each list then goes through CreateOrGetList, a first settings pass,
 * content types, fields, views, item restore, a second settings pass and field validation, and may
 * finally have a temporary overwrite copy swapped into the original title. The field map and field
 * helper for the current list live in instance fields between these steps, so lists are processed
 * one at a time in this order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Exchange.EwsApi.Impl.Common;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Db.DbModel;
using Pellara.Office365.SharePoint.Db.DbModel.Site;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Network.Utils;
using Pellara.Office365.SharePoint.Protect.Browser;
using Pellara.Office365.SharePoint.Protect.Restore;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.Protect
{
    /// <summary>
    ///  Restore SharePoint Online from the local backup.
    /// </summary>
    public abstract class RestoreWorkFlow
    {
        /// <summary>
        /// Of these four public counters, only the total is written in this class, by Restore
        /// through Interlocked.Exchange; the success, incomplete and failed counters keep their
        /// initial zero here.
        /// </summary>
        public int _RestoreListSuccessCount = 0;
        public int _RestoreListIncompleteCount = 0;
        public int _RestoreListTotalCount = 0;
        public int _RestoreListFailedCount = 0;


        /// <summary>
        /// Composite format used for renamed lists: the first format item is kept literally as {0},
        /// so a later string.Format can put the list name there, and the second slot is filled with
        /// the timestamp at construction time, giving
        /// Restore_&lt;name&gt;_&lt;yyyyMMdd&gt;_&lt;HHmmss&gt;.
        /// </summary>
        public string RestoreNewNameFormatString;
        /// <summary>
        /// Format with only the name slot left open: a list titled Tasks becomes
        /// Restore_Tasks_overwrite, the temporary title used when an overwrite restore builds a
        /// replacement list beside the original.
        /// </summary>
        public string RestoreNewNameforOverWrite;
        /// <summary>
        /// Selection tree built by GetRestoreLists and handed to every RestoreListFromTree and to
        /// item restore, so GetRestoreLists must run before any RestoreEachList call.
        /// </summary>
        Tree<TreeData, string> _selectTree = null;

        /// <summary>
        /// Only valid for the processing.
        /// [OldFieldId, NewField]
        /// </summary>
        System.Collections.Generic.Dictionary<string, Field> _oldFieldInDb2CurrentFieldInServer = null;

        /// <summary>
        /// Field helper created anew for each list by RestoreListFields and used again by
        /// UpdateListField after the items are in place; UpdateListField dereferences it, so
        /// RestoreListFields has to run first for the same list.
        /// </summary>
        private RestoreFieldsOfListById _restoreFieldUtil = null;

        /// <summary>
        /// The constructor does not keep userName and password. The database access is opened on
        /// the root site id of the first selected URL, so selectedItems must hold at least one
        /// entry, and only that first entry decides which backup database is read.
        /// </summary>
        public RestoreWorkFlow(string userName, string password, string rootFolder, RestoreOption option, SelectedItemInUrlCollection selectedItems)
        {
            this.RestoreOptions = option;
            this.SelectedItems = selectedItems;
            this.RootFolder = rootFolder;
            // First() throws InvalidOperationException when the selection is empty, before any
            // other member is set up.
            this.DbAccess = new ISharePointDbAccessForRestore(rootFolder, this.SelectedItems.First().GetUrl_RB().RootSiteId);
            // No list service is created here; RestoreEachList builds a fresh one for each list
            // because it is bound to that list's parent web URL and title.
            this.WebServiceNetWork = new WebServiceNetworkForRestore();
            // The timestamp is taken once, so every list renamed during the lifetime of this
            // object shares the same suffix, even when the restore runs for a long time.
            this.RestoreNewNameFormatString = string.Format("Restore_{0}_{1}", "{0}", DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            this.RestoreNewNameforOverWrite = string.Format("Restore_{0}_overwrite", "{0}");
        }

        public string RootFolder { get; set; }
        SelectedItemInUrlCollection SelectedItems { get; set; }
        RestoreOption RestoreOptions { get; set; }
        ISharePointDbAccessForRestore DbAccess { get; set; }
        /// <summary>
        /// Replaced for every list by RestoreEachList; CreateOrGetList, the metadata steps and item
        /// restore all use whatever list service is current, so they must only run inside
        /// RestoreEachList's call.
        /// </summary>
        IListServiceNetWorkForRestore ListServiceNetWork { get; set; }
        IWebServiceNetworkForRestore WebServiceNetWork { get; set; }

        /// <summary>
        /// Brings a site collection back at rootSiteUrl. It first looks for the URL in the tenant
        /// recycle bin and restores it from there, also restoring an associated Microsoft 365 group
        /// when the backup records one. If no deleted site matches, or the recycle-bin restore
        /// cannot be confirmed, it creates a new site from the backed-up site properties.
        /// Exceptions during creation are rethrown; the returned value is 0 whenever the method
        /// returns normally.
        /// </summary>
        public virtual int CreateNewSite(string rootSiteUrl, string username, string password)
        {
            int err = 0;
            string[] siteTextArray = rootSiteUrl.Split('.');
            string adminSiteUrl = siteTextArray[0] + "-admin" + ".sharepoint.com";
            using (ClientContext ctx = new ClientContext(adminSiteUrl))
            {
                // SharePointOnlineCredentials takes a SecureString, so the plain password is
                // copied into one character by character.
                System.Security.SecureString pwd = new System.Security.SecureString();
                foreach (char c in password.ToCharArray()) pwd.AppendChar(c);
                ctx.Credentials = new SharePointOnlineCredentials(username, pwd);
                Microsoft.Online.SharePoint.TenantAdministration.Tenant tenant = new Tenant(ctx);
                bool isCreatedSidte = false;



                // Loads the tenant's deleted site collections, passing "0" as the start index
                // argument; ExecuteQuery sends the batched request so the collection can be
                // enumerated below.
                SPODeletedSitePropertiesEnumerable spoDeletedSitesPropColl = tenant.GetDeletedSitePropertiesFromSharePoint("0");
                ctx.Load(spoDeletedSitesPropColl);
                ctx.ExecuteQuery();

                foreach (var site in spoDeletedSitesPropColl)
                {
                    // String equality is ordinal and case-sensitive, so the deleted site is only
                    // picked when its URL matches rootSiteUrl exactly, including case and any
                    // trailing slash.
                    if (site.Url == rootSiteUrl)
                    {
                        // Group restore runs before the site restore, and any exception in it is
                        // only logged as a warning, so a missing or unrestorable group never
                        // prevents the attempt to restore the site.
                        try
                        {
                            var groupInfo = this.DbAccess.GetArcO365GroupInfo(rootSiteUrl);
                            if (groupInfo != null && groupInfo.ObjectId != null)
                            {
                                // Open, RestoreGroupById and Close run in sequence; if the restore
                                // throws, Close is not reached and control goes straight to the
                                // catch below.
                                AzureGroupExtension.Open(username, password);
                                AzureGroupExtension.RestoreGroupById(groupInfo.ObjectId);
                                AzureGroupExtension.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            Office365.Log.LogFactory.LogInstance.WriteWarning($"Cannot restore the group due to exception {ex.Message}, skipping the groupID ");
                        }
                        try
                        {
                            Office365.Log.LogFactory.LogInstance.WriteInfo($"Try to restore site from deleted section");

                            // RestoreDeletedSite returns a long-running operation; it is reloaded
                            // every 3 seconds until IsComplete is true, with no upper limit on the
                            // wait.
                            SpoOperation op = tenant.RestoreDeletedSite(site.Url);
                            ctx.Load(op);
                            ctx.ExecuteQuery();
                            while (!op.IsComplete)
                            {
                                System.Threading.Thread.Sleep(3000);
                                ctx.Load(op);
                                ctx.ExecuteQuery();
                            }
                            try
                            {
                                // Reading the site properties back confirms the site now exists; a
                                // ServerException here leaves isCreatedSidte false, so the method
                                // falls through to creating a new site.
                                var siteProp = tenant.GetSitePropertiesByUrl(rootSiteUrl, false);
                                ctx.Load(siteProp);
                                ctx.ExecuteQuery();
                                Office365.Log.LogFactory.LogInstance.WriteInfo($"Site {rootSiteUrl} restored successfully from deleted site list.");
                                isCreatedSidte = true;
                            }
                            catch (ServerException serverEx) { Office365.Log.LogFactory.LogInstance.WriteInfo($"Failed to restore from the deleted section error {serverEx.Message.ToString()}"); }
                        }
                        catch (Exception ex) { Office365.Log.LogFactory.LogInstance.WriteInfo($"Failed to restore from the deleted section error {ex.Message.ToString()}"); }
                        // Stops scanning after the matching deleted site has been handled, whether
                        // or not its restore succeeded.
                        break;
                    }
                }

                // Reached when no deleted site matched or the recycle-bin restore could not be
                // confirmed; the new site's URL, title, quotas and compatibility level then come
                // from the properties saved in the backup.
                if (!isCreatedSidte)
                {
                    try
                    {
                        var siteProp = this.DbAccess.GetArcSiteProperties(rootSiteUrl);
                        Office365.Log.LogFactory.LogInstance.WriteInfo($"Try to create site manually");

                        // The template is always STS#3 and the owner is always the signed-in user,
                        // whatever the original site used; only the values copied from siteProp
                        // come from the backup.
                        var properties = new SiteCreationProperties()
                        {
                            Url = siteProp.Url,
                            Title = siteProp.Title,
                            Owner = username,
                            Template = "STS#3",
                            CompatibilityLevel=siteProp.CompatibilityLevel,
                            StorageMaximumLevel = siteProp.StorageMaximumLevel,
                            StorageWarningLevel = siteProp.StorageWarningLevel,
                            UserCodeMaximumLevel = siteProp.UserCodeMaximumLevel,
                            UserCodeWarningLevel = siteProp.UserCodeWarningLevel,
                            
                        };

                        // CreateSite queues the creation; loading the tenant and only the
                        // IsComplete property of the operation keeps the first round trip to what
                        // the polling loop needs.
                        var newSiteOperation = tenant.CreateSite(properties);
                        ctx.Load(tenant);
                        ctx.Load(newSiteOperation, i => i.IsComplete);
                        ctx.ExecuteQuery();


                        // Written before the polling loop, so this message means creation was
                        // queued, not that it has finished.
                        Office365.Log.LogFactory.LogInstance.WriteInfo($"Site created successfully");

                        // RefreshLoad re-requests the properties loaded earlier, here only
                        // IsComplete, every 10 seconds until the operation reports completion.
                        while (!newSiteOperation.IsComplete)
                        {
                            System.Threading.Thread.Sleep(10000);
                            newSiteOperation.RefreshLoad();
                            ctx.ExecuteQuery();
                        }
                    }
                    catch (Exception ex)
                    {
                        Office365.Log.LogFactory.LogInstance.WriteInfo($"CreateSite thrown exception {ex.Message}, Exception StackTrace: {ex.StackTrace}");
                        // Creation failures are logged with their stack trace and passed to the
                        // caller, unlike recycle-bin failures above, which are only logged.
                        throw ex;
                    }
                }
            }
            // err is never changed, so a normal return is always 0 and failures show up only as
            // exceptions.
            return err;
        }

        /// <summary>
        /// Same recycle-bin-then-create flow as CreateNewSite, but every request carries a bearer
        /// token obtained from the certificate, client id and tenant id held in the
        /// SharePointContextPool entry for rootSiteUrl, so no password is needed. Group restore
        /// goes through the Graph variant with the same certificate.
        /// </summary>
        public virtual int CreateNewSiteMFA(string rootSiteUrl, string username)
        {
            int err = 0;

            string[] siteTextArray = rootSiteUrl.Split('.');
            string adminSiteUrl = siteTextArray[0] + "-admin" + ".sharepoint.com";
            // The pool entry looked up by rootSiteUrl supplies tenant id, client id, certificate
            // path and password; the token is requested for the admin URL because the tenant calls
            // below go there.
            SharePointContextPool conn = SharePointContextPool.GetInstance(rootSiteUrl);
            string TenantId = conn.Tenantid;
            string ClientId = conn.Clientid;
            string CertFile = conn.Certificatepath;
            string CertPasswd = conn.Certificatepassword;
            // The token is fetched once, before the context is opened, and reused for every
            // request in this method, including all polling rounds.
            var accessToken = SharePointContextPool.GetAccessToken(CertFile, CertPasswd, ClientId, TenantId, adminSiteUrl);

            using (ClientContext ctx = new ClientContext(adminSiteUrl))
            {
                ctx.Tag = new object();
                ctx.FormDigestHandlingEnabled = false;
                // Form digest handling is turned off and every outgoing request gets the
                // Authorization header from this handler, so the context authenticates with the
                // token and has no credentials set.
                ctx.ExecutingWebRequest += (sender, e) =>
                {
                    e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accessToken;
                };


                Microsoft.Online.SharePoint.TenantAdministration.Tenant tenant = new Tenant(ctx);
                bool isCreatedSidte = false;



                SPODeletedSitePropertiesEnumerable spoDeletedSitesPropColl = tenant.GetDeletedSitePropertiesFromSharePoint("0");
                ctx.Load(spoDeletedSitesPropColl);
                ctx.ExecuteQuery();

                foreach (var site in spoDeletedSitesPropColl)
                {
                    if (site.Url == rootSiteUrl)
                    {
                        string objId = "";
                        var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(conn.Certificatepath, conn.Certificatepassword, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet | System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.EphemeralKeySet);
                        objId = cert.Thumbprint;

                        try
                        {
                            var groupInfo = this.DbAccess.GetArcO365GroupInfo(rootSiteUrl);
                            if (groupInfo != null && groupInfo.ObjectId != null)
                            {
                                // Restores the group through Graph with the client id and
                                // certificate; as in CreateNewSite, any exception is logged as a
                                // warning and the site restore still goes ahead.
                                AzureGroupExtension.Open(username, conn.Clientid, conn.Certificatepath, conn.Certificatepassword);
                                AzureGroupExtension.RestoreGroupByIdWithGraph(groupInfo.ObjectId);
                                AzureGroupExtension.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            Office365.Log.LogFactory.LogInstance.WriteWarning($"Cannot restore the group due to exception {ex.Message}, skipping the groupID ");
                        }
                        try
                        {
                            Office365.Log.LogFactory.LogInstance.WriteInfo($"Try to restore site from deleted section");

                            SpoOperation op = tenant.RestoreDeletedSite(site.Url);
                            ctx.Load(op);
                            ctx.ExecuteQuery();
                            while (!op.IsComplete)
                            {
                                System.Threading.Thread.Sleep(3000);
                                ctx.Load(op);
                                ctx.ExecuteQuery();
                            }
                            // Goes to the console only; the property read that follows is what
                            // decides whether the restore counts as done.
                            Console.WriteLine("Verify that site is restored");

                            try
                            {
                                // A ServerException from this read leaves isCreatedSidte false and
                                // sends the method on to create a fresh site.
                                var siteProp = tenant.GetSitePropertiesByUrl(rootSiteUrl, false);
                                ctx.Load(siteProp);
                                ctx.ExecuteQuery();
                                Office365.Log.LogFactory.LogInstance.WriteInfo($"Site restored successfully.");
                                isCreatedSidte = true;
                            }
                            catch (ServerException serverEx) { Office365.Log.LogFactory.LogInstance.WriteInfo($"Failed to restore from the deleted section error {serverEx.Message.ToString()}"); }
                        }
                        catch (Exception ex) { Office365.Log.LogFactory.LogInstance.WriteInfo($"Failed to restore from the deleted section error {ex.Message.ToString()}"); }
                        break;
                    }
                }

                if (!isCreatedSidte)
                {
                    try
                    {
                        var siteProp = this.DbAccess.GetArcSiteProperties(rootSiteUrl);
                        Office365.Log.LogFactory.LogInstance.WriteInfo($"Try to create site manually");

                        var properties = new SiteCreationProperties()
                        {
                            Url = siteProp.Url,
                            Title = siteProp.Title,
                            Owner = username,
                            Template = "STS#3",
                            CompatibilityLevel = siteProp.CompatibilityLevel,
                            StorageMaximumLevel = siteProp.StorageMaximumLevel,
                            StorageWarningLevel = siteProp.StorageWarningLevel,
                            UserCodeMaximumLevel = siteProp.UserCodeMaximumLevel,
                            UserCodeWarningLevel = siteProp.UserCodeWarningLevel,

                        };

                        var newSiteOperation = tenant.CreateSite(properties);
                        ctx.Load(tenant);
                        ctx.Load(newSiteOperation, i => i.IsComplete);
                        ctx.ExecuteQuery();



                        // Unlike CreateNewSite, the success message is written only after the
                        // polling loop has seen IsComplete.
                        while (!newSiteOperation.IsComplete)
                        {
                            System.Threading.Thread.Sleep(10000);
                            newSiteOperation.RefreshLoad();
                            ctx.ExecuteQuery();
                        }
                        Office365.Log.LogFactory.LogInstance.WriteInfo($"Site created successfully");
                    }
                    catch (Exception ex)
                    {
                        Office365.Log.LogFactory.LogInstance.WriteInfo($"CreateSite thrown exception {ex.Message}, Exception StackTrace: {ex.StackTrace}");
                        throw ex;
                    }
                }
            }
            return err;
        }

        /// <summary>
        /// Entry point for list restore: collects every list from the selection, logs their titles,
        /// records the total count and then restores the lists one after another on the calling
        /// thread. The status each list returns is not kept by this method.
        /// </summary>
        public virtual void Restore()
        {
            var restoreLists = GetRestoreLists();

            LogFactory.LogInstance.WriteInfo("Selected lists for restore:");
            foreach (var aList in restoreLists)
            {
                LogFactory.LogInstance.WriteInfo(aList.ListInDb.Title);
            }

            // Interlocked.Exchange stores the total atomically, so another thread reading
            // _RestoreListTotalCount never sees a partly written value.
            System.Threading.Interlocked.Exchange(ref this._RestoreListTotalCount, restoreLists.Count);
            foreach (var list in restoreLists)
            {
                RestoreEachList(list);
            }
        }

        /// <summary>
        /// Builds the selection tree from SelectedItems and the database, keeps it in _selectTree,
        /// then walks it from the root at level 0 with empty parent chains; RestoreNode appends
        /// each list it finds to restores.
        /// </summary>
        public virtual List<RestoreListFromTree> GetRestoreLists()
        {
            Protect.Browser.SharePointTreeUtilForRestore treeUtil = new Browser.SharePointTreeUtilForRestore(SelectedItems, DbAccess);
            _selectTree = treeUtil.CreateTree();

            List<IClientObject> parentsInDb = new List<IClientObject>();
            List<ClientObject> parentsInServer = new List<ClientObject>();

            List<RestoreListFromTree> restores = new List<RestoreListFromTree>();
            RestoreNode(_selectTree.Root, 0, parentsInDb, parentsInServer, restores);

            return restores;
        }

        /// <summary>
        /// Binds a new list service to the last web in the server parent chain and the list's
        /// backed-up title, then runs the per-list restore. The as-cast yields null if that last
        /// entry is not a Web, and reading Url then throws.
        /// </summary>
        public virtual _RestoreListStatus RestoreEachList(RestoreListFromTree list)
        {
            var parentWeb = list.parentsInServer[list.parentsInServer.Count - 1] as Web;
            this.ListServiceNetWork = new ListServiceNetWorkForRestore()
            {
                ParentWebUrl = parentWeb.Url,
                ListTitle = list.ListInDb.Title
            };
            return RestoreList(list);
        }

        /// <summary>
        /// Recursive helper for a web selected in full. If the web exists on the server, it extends
        /// both parent chains with it, recurses into every sub web, then queues every list of the
        /// web with IsBackupAllItems set. A web missing on the server is skipped together with its
        /// whole subtree.
        /// </summary>
        public virtual void RestoreWeb(ArcWeb webInDb, int level, List<IClientObject> parentsInDb, List<ClientObject> parentsInServer, List<RestoreListFromTree> restoreLists, SelectType webSelectType)
        {
            var webInServer = this.WebServiceNetWork.QueryWeb(webInDb.Url, webInDb.Id);
            if (webInServer == null)
            {
                LogFactory.LogInstance.WriteWarning("Web [{0}][{1}] is not in server, will not restore the web and it's children.", webInDb.Title, webInDb.Url);
                return;
            }

            // The chains are copied rather than extended in place, so sibling branches never see
            // each other's webs and each queued list keeps the chain as it was at its own web.
            List<IClientObject> currentParentsInDb = new List<IClientObject>(parentsInDb);
            currentParentsInDb.Add(webInDb);
            List<ClientObject> currentParentsInServer = new List<ClientObject>(parentsInServer);
            currentParentsInServer.Add(webInServer);

            // Sub webs are looked up by the web's PID and lists by its Id; a null result is
            // treated like an empty one, as foreach alone would throw on null.
            var subWebs = this.DbAccess.GetSubWebs(webInDb.PID);
            if (subWebs != null && subWebs.Count() > 0)
            {
                foreach (var subWeb in subWebs)
                {
                    // Everything below a fully selected web is treated as SelectType.ALL, whatever
                    // the selection tree says about it.
                    RestoreWeb(subWeb, level + 1, currentParentsInDb, currentParentsInServer, restoreLists, SelectType.ALL);
                }
            }

            var subLists = this.DbAccess.GetSubLists(webInDb.Id);
            if (subLists != null && subLists.Count() > 0)
            {
                foreach (var subList in subLists)
                {
                    // Entries queued here get no ListNode, unlike lists reached as tree nodes in
                    // RestoreNode, and are marked IsBackupAllItems because their whole parent web
                    // was selected.
                    restoreLists.Add(new RestoreListFromTree() { ListInDb = subList, parentsInDb = currentParentsInDb, parentsInServer = currentParentsInServer, Tree = _selectTree, IsBackupAllItems = true });
                }
            }
        }

        /// <summary>
        /// Visits one selection-tree node. A Web node is resolved in the database and on the
        /// server, then either descends into its own tree children for a partial selection or, for
        /// EACH_ITEM and ALL, queues all sub webs and lists from the database. A List node queues
        /// that list with the current parent chains. Node types other than Web and List fall
        /// through the switch and add nothing.
        /// </summary>
        public virtual void RestoreNode(TreeNode<TreeData, string> node, int level, List<IClientObject> parentsInDb, List<ClientObject> parentsInServer, List<RestoreListFromTree> restorelists)
        {
            System.String siteId = string.Empty;

            var treeDataForLevel = node.Data;
            switch (treeDataForLevel.Data.Type)
            {
                case SPItemType.Web:
                    // NONE and CURRENT_FOLDER are not accepted on a web node; the
                    // NotSupportedException aborts the whole GetRestoreLists walk, not just this
                    // branch.
                    if (treeDataForLevel.SelectType == SelectType.NONE || treeDataForLevel.SelectType == SelectType.CURRENT_FOLDER) throw new NotSupportedException("code error.");

                    var webInDb = DbAccess.GetWeb(treeDataForLevel.Data.Pid);
                    if (level == 0)
                    {
                        siteId = webInDb.Url;
                    }

                    // A web is matched on the server by both URL and id; a null result means it is
                    // gone and nothing under it is restored.
                    var currentWebInServer = this.WebServiceNetWork.QueryWeb(webInDb.Url, webInDb.Id);
                    if (currentWebInServer == null)
                    {
                        LogFactory.LogInstance.WriteWarning("Web [{0}][{1}] is not in server, will not restore the web and it's children.", webInDb.Title, webInDb.Url);
                        // break leaves the switch, so none of this web's children are visited when
                        // the web is missing on the server.
                        break;
                    }

                    List<IClientObject> currentParentsInDb = new List<IClientObject>(parentsInDb);
                    currentParentsInDb.Add(webInDb);
                    List<ClientObject> currentParentsInServer = new List<ClientObject>(parentsInServer);
                    currentParentsInServer.Add(currentWebInServer);
                    // Any other select type means only some descendants were chosen, so the tree's
                    // children decide what is restored; EACH_ITEM and ALL instead read the full
                    // hierarchy from the database, the same way RestoreWeb does.
                    if (treeDataForLevel.SelectType != SelectType.EACH_ITEM
                        && treeDataForLevel.SelectType != SelectType.ALL)
                    {
                        foreach (var child in node.Childrens)
                        {
                            RestoreNode(child, level + 1, currentParentsInDb, currentParentsInServer, restorelists);
                        }
                    }
                    else
                    {
                        var subWebs = this.DbAccess.GetSubWebs(webInDb.PID);
                        if (subWebs != null && subWebs.Count() > 0)
                        {
                            foreach (var subWeb in subWebs)
                            {
                                RestoreWeb(subWeb, level + 1, currentParentsInDb, currentParentsInServer, restorelists, SelectType.ALL);
                            }
                        }

                        var subLists = this.DbAccess.GetSubLists(webInDb.Id);
                        if (subLists != null && subLists.Count() > 0)
                        {
                            foreach (var subList in subLists)
                            {
                                restorelists.Add(new RestoreListFromTree() { ListInDb = subList, parentsInDb = currentParentsInDb, parentsInServer = currentParentsInServer, Tree = _selectTree, IsBackupAllItems = true });
                            }
                        }
                    }

                    break;
                case SPItemType.List:
                    // Same guard as for webs: a list node marked NONE or CURRENT_FOLDER aborts the
                    // walk.
                    if (treeDataForLevel.SelectType == SelectType.NONE || treeDataForLevel.SelectType == SelectType.CURRENT_FOLDER) throw new NotSupportedException("code error.");
                    // A List node relies on its parent chain ending with an ArcWeb; the list is
                    // looked up by that web's Id and the node's Pid, and an empty chain or a
                    // non-web last entry throws.
                    var currentWebInDb = parentsInDb[parentsInDb.Count - 1] as ArcWeb;
                    var listInDb = DbAccess.GetList(currentWebInDb.Id, treeDataForLevel.Data.Pid);
                    // The node is kept as ListNode and reaches item restore as ParentListNode;
                    // IsBackupAllItems stays false unless the list itself is marked EACH_ITEM or
                    // ALL.
                    RestoreListFromTree restore = new RestoreListFromTree() { ListInDb = listInDb, parentsInDb = parentsInDb, parentsInServer = parentsInServer, Tree = _selectTree, ListNode = node };
                    if (treeDataForLevel.SelectType == SelectType.EACH_ITEM || treeDataForLevel.SelectType == SelectType.ALL)
                    {
                        restore.IsBackupAllItems = true;
                    }
                    restorelists.Add(restore);
                    break;
            }
        }

        /// <summary>
        /// Name and title use the same overwrite format, so both become
        /// Restore_&lt;name&gt;_overwrite.
        /// </summary>
        public virtual string GetListNameforOverwrite(string name)
        {
            return string.Format(this.RestoreNewNameforOverWrite, name);

        }
        public virtual string GetListTitleforOverwrite(string name)
        {
            return string.Format(this.RestoreNewNameforOverWrite, name);
        }

        /// <summary>
        /// Title and name use the same timestamped format, so Tasks becomes Restore_Tasks_ followed
        /// by the timestamp taken at construction.
        /// </summary>
        public virtual string GetNewListTitle(string title)
        {
            return string.Format(RestoreNewNameFormatString, title);
        }

        public virtual string GetNewListName(string name)
        {
            return string.Format(RestoreNewNameFormatString, name);
        }

        /// <summary>
        /// Create list and return the opertaed list.
        /// </summary>
        /// <param name="listFromTree"></param>
        /// <param name="isNew"></param>
        /// <param name="listName"></param>
        /// <param name="listTitle"></param>
        /// <returns></returns>
        public virtual List CreateOrGetList(RestoreListFromTree listFromTree, out bool isNew, out string listName, out string listTitle)
        {
            // Decides between reusing a list and creating one. With RestoreWithNewName a new list
            // under a timestamped name is always created. Otherwise the list is looked up by
            // title: if missing, it is created under its original name and title; if present and
            // not a document library, a timestamped copy is planned; if present and a document
            // library, it is reused. The conflict option below can still override these choices
            // when the list exists.
            bool isCreate = RestoreOptions.RestoreWithNewName;
            bool isChangeName = false;
            listName = listFromTree.ListInDb.RootFolderName;
            listTitle = listFromTree.ListInDb.Title;
            List list = null;
            if (RestoreOptions.RestoreWithNewName)
            {
                isCreate = true;
                isChangeName = true;
            }
            else
            {
                // The lookup uses the backed-up title, not the root folder name, so a list whose
                // URL matches but whose title changed is not found here.
                list = ListServiceNetWork.QueryListByTitle(listFromTree.ListInDb.Title);
                if (list == null)
                {
                    isCreate = true;
                }
                else
                {
                    if (!ListExtension.IsDocument(listFromTree.ListInDb.BaseTemplate))
                    {
                        isCreate = true;
                        isChangeName = true;
                    }
                }
            }

            // Checked only when an existing list was found, and it takes priority over isCreate.
            // Under Skip, and under OverWrite for document libraries, the existing list is
            // returned with isNew false. Under OverWrite for any other list, a new list titled
            // Restore_<title>_overwrite is created beside the original. The single bar evaluates
            // both comparisons, which gives the same result as || here.
            if ((list != null) && ((RestoreOptions.ConflictOption == RestoreConflictOption.Skip) | (RestoreOptions.ConflictOption == RestoreConflictOption.OverWrite)))
            {
                if ((!ListExtension.IsDocument(listFromTree.ListInDb.BaseTemplate)) && (RestoreOptions.ConflictOption == RestoreConflictOption.OverWrite))
                {
                    // Only the title is changed here; listName keeps the backed-up root folder
                    // name. For a list titled Tasks the replacement is Restore_Tasks_overwrite,
                    // which RestoreList later swaps in or deletes depending on the item results.
                    listTitle = this.GetListTitleforOverwrite(listTitle);
                    Web parentWeb = listFromTree.parentsInServer[listFromTree.parentsInServer.Count - 1] as Web;
                    ListTemplate template = GetListTemplateFromWeb(parentWeb, listFromTree.ListInDb, listFromTree.parentsInDb);
                    // A null template means no list can be created; the caller then reports the
                    // list as Failed.
                    if (template == null)
                    {
                        LogFactory.LogInstance.WriteError("Can't create list [{0}][{1}].", listFromTree.ListInDb.Title, listFromTree.ListInDb.Id);
                        isNew = false;
                        return null;
                    }
                    var ListCreationInfo = CreateList(listFromTree.ListInDb, template, listName, listTitle);

                    isNew = true;
                    // The list service is switched to the new title before creation, so it holds
                    // the title of the list being created rather than the original one.
                    ListServiceNetWork.ListTitle = listTitle;
                    return ListServiceNetWork.CreateList(parentWeb, ListCreationInfo);
                }
                isNew = false;
                return list;
            }
            else if (isCreate)
            {

                // Names change only under RestoreWithNewName or when a non-library list already
                // exists and the conflict option is neither Skip nor OverWrite; a missing list is
                // recreated under its original name and title.
                if (isChangeName)
                {
                    listName = GetNewListName(listName);
                    listTitle = GetNewListTitle(listTitle);
                }

                Web parentWeb = listFromTree.parentsInServer[listFromTree.parentsInServer.Count - 1] as Web;
                ListTemplate template = GetListTemplateFromWeb(parentWeb, listFromTree.ListInDb, listFromTree.parentsInDb);
                if (template == null)
                {
                    LogFactory.LogInstance.WriteError("Can't create list [{0}][{1}].", listFromTree.ListInDb.Title, listFromTree.ListInDb.Id);
                    isNew = false;
                    return null;
                }
                var ListCreationInfo = CreateList(listFromTree.ListInDb, template, listName, listTitle);
                isNew = true;
                ListServiceNetWork.ListTitle = listTitle;
                return ListServiceNetWork.CreateList(parentWeb, ListCreationInfo);
            }
            else
            {
                // Reached only when an existing document library was found and the conflict option
                // is neither Skip nor OverWrite; the library is reused and its items are restored
                // into it.
                isNew = false;
                return list;
            }
        }

        /// <summary>
        /// Return 0(Success) 1(Incompleted) 2(Failed)
        /// </summary>
        /// <param name="listFromTree"></param>
        /// <returns></returns>
        public virtual _RestoreListStatus RestoreList(RestoreListFromTree listFromTree)
        {
            // Runs the per-list pipeline in a fixed order: get or create the list, settings pass
            // with beforeRestoreMetaData true, content types, fields, views and role assignments,
            // items, settings pass with beforeRestoreMetaData false, then field validation. The
            // first pass forces versioning, content types, folder creation and checkout or
            // attachments on and moderation off while items are written; the second puts back the
            // backed-up values.
            var parentWeb = listFromTree.parentsInServer[listFromTree.parentsInServer.Count - 1] as Web;
            bool isNew;

            string listName = string.Empty;
            string listTitle = string.Empty;
            List currentList = CreateOrGetList(listFromTree, out isNew, out listName, out listTitle);
            // A null list means the template could not be found; the list is reported as Failed
            // and nothing else is sent to the server for it.
            if (currentList == null)
            {
                LogFactory.LogInstance.WriteWarning($"Can't restore list [{listFromTree.ListInDb.Title}][{listFromTree.ListInDb.Id}].");
                return _RestoreListStatus.Failed;
            }

            UpdateListSetting(currentList, listFromTree.ListInDb, listTitle);

            // Besides returning the map from backed-up content type ids to server content types,
            // this step fills _oldFieldInDb2CurrentFieldInServer, which RestoreListItems reads
            // next, so it must run before the items.
            Dictionary<string, ContentType> _NewTypeDict = RestoreListMetaData(currentList, listFromTree.ListInDb, parentWeb, listFromTree.parentsInDb, isNew);
            //Restore the items
            _RestoreListStatus status = RestoreListItems(listFromTree, parentWeb, isNew, currentList, _NewTypeDict);


            // Second settings pass: versioning, moderation, content types, checkout or
            // attachments, folder creation and validation go back to their backed-up values now
            // that items are written.
            ListServiceNetWork.UpdateListSetting(currentList, newList => SetListProperties(newList, listFromTree.ListInDb, listTitle, beforeRestoreMetaData: false));

            // Field validation is applied last through the helper created by RestoreListFields for
            // this list.
            UpdateListField();

            // Swap step, taken only when a new list was created under Restore_<title>_overwrite.
            // When all items succeeded, the original list is deleted and the restored copy is
            // given the original title; if that delete fails, the temporary copy is deleted
            // instead. An Incomplete or Failed status also deletes the temporary copy, so the
            // original stays untouched.
            if (isNew && RestoreOptions.ConflictOption == RestoreConflictOption.OverWrite && listTitle == this.GetListTitleforOverwrite(listFromTree.ListInDb.Title))
            {
                if (status == _RestoreListStatus.Success)
                {

                    if (ListServiceNetWork.DeleteListByTitle(listFromTree.ListInDb.Title))
                    {
                        ListServiceNetWork.ReplacetheOrgTitleofRestoredList(listFromTree.ListInDb.Title);
                    }
                    else
                    {
                        // This literal is the same format as RestoreNewNameforOverWrite, so it
                        // names the temporary list created by CreateOrGetList.
                        var tempList_Name = string.Format("Restore_{0}_overwrite", listFromTree.ListInDb.Title);
                        ListServiceNetWork.DeleteListByTitle(tempList_Name);
                    }
                }
                else
                {
                    var tempList_Name = string.Format("Restore_{0}_overwrite", listFromTree.ListInDb.Title);
                    ListServiceNetWork.DeleteListByTitle(tempList_Name);
                }
            }
            return status;
        }

        /// <summary>
        /// Uses the file-based item restorer for document libraries and the plain one for other
        /// lists, hands it the database, field map, list service, selection tree and content type
        /// map, then loads items from the database and restores them. The counts give the status: 3
        /// failed and 0 succeeded is Failed, 3 failed and 10 succeeded is Incomplete, and 0 failed
        /// is Success, including 0 and 0, when nothing was restored.
        /// </summary>
        public virtual _RestoreListStatus RestoreListItems(RestoreListFromTree listFromTree, Web parentWebInServer, bool isNew, List currentListInServer, Dictionary<string, ContentType> dbContentTypeId2NewContentType)
        {
            RestoreListItem restoreListItem = null;
            if (ListExtension.IsDocument(currentListInServer.BaseTemplate))
            {
                restoreListItem = new RestoreListItemFile(parentWebInServer, currentListInServer, listFromTree.ListInDb, isNew, this.RestoreOptions, this.RootFolder);
            }
            else
            {
                restoreListItem = new RestoreListItem(parentWebInServer, currentListInServer, listFromTree.ListInDb, isNew, this.RestoreOptions, this.RootFolder);
            }

            restoreListItem.FailedCount = 0;
            //------------ restore Items
            restoreListItem.SuccessCount = 0;
            restoreListItem.DbAccess = this.DbAccess;
            // This map is the one RestoreListMetaData stored for the current list; reusing this
            // method without that step first would pass the previous list's map or null.
            restoreListItem.OldFieldInDb2CurrentFieldInServer = _oldFieldInDb2CurrentFieldInServer;
            restoreListItem.ListServiceNetWork = this.ListServiceNetWork;
            restoreListItem.SelectedTree = _selectTree;
            restoreListItem.IsNewList = isNew;
            restoreListItem.ParentListNode = listFromTree.ListNode;
            restoreListItem.ListFromTree = listFromTree;
            restoreListItem.DbContentTypeId2NewContentType = dbContentTypeId2NewContentType;

            // Items are loaded from the database first and then restored; FailedCount and
            // SuccessCount are read only after both calls.
            restoreListItem.InitAllListItemsInDb();
            restoreListItem.RestoreListItems();

            if (restoreListItem.FailedCount != 0 && restoreListItem.SuccessCount == 0)
            {
                return _RestoreListStatus.Failed;
            }
            else if (restoreListItem.FailedCount != 0 && restoreListItem.SuccessCount != 0)
            {
                return _RestoreListStatus.Incomplete;
            }
            else if (restoreListItem.FailedCount == 0 && restoreListItem.SuccessCount != 0)
            {
                return _RestoreListStatus.Success;
            }
            else
                return _RestoreListStatus.Success;
        }

        /// <summary>
        /// First settings pass; beforeRestoreMetaData true makes SetListProperties apply its fixed
        /// values instead of the backed-up versioning, moderation and validation settings.
        /// </summary>
        public virtual void UpdateListSetting(List currentListInServer, ArcList listInDb, string listTitle)
        {
            ListServiceNetWork.UpdateListSetting(currentListInServer, newList => SetListProperties(newList, listInDb, listTitle, beforeRestoreMetaData: true));
        }

        /// <summary>
        /// Returns the template with the backed-up TemplateFeatureId, looked up on parentWeb. The
        /// loop returns on its first pass, so only the last entry of parentObjs is touched; it must
        /// be an ArcWeb, or reading Id throws. An empty chain returns null, which callers treat as
        /// a list that cannot be created.
        /// </summary>
        public virtual ListTemplate GetListTemplateFromWeb(Web parentWeb, ArcList listInDb, IList<IClientObject> parentObjs)
        {
            int listTemplateId = listInDb.TemplateFeaturePId;
            Guid listTemplateFeatureId = listInDb.TemplateFeatureId;
            for (var i = parentObjs.Count - 1; i >= 0; --i)
            {
                var webInDb = parentObjs[i] as ArcWeb;
                var webIdInDb = webInDb.Id;

                return WebServiceNetWork.GetListTemplate(parentWeb, listTemplateFeatureId);
            }
            return null;
        }

        /// <summary>
        /// Builds the creation info without sending it: the title comes from the caller and may be
        /// renamed, while description, quick launch, template type, feature id and data source come
        /// from the backed-up list.
        /// </summary>
        public virtual ListCreationInformation CreateList(ArcList listInDb, ListTemplate listTemplate, string listName, string listTitle)
        {
            ListCreationInformation listCreationInfo = new ListCreationInformation()
            {
                Description = listInDb.Description,
                QuickLaunchOption = listInDb.OnQuickLaunch ? QuickLaunchOptions.On : QuickLaunchOptions.Off,
                TemplateFeatureId = listInDb.TemplateFeatureId,
                TemplateType = listInDb.BaseTemplate,
                Title = listTitle,
                DataSourceProperties = listInDb.DataSource.ConvertStrToDataSource()
            };

            return listCreationInfo;
        }

        /// <summary>
        /// Copies backed-up list settings onto a server list and reports whether anything changed.
        /// Each Compare call receives the current value, the backed-up or fixed value and a setter
        /// lambda; its bool result is ORed into UpdateApplied, so one true result makes the method
        /// return true. It runs as the update callback that the list service receives.
        /// </summary>
        public static bool SetListProperties(List newList, ArcList list, string listTitle, bool beforeRestoreMetaData)
        {
            // When configured for a local server, the last block of settings below is skipped.
            bool isApplyOnPremise = CloudConfig.Instance.SharePointLocalServer;
            bool UpdateApplied = false;
            UpdateApplied |= newList.Title.Compare(listTitle, () => newList.Title = listTitle);
            // Title is also assigned directly, so it ends up as listTitle whatever Compare did.
            newList.Title = listTitle;
            UpdateApplied |= newList.Hidden.Compare(list.Hidden, () => newList.Hidden = list.Hidden);
            UpdateApplied |= newList.Direction.Compare(list.Direction, () => newList.Direction = list.Direction);
            UpdateApplied |= newList.Description.Compare(list.Description, () => newList.Description = list.Description);

            // ImagePath is compared through its decoded URL and only when the backup has one, so
            // an empty backed-up path leaves the current image alone.
            if (!string.IsNullOrEmpty(list.DecodedImagePath))
                UpdateApplied |= newList.ImagePath.DecodedUrl.Compare(list.DecodedImagePath, () => newList.ImagePath = ResourcePath.FromDecodedUrl(list.DecodedImagePath));
            // Enum settings are compared as ints and the backed-up number is cast back to the enum
            // when applied.
            UpdateApplied |= ((int)newList.DraftVersionVisibility).Compare((int)list.DraftVersionVisibility, () => newList.DraftVersionVisibility = (DraftVisibilityType)list.DraftVersionVisibility);
            UpdateApplied |= newList.IsApplicationList.Compare(list.IsApplicationList, () => newList.IsApplicationList = list.IsApplicationList);
            UpdateApplied |= newList.ParserDisabled.Compare(list.ParserDisabled, () => newList.ParserDisabled = list.ParserDisabled);
            UpdateApplied |= newList.OnQuickLaunch.Compare(list.OnQuickLaunch, () => newList.OnQuickLaunch = list.OnQuickLaunch);
            UpdateApplied |= newList.NoCrawl.Compare(list.NoCrawl, () => newList.NoCrawl = list.NoCrawl);
            UpdateApplied |= newList.MultipleDataList.Compare(list.MultipleDataList, () => newList.MultipleDataList = list.MultipleDataList);

            UpdateApplied |= newList.LastItemModifiedDate.Compare(list.LastItemModifiedDate, () => newList.LastItemModifiedDate = list.LastItemModifiedDate);
            UpdateApplied |= newList.CrawlNonDefaultViews.Compare(list.CrawlNonDefaultViews, () => newList.CrawlNonDefaultViews = list.CrawlNonDefaultViews);
            UpdateApplied |= newList.DefaultContentApprovalWorkflowId.Compare(list.DefaultContentApprovalWorkflowId, () => newList.DefaultContentApprovalWorkflowId = list.DefaultContentApprovalWorkflowId);

            // EnableMinorVersions is handled only for document libraries.
            if (ListExtension.IsDocument(newList.BaseTemplate))
            {
                UpdateApplied |= newList.EnableMinorVersions.Compare(list.EnableMinorVersions, () => newList.EnableMinorVersions = list.EnableMinorVersions);
            }

            // After items are written, the backed-up versioning, moderation, content type, folder
            // and validation settings are applied; ForceCheckout applies to document libraries and
            // EnableAttachments to other lists.
            if (!beforeRestoreMetaData)
            {
                UpdateApplied |= newList.ContentTypesEnabled.Compare(list.ContentTypesEnabled, () => newList.ContentTypesEnabled = list.ContentTypesEnabled);
                UpdateApplied |= newList.EnableVersioning.Compare(list.EnableVersioning, () => newList.EnableVersioning = list.EnableVersioning);
                UpdateApplied |= newList.EnableModeration.Compare(list.EnableModeration, () => newList.EnableModeration = list.EnableModeration);
                if (ListExtension.IsDocument(newList.BaseTemplate))
                {
                    UpdateApplied |= newList.ForceCheckout.Compare(list.ForceCheckout, () => newList.ForceCheckout = list.ForceCheckout);
                }
                else
                {
                    UpdateApplied |= newList.EnableAttachments.Compare(list.EnableAttachments, () => newList.EnableAttachments = list.EnableAttachments);
                }
                UpdateApplied |= newList.EnableFolderCreation.Compare(list.EnableFolderCreation, () => newList.EnableFolderCreation = list.EnableFolderCreation);

                UpdateApplied |= newList.ValidationMessage.Compare(list.ValidationMessage, () => newList.ValidationMessage = list.ValidationMessage);
                UpdateApplied |= newList.ValidationFormula.Compare(list.ValidationFormula, () => newList.ValidationFormula = list.ValidationFormula);

            }
            else
            {


                // Before metadata and items, fixed values are applied instead: content types,
                // versioning and folder creation on, moderation off, ForceCheckout on for
                // libraries and attachments on otherwise; validation is left untouched until the
                // second pass.
                UpdateApplied |= newList.ContentTypesEnabled.Compare(true, () => newList.ContentTypesEnabled = true);
                UpdateApplied |= newList.EnableVersioning.Compare(true, () => newList.EnableVersioning = true);
                UpdateApplied |= newList.EnableModeration.Compare(false, () => newList.EnableModeration = false);
                if (ListExtension.IsDocument(newList.BaseTemplate))
                {
                    UpdateApplied |= newList.ForceCheckout.Compare(true, () => newList.ForceCheckout = true);
                }
                else
                {
                    UpdateApplied |= newList.EnableAttachments.Compare(true, () => newList.EnableAttachments = true);
                }
                UpdateApplied |= newList.EnableFolderCreation.Compare(true, () => newList.EnableFolderCreation = true);
            }

            // These five settings are applied only when not configured for a local server.
            if (!isApplyOnPremise)
            {
                UpdateApplied |= newList.EnableAssignToEmail.Compare(list.EnableAssignToEmail, () => newList.EnableAssignToEmail = list.EnableAssignToEmail);
                UpdateApplied |= ((int)newList.ListExperienceOptions).Compare((int)list.ListExperienceOptions, () => newList.ListExperienceOptions = (ListExperience)list.ListExperienceOptions);
                UpdateApplied |= newList.WriteSecurity.Compare(list.WriteSecurity, () => newList.WriteSecurity = list.WriteSecurity);
                UpdateApplied |= newList.AllowDeletion.Compare(list.AllowDeletion, () => newList.AllowDeletion = list.AllowDeletion);
                UpdateApplied |= newList.LastItemUserModifiedDate.Compare(list.LastItemUserModifiedDate, () => newList.LastItemUserModifiedDate = list.LastItemUserModifiedDate);
            }

            return UpdateApplied;
        }

        /// <summary>
        /// This is to Restore the List properties
        /// </summary>
        /// <param name="currentList"></param>
        /// <param name="list"></param>
        /// <param name="parentWebInServer"></param>
        /// <param name="parentObjs"></param>
        /// <param name="isNewList"></param>
        public virtual Dictionary<string, ContentType> RestoreListMetaData(List currentList, ArcList list, Web parentWebInServer, IEnumerable<IClientObject> parentObjs, bool isNewList)
        {
            // Order matters: content types come first and report the field ids they added as
            // newFieldsInContentType for field restore; the list is reloaded; fields then produce
            // the map that views and later item restore use; views and role assignments follow.
            Dictionary<string, ContentType> _NewContentTypeDict;
            HashSet<Guid> newFieldsInContentType;
            RestoreListContentTypes(currentList, list, parentWebInServer, parentObjs, isNewList, out newFieldsInContentType, out _NewContentTypeDict);

            // Reloads the list between content type and field restore so field restore works on
            // the refreshed list.
            ListServiceNetWork.ReloadList(currentList, null, true);

            // The field map is stored in the instance field as well as passed to views, because
            // RestoreListItems reads it from there afterward.
            _oldFieldInDb2CurrentFieldInServer = RestoreListFields(currentList, list, parentWebInServer, parentObjs, isNewList, newFieldsInContentType);

            RestoreListViews(currentList, list, _NewContentTypeDict, parentWebInServer, parentObjs, _oldFieldInDb2CurrentFieldInServer, isNewList);

            // Empty in this class; role assignments are restored only if a derived class overrides
            // it.
            RestoreListRoleAssignments(currentList, list, parentObjs);

            ListServiceNetWork.ReloadList(currentList, null, true);   //---------- the content types update property EditFormUrl, NewFormUrl, DisplayFormUrl from list, so here need to reload.
            return _NewContentTypeDict;
        }


        /// <summary>
        /// Uses the last entry of parentObjs as the backed-up web and delegates to
        /// RestoreListContentTypeWithoutChangeExist, which returns the content type id map and
        /// exposes the fields it added through NewFields.
        /// </summary>
        public virtual void RestoreListContentTypes(List currentList, ArcList list, Web parentWebInServer, IEnumerable<IClientObject> parentObjs, bool isNewList, out HashSet<Guid> newFieldsInContentType, out Dictionary<string, ContentType> dbContentTypeIdToNewContentType)
        {
            var webInDb = parentObjs.ElementAt(parentObjs.Count() - 1) as ArcWeb;

            var restoreListContentType = new RestoreListContentTypeWithoutChangeExist(currentList, list, webInDb, this.DbAccess, ListServiceNetWork);
            restoreListContentType.IsNewList = isNewList;
            dbContentTypeIdToNewContentType = restoreListContentType.RestoreListContentTypes(parentWebInServer);
            newFieldsInContentType = restoreListContentType.NewFields;
        }

        /// <summary>
        /// A new field helper is created for each list and kept in _restoreFieldUtil so
        /// UpdateListField can finish validation for the same list after its items are restored.
        /// </summary>
        public virtual Dictionary<string, Field> RestoreListFields(List currentList, ArcList list, Web parentWebInServer, IEnumerable<IClientObject> parentObjs, bool isNewList, HashSet<Guid> newFieldsInContentType)
        {
            _restoreFieldUtil = new RestoreFieldsOfListById(this.DbAccess, currentList, list, parentWebInServer, this.ListServiceNetWork);
            return _restoreFieldUtil.RestoreListFields(parentObjs, newFieldsInContentType, isNewList);
        }


        /// <summary>
        /// Throws NullReferenceException if RestoreListFields has not run on this instance yet.
        /// </summary>
        void UpdateListField()
        {
            _restoreFieldUtil.RestoreListFieldsValidation();
        }

        public virtual void RestoreListRoleAssignments(List newList, ArcList list, IEnumerable<IClientObject> parentObjs)
        {
        }

        /// <summary>
        /// Matches views by title between the server list and the backup. Titles found only in the
        /// backup are created from backed-up settings. For a new list, server views missing from
        /// the backup are deleted and views present on both sides are updated too; for an existing
        /// list, only views created here are updated. Each updated view gets its properties and
        /// then its field list rewritten from the backup.
        /// </summary>
        public virtual void RestoreListViews(
            List newList,
            ArcList list,
            Dictionary<string, ContentType> dbContentTypeIdToNewContentType,
            Web parentWebInServer,
            IEnumerable<IClientObject> parentObjs,
            Dictionary<string, Field> dbFieldInternalNameToFieldInServer,
            bool isNew)
        {
            var viewInDbs = DbAccess.GetListViewWithOrder(list.Id);
            // Both sides are keyed by Title, so a view renamed since the backup counts as one to
            // create and, for a new list, as one to delete.
            var viewDictionary_Title_ViewInServer = CollectionUtil.Dic_ConvertToDictionary<string, View>(newList.Views.Select(m => m), v => v.Title, null, null);
            List<ViewCreationInformation> viewCreationInfos = new List<ViewCreationInformation>(viewInDbs.Count());

            var viewDictionary_Title_ViewInDb = CollectionUtil.Dic_ConvertToDictionary<string, ArcView>(viewInDbs, v => v.Title, null, null);

            HashSet<string> viewTitilesNeedToSetViewFields = new HashSet<string>();

            List<View> _ListViewCreated = new List<View>();
            List<String> _ListNotInBothSite, _ListDelete, _Listsame;
            // Below, _ListNotInBothSite titles are looked up in the backed-up views, while
            // _ListDelete and _Listsame titles are looked up in the server views.
            CollectionUtil.Dic_CompareTwoDictionary<string, View>(viewDictionary_Title_ViewInServer, viewInDbs.Select(m => m.Title), out _Listsame, out _ListNotInBothSite, out _ListDelete);
            foreach (var viewtitle in _ListNotInBothSite)
            {
                var viewInDb = viewDictionary_Title_ViewInDb[viewtitle];

                ViewCreationInformation viewCreationInformation = new ViewCreationInformation()
                {
                    Paged = viewInDb.Paged,
                    PersonalView = viewInDb.PersonalView,
                    Query = viewInDb.ViewQuery,
                    RowLimit = (uint)viewInDb.RowLimit,
                    SetAsDefaultView = viewInDb.DefaultView,
                    Title = viewInDb.Title,
                    ViewFields = viewInDb.ViewFields.GetViewFields().ToArray()

                };
                ViewType viewTyped;
                // A backed-up Calendar view is created as Calendar | Recurrence; a type that
                // cannot be parsed leaves ViewTypeKind at its default.
                if (viewInDb.ViewType.TryGetViewType(out viewTyped))
                {
                    if (viewTyped == ViewType.Calendar)
                        viewTyped = ViewType.Calendar | ViewType.Recurrence;
                    viewCreationInformation.ViewTypeKind = viewTyped;
                }


                View restoredView = ListServiceNetWork.AddView(newList, viewCreationInformation);
                if (restoredView != null)   //-------- We need to set the view fields again, so here record the view need to set 
                {
                    _ListViewCreated.Add(restoredView);
                }
                else
                {
                    // A view that could not be added is logged and skipped, and the rest of the
                    // list restore carries on.
                    LogFactory.LogInstance.WriteError("Can't add view [{0}] of list [{1}][{2}] in the web [{3}][{4}].", viewtitle, list.Title, list.Id, parentWebInServer.Title, parentWebInServer.Id);
                }
            }

            // Extra server views are deleted only from new lists, so an existing list never loses
            // views beyond those in the backup.
            if (isNew)
            {
                foreach (var titledeleteExtra in _ListDelete)
                {
                    var viewNeedDelete = viewDictionary_Title_ViewInServer[titledeleteExtra];

                    ListServiceNetWork.DeleteView(newList, viewNeedDelete);
                }
            }



            // For a new list, views it already had that also exist in the backup are brought in
            // line with the backed-up settings.
            if (isNew)
            {
                foreach (var titlesame in _Listsame)
                {
                    _ListViewCreated.Add(viewDictionary_Title_ViewInServer[titlesame]);
                }
            }


            // Properties are set first and view fields second, each through its own list service
            // update.
            foreach (var view in _ListViewCreated)
            {
                var viewInDb = viewDictionary_Title_ViewInDb[view.Title];

                //------------------ view update
                ListServiceNetWork.UpdateView(view, v => SetViewProperties(v, viewInDb, dbContentTypeIdToNewContentType, dbFieldInternalNameToFieldInServer));

                //------------------ view set field
                ListServiceNetWork.UpdateViewFields(view, v => SetViewFieldProperties(v, viewInDb, dbFieldInternalNameToFieldInServer));

            }
        }

        /// <summary>
        /// Rebuilds the view's field list in backed-up order: clears it, then adds the server
        /// internal name mapped from each backed-up name, logging and leaving out names with no
        /// mapping. If the map holds Title to Title and OldStatus to Status but not Notes,
        /// backed-up fields Title, OldStatus, Notes give Title, Status. Returns true in every case.
        /// </summary>
        public virtual bool SetViewFieldProperties(View viewInServer, ArcView viewInDb, Dictionary<string, Field> oldInternalNameToFieldForServer)
        {
            bool IsUpDate = false;

            // Snapshots the current field names before RemoveAll clears them.
            List<String> backupList = new List<String>(viewInServer.ViewFields);

            var str_backupList = backupList.GetViewFieldsStr();

            viewInServer.ViewFields.RemoveAll();
            foreach (var dbViewFieldInternalName in viewInDb.ViewFields.GetViewFields())
            {
                Field fieldInCurrent = null;
                if (oldInternalNameToFieldForServer.TryGetValue(dbViewFieldInternalName, out fieldInCurrent))
                {
                    viewInServer.ViewFields.Add(fieldInCurrent.InternalName);
                }
                else
                {
                    LogFactory.LogInstance.WriteWarning(string.Format("Field [{0}] is not in current list, so can't add to view.", dbViewFieldInternalName));
                }
            }

            return true;

        }

        /// <summary>
        /// Copies backed-up view settings onto a server view the same way SetListProperties does
        /// for lists, ORing each Compare result into IsUpDate. RowLimit is compared as long and
        /// Scope as int, and both are cast back when applied.
        /// </summary>
        public virtual bool SetViewProperties(View viewInServer, ArcView viewInDb, Dictionary<string, ContentType> dbContentTypeIdToNewContentType, Dictionary<string, Field> oldInternalNameToFieldForServer)
        {

            bool IsUpDate = false;

            //Paged
            IsUpDate |= viewInServer.Paged.Compare(viewInDb.Paged, () => viewInServer.Paged = viewInDb.Paged);

            //ViewProjectedFields
            IsUpDate |= viewInServer.ViewProjectedFields.Compare(viewInDb.ViewProjectedFields, () => viewInServer.ViewProjectedFields = viewInDb.ViewProjectedFields);

            IsUpDate |= viewInServer.ViewQuery.Compare(viewInDb.ViewQuery, () => viewInServer.ViewQuery = viewInDb.ViewQuery);

            //RowLimit
            IsUpDate |= ((long)viewInServer.RowLimit).Compare(viewInDb.RowLimit, () => viewInServer.RowLimit = (uint)viewInDb.RowLimit);

            //Scope
            IsUpDate |= ((int)viewInServer.Scope).Compare(viewInDb.Scope, () => viewInServer.Scope = (ViewScope)viewInDb.Scope);

            IsUpDate |= viewInServer.Title.Compare(viewInDb.Title, () => viewInServer.Title = viewInDb.Title);

            IsUpDate |= viewInServer.Toolbar.Compare(viewInDb.Toolbar, () => viewInServer.Toolbar = viewInDb.Toolbar);
            IsUpDate |= viewInServer.ViewData.Compare(viewInDb.ViewData, () => viewInServer.ViewData = viewInDb.ViewData);
            IsUpDate |= viewInServer.MobileView.Compare(viewInDb.MobileView, () => viewInServer.MobileView = viewInDb.MobileView);
            IsUpDate |= viewInServer.Method.Compare(viewInDb.Method, () => viewInServer.Method = viewInDb.Method);
            IsUpDate |= viewInServer.Aggregations.Compare(viewInDb.Aggregations, () => viewInServer.Aggregations = viewInDb.Aggregations);
            IsUpDate |= viewInServer.AggregationsStatus.Compare(viewInDb.AggregationsStatus, () => viewInServer.AggregationsStatus = viewInDb.AggregationsStatus);

            ContentType contentType;
            // The content type is set only if the backed-up id maps to a content type restored on
            // this list, and the new server id is applied rather than the backed-up one; without a
            // mapping the error is logged and the view keeps its current type.
            if (dbContentTypeIdToNewContentType.TryGetValue(viewInDb.ContentTypeId, out contentType))
            {
                IsUpDate |= viewInServer.ContentTypeId.StringValue.Compare(viewInDb.ContentTypeId, () => viewInServer.ContentTypeId = contentType.Id);
            }
            else
            {
                LogFactory.LogInstance.WriteError($"Can't set view [{viewInDb.Title}] content type id [{viewInDb.ContentTypeId}].");
            }

            IsUpDate |= viewInServer.DefaultView.Compare(viewInDb.DefaultView, () => viewInServer.DefaultView = viewInDb.DefaultView);
            IsUpDate |= viewInServer.MobileDefaultView.Compare(viewInDb.MobileDefaultView, () => viewInServer.MobileDefaultView = viewInDb.MobileDefaultView);
            IsUpDate |= viewInServer.EditorModified.Compare(viewInDb.EditorModified, () => viewInServer.EditorModified = viewInDb.EditorModified);
            IsUpDate |= viewInServer.Formats.Compare(viewInDb.Formats, () => viewInServer.Formats = viewInDb.Formats);
            IsUpDate |= viewInServer.DefaultViewForContentType.Compare(viewInDb.DefaultViewForContentType, () => viewInServer.DefaultViewForContentType = viewInDb.DefaultViewForContentType);
            IsUpDate |= viewInServer.IncludeRootFolder.Compare(viewInDb.IncludeRootFolder, () => viewInServer.IncludeRootFolder = viewInDb.IncludeRootFolder);
            IsUpDate |= viewInServer.ViewJoins.Compare(viewInDb.ViewJoins, () => viewInServer.ViewJoins = viewInDb.ViewJoins);
            IsUpDate |= viewInServer.JSLink.Compare(viewInDb.JSLink, () => viewInServer.JSLink = viewInDb.JSLink);
            IsUpDate |= viewInServer.Hidden.Compare(viewInDb.Hidden, () => viewInServer.Hidden = viewInDb.Hidden);

            // TabularView is set only when not configured for a local server.
            if (!CloudConfig.Instance.SharePointLocalServer)
            {
                IsUpDate |= viewInServer.TabularView.Compare(viewInDb.TabularView, () => viewInServer.TabularView = viewInDb.TabularView);
            }
            return IsUpDate;


        }

        /// <summary>
        /// Empty in this class; does nothing unless a derived class overrides it.
        /// </summary>
        public virtual void RestoreSite(ArcWeb web, IEnumerable<IDbClientObject> parentWebs)
        {
        }

        /// <summary>
        /// Work item for one list, queued by RestoreNode or RestoreWeb. It holds the backed-up
        /// list, two parent chains of equal length running from root to the list's web (database
        /// objects and matching server objects), the selection tree and, for lists chosen as tree
        /// nodes, the node itself.
        /// </summary>
        public class RestoreListFromTree
        {
            public List<IClientObject> parentsInDb { get; set; }

            public List<ClientObject> parentsInServer { get; set; }

            /// <summary>
            /// Same last-entry lookup that RestoreEachList and RestoreList do inline: null when the
            /// last entry is not a Web, and an exception when the chain is empty.
            /// </summary>
            public Web ParentWeb
            {
                get
                {
                    return parentsInServer[parentsInServer.Count - 1] as Web;
                }
            }

            public ArcList ListInDb { get; set; }

            public List ListInServer { get; set; }

            public Tree<TreeData, string> Tree { get; set; }

            public TreeNode<TreeData, string> ListNode { get; set; }

            /// <summary>
            /// True when the whole list was selected: EACH_ITEM or ALL on the list node itself, or
            /// any list under a fully selected web.
            /// </summary>
            public bool IsBackupAllItems { get; set; }
        }

        /// <summary>
        /// Outcome of one list restore as computed by RestoreListItems; RestoreList returns Failed
        /// directly when no list could be created or found.
        /// </summary>
        public enum _RestoreListStatus
        {
            Success,
            Incomplete,
            Failed
        }
    }
}
