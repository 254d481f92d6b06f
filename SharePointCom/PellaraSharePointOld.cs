/*
 * Exposes SharePoint browsing, backup and restore as methods that return integer status codes, and
 * passes progress events to observers that callers register. Backup browsing connects to live
 * SharePoint through a connection pool keyed by site URL and loads the root web before expanding
 * children. Restore browsing reads an archived session through a database access object. Backup
 * and restore runs each open a protected context, set the temp folder root, prepare query
 * properties and the progress manager, and then pass the converted item selections to workflow
 * objects. Certificate variants decode Base64 certificate data into a temporary .pfx file in the
 * current directory and delete it before they return.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Pellara.Office365;
using Pellara.Office365.Exchange.Data;
using Pellara.Office365.Exchange.EwsApi;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.Resource;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint.Protect;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Protect.Restore;
using Pellara.Office365.SharePoint.Protect.Utils;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Log;
using Pellara.Office365.Util;

using Microsoft.SharePoint.Client;

using Newtonsoft.Json;
using LockObject = Pellara.Office365.SharePoint.Util.LockObject;
using RestoreToDiskWorkFlow = Pellara.Office365.SharePoint.Protect.RestoreToDiskWorkFlow;

namespace SharePointCom
{
    /// <summary>
    /// Public operations report their outcome as an int. Browse calls return 0 for success, -1 when
    /// the credentials are rejected and -2 for other connection errors. Runs return 0 for success
    /// or cancellation and -1 for failure. The class implements the base, SharePoint and event-sink
    /// interfaces, so one instance serves the browse dialogs, the jobs and progress subscriptions.
    /// </summary>
    public class PellaraSharePointOld : IPellaraSharePointBase, ISharePoint, ISPEventSink
    {
        /// <summary>
        /// Static, so every instance in the process shares it. InitContext creates it for the
        /// browse paths. EndBrowseForBackup and BrowseChildrenForRestore dispose it and reset it to
        /// null, so the next browse call builds a new one. Backup and restore runs never touch this
        /// field; each opens its own context in a using block.
        /// </summary>
        private static IContext _context = null;
        /// <summary>
        /// Guards only the creation step in InitContext; the two places that dispose and clear
        /// _context do not take this lock.
        /// </summary>
        private static LockObject _lockForContext = new LockObject();

        public PellaraSharePointOld()
        {
        }

        /// <summary>
        /// Double-checked creation of the shared context. The outer null test skips the lock once a
        /// context exists. The inner test stops a thread that waited on the lock from creating a
        /// second context after another thread already made one. The root temp folder name is set
        /// only when a new context is created.
        /// </summary>
        private static void InitContext()
        {
            if (_context == null)
            {
                lock (_lockForContext)
                {
                    if (_context == null)
                    {
                        _context = ContextProtectUtil.Protect();
                        TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                    }
                }
            }
        }

        /// <summary>
        /// Owned by this instance, so an observer added through addObserver only receives progress
        /// that ProgressAction raises on this same object.
        /// </summary>
        private SPEventSink EventSink = new SPEventSink();

        /// <summary>
        /// Resets the read position before it counts, so earlier reads by a caller do not shift the
        /// start; it reads exactly GetCount items and leaves the position after the last one.
        /// </summary>
        private void LogISharePointObjectCollection(ISharePointObjectCollection iSharePointObjectCollection)
        {
            iSharePointObjectCollection.ResetPosition();
            int iCount = iSharePointObjectCollection.GetCount();
            for (int i = 0; i < iCount; i++)
            {
                SharePointObject sharePointObject = iSharePointObjectCollection.GetNext();
                string msg = string.Format("ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}", sharePointObject.ParentSiteUrl,
                    sharePointObject.Url, sharePointObject.Title, sharePointObject.Type);
                LogFactory.LogInstance.WriteInfo(msg);
            }
        }

        /// <summary>
        /// Either test is enough: an HResult equal to the handler's invalid-user constant, or a
        /// message containing the given phrase. String.Contains compares ordinally, so the phrase
        /// must match in case as well.
        /// </summary>
        private bool IsInvalidUserOrPassword(Exception ex)
        {
            if (ex.HResult == ExceptionHandler.PSACSERR_InvalidUserOrPsw || ex.Message.Contains("password does not match"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Will be called when call "Browse for backup"
        /// This function will be called first when call "Browse for backup" in UI
        /// The root object will be the first object in the tree view 
        /// the parent path of root object will seted 0 count list 
        /// For example: rootObject.SetParentSiteUrl(new List<Guid>(0));
        /// </summary>
        public int BeginBrowseForBackupMFA(string rootSiteUrl, string userName, string clientId, string certificateData,
            string certificatePassword, out SharePointObject rootObject, string machineuserName, string machinePassword, string machineDomain)
        {
            //Write vertificate data as a file and then pass this file to SDK, it's not a good solution. But this is the only way we can do now.
            string tempCertPath = Path.Combine(Directory.GetCurrentDirectory(),Guid.NewGuid().ToString()+".pfx");
            // The file name is a new Guid, so concurrent calls in the same working directory do
            // not overwrite each other's certificate. Convert.FromBase64String throws
            // FormatException for malformed data, and because this line is outside any try block,
            // the caller gets that exception and no -1 or -2 code.
            System.IO.File.WriteAllBytes(tempCertPath, System.Convert.FromBase64String(certificateData));

            ThreadData.LogFileNameSuffix = "Browser_Backup_";
            InitContext();

            // Query properties and the progress callback are prepared before the first SharePoint
            // request. The manager receives ProgressAction together with the managed id of the
            // calling thread.
            LoadQueryExpression.InitProperties();
            ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                System.Threading.Thread.CurrentThread.ManagedThreadId);

            TypeAndPID type1;
            // rootSiteUrl may arrive as a plain URL or as a serialized TypeAndPID. When it
            // deserializes, its RootUrl replaces the input. For example, a serialized node whose
            // RootUrl is a site URL becomes that URL. Any exception leaves the input unchanged and
            // is only logged.
            try
            {
                type1 = TypeAndPID.Deserialize_One(rootSiteUrl);
                LogFactory.LogInstance.WriteInfo($"Try deserialize rootSiteUrl success, so the rootSiteUrl should be {type1.RootUrl}");
                rootSiteUrl = type1.RootUrl;
            }
            catch(Exception ex)
            {
                LogFactory.LogInstance.WriteInfo($"Try deserialize rootSiteUrl failed, it should not TypeAndPID type {rootSiteUrl}");
            }

            // Runs after the deserialize step, so the pool is registered under the same URL that
            // GetInstance looks up below. The fourth argument is the text after the first '@' of
            // userName. A name without '@' makes index 1 throw IndexOutOfRangeException here,
            // outside the try. "ClientCertificate" selects certificate sign-in with the temporary
            // .pfx path and its password.
            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, userName.Split('@')[1], tempCertPath, certificatePassword, "ClientCertificate");

            // An out parameter must be assigned on every return path, including the -1 and -2
            // returns below, so it is created before the try.
            rootObject = new SharePointObject();
            Web root = null;
            try
            {
                LogFactory.LogInstance.WriteInfo(String.Format(
                    "BeginBrowseForBackup begin, SiteUrl: {0}. UserName: {1}"
                    , rootSiteUrl, userName));

                // The lambda loads the Web and runs ExecuteQuery, which fills in Id, Url and Title
                // for the root node built after the try; the closure stores the loaded web in
                // root. The trailing format string and URL are passed along as the call's
                // description.
                SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQuery(rootSiteUrl, context =>
                    {
                        context.Load(context.Web);
                        context.ExecuteQuery();
                        root = context.Web;
                    }, "Load web [{0}] for tree", rootSiteUrl);
            }
            catch (Exception ex)
            {
                // The early returns below skip the deletion at the end of the method, so the
                // temporary certificate is removed here on the failure path.
                if (System.IO.File.Exists(tempCertPath)) System.IO.File.Delete(tempCertPath);
                
                // Sorts failures into -1 for rejected credentials and -2 for anything else. That
                // lets the UI tell a wrong password from an unreachable site.
                if (this.IsInvalidUserOrPassword(ex))
                {
                    LogFactory.LogInstance.WriteInfo(String.Format(
                        "BeginBrowseForBackup return password wrong -1. SiteUrl: {0}. UserName: {1}"
                        , rootSiteUrl, userName));
                    return -1;
                }
                else
                {
                    LogFactory.LogInstance.WriteInfo(String.Format(
                        "BeginBrowseForBackup return other error -2. SiteUrl: {0}. UserName: {1}"
                        , rootSiteUrl, userName));
                    return -2;
                }
            }

            // The node stores WEB, the root URL used as the pool key, the web's Guid and the web's
            // own URL. BrowseChildrenForBackup later reads the root URL to find the pool and the
            // current URL to query this web.
            rootObject.SetUrl(new UrlAndGuid(SPItemType.WEB, rootSiteUrl, root.Id, root.Url));
            rootObject.SetParentSiteUrl(new List<Guid>(0));
            rootObject.Title = root.Title;
            rootObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.RootSite);

            string msg = string.Format("BeginBrowseForBackup end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}",
                rootObject.ParentSiteUrl, rootObject.Url, rootObject.Title, rootObject.Type);
           LogFactory.LogInstance.WriteInfo(msg);
            
            // On success the certificate file is no longer needed after the web has loaded; the
            // File.Exists guard makes the delete a no-op when the file is already gone.
            if (System.IO.File.Exists(tempCertPath)) System.IO.File.Delete(tempCertPath);
            return 0;
        }

        /// <summary>
        /// Will be called when call "Browse for backup" in UI 
        /// The data of when user select sites in UI 
        /// </summary>
        public int AutoProtectBrowseForBackupMultipleSite(string userName, string password, string siteType, out ISharePointObjectCollection siteCollectionObj, ISharePointObjectCollection excludedItems)
        {
            siteCollectionObj = null;
            return 0;
        }

        /// <summary>
        /// Will be called when call "Browse for backup" in UI 
        /// The data of when user select sites in UI 
        /// </summary>
        public int AutoProtectBrowseForBackupMultipleSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, string siteType, out ISharePointObjectCollection siteCollectionObj, ISharePointObjectCollection excludedItems)
        {
            siteCollectionObj = null;
           
            return 0;
        }
        /// <summary>
        /// Will be called when call "Browse for backup"
        /// This function will be called first when call "Browse for backup" in UI
        /// </summary>
        public int BeginBrowseForBackupMultipleSite(string userName,
            string password, out ISharePointObjectCollection sitecollectionobj,string siteType)
        {
            ThreadData.LogFileNameSuffix = "SP365_BackupBrowser";
            InitContext();

            LoadQueryExpression.InitProperties();
            ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                System.Threading.Thread.CurrentThread.ManagedThreadId);
            sitecollectionobj = new SharePointObjectCollection();

            // Get tenant url
            String TenentURL = "";
            char[] delimiters = new char[] { '@' };
            string[] parts = userName.Split(delimiters, 2);

            TenentURL = parts[1].ToString().Split('.')[0] + "-admin.sharepoint.com";

            return 0;

        }

        #region MFA IMPLEMENTATION

        /// <summary>
        /// Will be called when call "Browse for restore"
        /// This function will be called first when call "Browse for restore" in UI
        /// The root object will be the first object in the tree view 
        /// the parent path of root object will seted 0 count list 
        /// For example: rootObject.SetParentSiteUrl(new List<Guid>(0));
        /// </summary>
        public int BeginBrowseForRestore(string rootSiteUrl,
            string userName, string password, out SharePointObject rootObject)
        {
            ThreadData.LogFileNameSuffix = "Browser_Restore_";
            InitContext();

            LoadQueryExpression.InitProperties();
            ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                System.Threading.Thread.CurrentThread.ManagedThreadId);

            TypeAndPID type1;
            try
            {
                type1 = TypeAndPID.Deserialize_One(rootSiteUrl);
                LogFactory.LogInstance.WriteInfo($"Try deserialize rootSiteUrl success, so the rootSiteUrl should be {type1.RootUrl}");
                rootSiteUrl = type1.RootUrl;
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteInfo($"Try deserialize rootSiteUrl failed, it should not TypeAndPID type {rootSiteUrl}");
            }

            // Username and password sign-in; unlike the certificate variant, no temporary file is
            // written, so nothing needs cleaning up on the early returns.
            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

            // Assigned before the try so that the out parameter is set on the -1 and -2 returns as
            // well.
            rootObject = new SharePointObject();
            Web root = null;
            try
            {
                LogFactory.LogInstance.WriteInfo(String.Format(
                    "BeginBrowseForRestore begin, SiteUrl: {0}. UserName: {1}"
                    , rootSiteUrl, userName));

                // Loads the root web so that its Id, Url and Title can fill the root node; root
                // stays null only if this throws, and then the catch returns first.
                SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQuery(rootSiteUrl, context =>
                {
                    context.Load(context.Web);
                    context.ExecuteQuery();
                    root = context.Web;
                }, "Load web [{0}] for tree", rootSiteUrl);
            }
            catch (Exception ex)
            {
                // Same code mapping as the backup browse: -1 for rejected credentials, -2 for any
                // other failure to load the web.
                if (this.IsInvalidUserOrPassword(ex))
                {
                    LogFactory.LogInstance.WriteInfo(String.Format(
                        "BeginBrowseForRestore return password wrong -1. SiteUrl: {0}. UserName: {1}"
                        , rootSiteUrl, userName));
                    return -1;
                }
                else
                {
                    LogFactory.LogInstance.WriteInfo(String.Format(
                        "BeginBrowseForRestore return other error -2. SiteUrl: {0}. UserName: {1}"
                        , rootSiteUrl, userName));
                    return -2;
                }
            }

            // The root restore-browse node built here uses the UrlAndGuid form, with the pool URL,
            // web Guid and web URL, and an empty parent chain.
            rootObject.SetUrl(new UrlAndGuid(SPItemType.WEB, rootSiteUrl, root.Id, root.Url));
            rootObject.SetParentSiteUrl(new List<Guid>(0));
            rootObject.Title = root.Title;
            rootObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.RootSite);

            string msg = string.Format("BeginBrowseForRestore end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}",
                rootObject.ParentSiteUrl, rootObject.Url, rootObject.Title, rootObject.Type);
            LogFactory.LogInstance.WriteInfo(msg);
            return 0;
        }



        public int BeginBrowseForBackupMultipleSiteMFA(string userName, string clientId, string certificateData, string certificatePassword,  out ISharePointObjectCollection sitecollectionobj, string siteType, string muser, string mpassword, string mdomain)
        {
            ThreadData.LogFileNameSuffix = "SP365_BackupBrowser";
            InitContext();

            LoadQueryExpression.InitProperties();
            ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                System.Threading.Thread.CurrentThread.ManagedThreadId);
            sitecollectionobj = new SharePointObjectCollection();

            // Get tenant url
            String TenentURL = "";
            char[] delimiters = new char[] { '@' };
            string[] parts = userName.Split(delimiters, 2);

            TenentURL = parts[1].ToString().Split('.')[0] + "-admin.sharepoint.com";

            return 0;
        }

        #endregion

        /// <summary>
        /// Will be called when call "Browse for backup"
        /// This function will be called first when call "Browse for backup" in UI
        /// The root object will be the first object in the tree view 
        /// the parent path of root object will seted 0 count list 
        /// For example: rootObject.SetParentSiteUrl(new List<Guid>(0));
        /// </summary>
        public int BeginBrowseForBackup(string rootSiteUrl,
            string userName, string password, out SharePointObject rootObject)
        {
            ThreadData.LogFileNameSuffix = "Browser_Backup_";
            InitContext();

            LoadQueryExpression.InitProperties();
            ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                System.Threading.Thread.CurrentThread.ManagedThreadId);

            TypeAndPID type1;
            try
            {
                // Accepts a serialized TypeAndPID as well as a plain URL. On a deserialize failure
                // the original string is kept and the exception is only logged.
                type1 = TypeAndPID.Deserialize_One(rootSiteUrl);
                LogFactory.LogInstance.WriteInfo($"Try deserialize rootSiteUrl success, so the rootSiteUrl should be {type1.RootUrl}");
                rootSiteUrl = type1.RootUrl;
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteInfo($"Try deserialize rootSiteUrl failed, it should not TypeAndPID type {rootSiteUrl}");
            }

            

            // Registers a username and password pool under the final rootSiteUrl; GetInstance
            // below and later BrowseChildrenForBackup calls look it up by this URL.
            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);
            
            // Assigned before the try so that the out parameter is set on every return, including
            // the error codes.
            rootObject = new SharePointObject();
            Web root = null;
            try
            {
                LogFactory.LogInstance.WriteInfo(String.Format(
                    "BeginBrowseForBackup begin, SiteUrl: {0}. UserName: {1}"
                    , rootSiteUrl, userName));

                // A single round trip loads the root web's Id, Url and Title for the node built
                // after the try.
                SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQuery(rootSiteUrl, context =>
                    {
                        context.Load(context.Web);
                        context.ExecuteQuery();
                        root = context.Web;
                    }, "Load web [{0}] for tree", rootSiteUrl);
            }
            catch (Exception ex)
            {
                // -1 means the credentials were rejected, -2 means any other failure; both returns
                // skip building the root node.
                if (this.IsInvalidUserOrPassword(ex))
                {
                    LogFactory.LogInstance.WriteInfo(String.Format(
                        "BeginBrowseForBackup return password wrong -1. SiteUrl: {0}. UserName: {1}"
                        , rootSiteUrl, userName));
                    return -1;
                }
                else
                {
                    LogFactory.LogInstance.WriteInfo(String.Format(
                        "BeginBrowseForBackup return other error -2. SiteUrl: {0}. UserName: {1}"
                        , rootSiteUrl, userName));
                    return -2;
                }
            }

            // The root node keeps the pool URL together with the web's own URL, so child expansion
            // can find both the pool and the web to query.
            rootObject.SetUrl(new UrlAndGuid(SPItemType.WEB, rootSiteUrl, root.Id, root.Url));
            rootObject.SetParentSiteUrl(new List<Guid>(0));
            rootObject.Title = root.Title;
            rootObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.RootSite);

            string msg = string.Format("BeginBrowseForBackup end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}",
                rootObject.ParentSiteUrl, rootObject.Url, rootObject.Title, rootObject.Type);
            LogFactory.LogInstance.WriteInfo(msg);
            return 0;
        }

        /// <summary>
        /// Will be called when expand the node and call "Browse for backup"
        /// This function will return all the children of spObjectPath
        /// </summary>
        public int BrowseChildrenForBackup(string spObjectPath, out ISharePointObjectCollection allChildren)
        {
            // Unlike the Begin methods, this does not call InitContext or set the log suffix. It
            // depends on a pool already registered under the node's root URL by a Begin call.
            LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForBackup begin, spObjectPath:[{0}]",
                spObjectPath));
            ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                System.Threading.Thread.CurrentThread.ManagedThreadId);

            LoadQueryExpression.InitProperties();

            allChildren = new SharePointObjectCollection();

            // spObjectPath is a serialized UrlAndGuid, the form that SetUrl stored on the nodes
            // returned by the Begin method or by an earlier expansion.
            UrlAndGuid urlGuid = UrlAndGuid.Deserialize(spObjectPath);
            Guid spObjectId = urlGuid.Guid;

            // Only WEB nodes are expanded. Any other type, for example a LIST node, gets an empty
            // collection with return code 0.
            if (urlGuid.Type == SPItemType.WEB)
            {
                Web root = null;
                // The pool is found by RootUrl but the query runs against CurrentUrl, the web
                // being expanded. Webs and Lists load in one ExecuteQuery round trip.
                SharePointContextPool.GetInstance(urlGuid.RootUrl).ExecuteQuery(urlGuid.CurrentUrl, context =>
                {
                    context.Load(context.Web.Webs);
                    context.Load(context.Web.Lists);
                    context.ExecuteQuery();
                    root = context.Web;
                }, "Load web [{0}] for tree", urlGuid.CurrentUrl);

                foreach (Web web in root.Webs)
                {
                    SharePointObject webObject = new SharePointObject();
                    // Subwebs inherit the root's pool URL, so expanding them later still finds the
                    // same pool; their current URL becomes the subweb's own Url.
                    webObject.SetUrl(new UrlAndGuid(SPItemType.WEB, urlGuid.RootUrl, web.Id, web.Url));
                    webObject.Title = web.Title;
                    webObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.SubSite);
                    allChildren.AddItem(webObject);
                }

                foreach (List list in root.Lists)
                {
                    //remove the not support list and hidden list.
                    if (!list.BaseTemplate.IsSupport() || list.Hidden )
                    {
                        continue;
                    }
                    SharePointObject listObject = new SharePointObject();
                    // The URL slot of a list node holds list.Title rather than a URL. Nothing here
                    // reads it back for navigation, because LIST nodes are never expanded by this
                    // method.
                    listObject.SetUrl(new UrlAndGuid(SPItemType.LIST, urlGuid.RootUrl, list.Id, list.Title));
                    listObject.Title = list.Title;
                    listObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Folder);
                    allChildren.AddItem(listObject);
                }
            }

            // Logs every child and leaves the collection's read position after the last item
            // before it is handed back through the out parameter.
            LogISharePointObjectCollection(allChildren);
            LogFactory.LogInstance.WriteInfo(string.Format("BrowseChildrenForBackup end, spObjectPath:{0}", spObjectPath));
            return 0;
        }

        /// <summary>
        /// Will be called when close the Browse for Backup dialog
        /// We can dispose some resource when call this function
        /// </summary>
        /// <param name="rootSiteUrl"></param>
        /// <returns></returns>
        public int EndBrowseForBackup(string rootSiteUrl)
        {
            // Only rootSiteUrl is logged. The shared context is disposed and cleared, so the next
            // browse call creates a new one through InitContext.
            LogFactory.LogInstance.WriteInfo(string.Format("EndBrowseForBackup, rootSiteUrl:{0}", rootSiteUrl));
            _context.Dispose();
            _context = null;

            return 0;
        }

        /// <summary>
        /// This function will return the PID of the list 
        /// Input is parentObject, this object is create by CreateByRB or get from parent node
        /// </summary>
        public long GetListPID_RB(SharePointObject parentObject)
        {
            // Returns the PID of the last LIST entry in the node's parent chain, or -1 when there
            // is none. For example, a chain [WEB pid 1, LIST pid 7, FOLDER pid 30] gives 7, and a
            // chain holding only WEB entries gives -1.
            long result = -1L;

            List<TypeAndPID> parentSiteUrl = parentObject.GetParentSiteUrl_RB();
            foreach (TypeAndPID typeAndPid in parentSiteUrl)
            {
                if (typeAndPid.Type == SPItemType.LIST)
                {
                    result = typeAndPid.Pid;
                }
            }

            return result;
        }

        /// <summary>
        /// This function should has three generic types. T1: ArcWeb, ArcSite, ArcList, ArcListItem 
        /// The type in collection of inputObjs
        /// The object of resault
        /// Input is parentObject, this object is create by CreateByRB or get from parent node
        /// Use RootSiteDefine to every item
        /// </summary>
        private void BuildBrowseItem<T>(T arcObjs, SharePointObject parentObject,
            ISharePointObjectCollection resault, Guid? rootSiteId = null, int listBaseTemplate = 0)
        {
            // Web and list callers pass null, so their nodes carry Guid.Empty as the root site id;
            // list item callers pass the parent node's RootSiteId, which keeps it on the items.
            Guid rootSiteDefine = rootSiteId.HasValue ? rootSiteId.Value : Guid.Empty;

            // A single ArcWeb is the archived root. This test stands apart from the if/else chain
            // below, and the root node is the only kind that records the web URL and gets an empty
            // parent chain.
            if (arcObjs is ArcWeb)
            {
                ArcWeb inputObjs = (arcObjs as ArcWeb);
                SharePointObject sharePointObject = new SharePointObject();
                sharePointObject.Title = inputObjs.Title;
                sharePointObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.RootSite);
                TypeAndPID type = new TypeAndPID(SPItemType.WEB, Guid.Empty, inputObjs.PID, rootSiteDefine, inputObjs.Url);
                sharePointObject.SetUrl_RB(type);
                sharePointObject.SetParentSiteUrl_RB(new List<TypeAndPID>(0));
                resault.AddItem(sharePointObject);
            }

            if (arcObjs is IEnumerable<ArcWeb>)
            {
                IEnumerable<ArcWeb> inputObjs = (arcObjs as IEnumerable<ArcWeb>);
                foreach (ArcWeb arcWeb in inputObjs)
                {
                    SharePointObject sharePointObject = new SharePointObject();
                    sharePointObject.Title = arcWeb.Title;
                    sharePointObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.SubSite);
                    // Child web nodes store the WEB type, an empty Guid, the archived PID and no
                    // URL, so later restore expansion goes by PID only.
                    TypeAndPID url = new TypeAndPID(SPItemType.WEB, Guid.Empty, arcWeb.PID, rootSiteDefine, string.Empty);
                    sharePointObject.SetUrl_RB(url);
                    // The child's parent chain is the parent's chain followed by the parent's own
                    // entry. For example, under a root with chain [] and entry W1 a list gets
                    // [W1], and an item under that list gets [W1, L5].
                    List<TypeAndPID> parentPids = new List<TypeAndPID>();
                    parentPids.AddRange(parentObject.GetParentSiteUrl_RB());
                    parentPids.Add(parentObject.GetUrl_RB());
                    sharePointObject.SetParentSiteUrl_RB(parentPids);
                    resault.AddItem(sharePointObject);
                }
            }
            else if (arcObjs is IEnumerable<ArcList>)
            {
                IEnumerable<ArcList> inputObjs = (arcObjs as IEnumerable<ArcList>);
                foreach (ArcList arcList in inputObjs)
                {
                    SharePointObject sharePointObject = new SharePointObject();
                    sharePointObject.Title = arcList.Title;
                    sharePointObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Folder);
                    TypeAndPID url = null;
                    // List nodes carry the archived list Guid as well as the PID.
                    // BrowseChildrenForRestore uses the PID to fetch the list's direct children.
                    url = new TypeAndPID(SPItemType.LIST, arcList.Id, arcList.PID, rootSiteDefine, string.Empty);
                    sharePointObject.SetUrl_RB(url);
                    List<TypeAndPID> parentPids = new List<TypeAndPID>();
                    parentPids.AddRange(parentObject.GetParentSiteUrl_RB());
                    parentPids.Add(parentObject.GetUrl_RB());
                    sharePointObject.SetParentSiteUrl_RB(parentPids);
                    resault.AddItem(sharePointObject);
                }
            }
            else if (arcObjs is IEnumerable<ArcListItem>)
            {
                IEnumerable<ArcListItem> inputObjs = (arcObjs as IEnumerable<ArcListItem>);
                foreach (ArcListItem arcListItem in inputObjs)
                {
                    SharePointObject sharePointObject = new SharePointObject();
                    SPItemType getItemType = SPItemType.ITEM;

                    sharePointObject.Title = arcListItem.DisplayName;
                    //file.  becasue if file/folders in the doc library, sp365 will save file.XXX into the title column
                    if (ListExtension.IsDocument (listBaseTemplate))
                    {
                        sharePointObject.Title = arcListItem.FileName;
                    }

                    // FileSystemObjectType is stored as an int, so it is compared with the client
                    // enum cast to int. Folder becomes FOLDER, File becomes FILE, and any other
                    // value stays ITEM with the Other display type.
                    if (arcListItem.FileSystemObjectType == (int)FileSystemObjectType.Folder)
                    {
                        sharePointObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Folder);
                        getItemType = SPItemType.FOLDER;
                    }
                    else if (arcListItem.FileSystemObjectType == (int)FileSystemObjectType.File)
                    {
                        sharePointObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Other);
                        getItemType = SPItemType.FILE;
                    }
                    else
                    {
                        sharePointObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.Other);
                    }



                    // For item nodes the Guid slot holds the parent list's id and the PID slot
                    // holds the item's own Id. The root site id passed in by the caller comes
                    // along.
                    TypeAndPID url = new TypeAndPID(getItemType, arcListItem.ParentListId, arcListItem.Id,
                        rootSiteDefine, string.Empty);
                    sharePointObject.SetUrl_RB(url);
                    List<TypeAndPID> parentPids = new List<TypeAndPID>();
                    parentPids.AddRange(parentObject.GetParentSiteUrl_RB());
                    parentPids.Add(parentObject.GetUrl_RB());
                    sharePointObject.SetParentSiteUrl_RB(parentPids);
                    resault.AddItem(sharePointObject);
                }
            }
        }


        /// <summary>
        /// Will be called when call "Browse for restore"
        /// This function will return all the children of spObjectPath for restore
        /// Input is parentObject, this object is create by CreateByRB or get from parent node
        /// </summary>
        public int BrowseChildrenForRestore(string localSession, SharePointObject parentObject,
            out ISharePointObjectCollection resault)
        {
            // Reads an archived session through dbAccess, which is built from localSession, and
            // does not connect to SharePoint. InitContext runs first because the finally block
            // disposes the shared context at the end of every call.
            int result = 0;
            ThreadData.LogFileNameSuffix = "Browser_Restore_";
            InitContext();

            LoadQueryExpression.InitProperties();
            ISharePointDbAccessForRestore dbAccess = new ISharePointDbAccessForRestore(localSession);
            resault = new SharePointObjectCollection();
            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format(
                    "BrowseChildrenForRestore begin, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}",
                    parentObject.ParentSiteUrl, parentObject.Url, parentObject.Title, parentObject.Type));
                // A node with no URL is the first call for the tree, and the result is the
                // archived root web built by BuildBrowseItem.
                if (parentObject.Url == null)
                {
                    ArcWeb root = dbAccess.GetRootWebForBrowser();
                    BuildBrowseItem(root, parentObject, resault, null, listBaseTemplate:0);
                }
                else
                {
                    TypeAndPID parentTypeAndPID = parentObject.GetUrl_RB();
                    if (parentTypeAndPID.Type == SPItemType.WEB)
                    {
                        // Webs are added before lists, so in the result subsites come first,
                        // followed by the web's lists.
                        IEnumerable<ArcWeb> firstLevelWebs = dbAccess.GetWebs(parentTypeAndPID.Pid);
                        BuildBrowseItem(firstLevelWebs, parentObject, resault, null);

                        IEnumerable<ArcList> firstLevelList = dbAccess.GetLists(parentTypeAndPID.Pid);
                        BuildBrowseItem(firstLevelList, parentObject, resault);
                    }
                    else if (parentTypeAndPID.Type == SPItemType.LIST)
                    {
                        int listBaseTemplate = 0;
                        // The out base template decides whether BuildBrowseItem titles each item
                        // by FileName (document libraries) or by DisplayName.
                        IEnumerable<ArcListItem> firstLevelFileOrFolders =
                            dbAccess.GetDirectChildItemsForList(parentTypeAndPID.Pid, out listBaseTemplate);
                        BuildBrowseItem(firstLevelFileOrFolders, parentObject, resault, rootSiteId: parentTypeAndPID.RootSiteId, listBaseTemplate);
                    }
                    else if (parentTypeAndPID.Type == SPItemType.FOLDER)
                    {
                        int listbasetemplate = 0;
                        IEnumerable<ArcListItem> items =
                            dbAccess.GetItemsForFolder(parentTypeAndPID.Pid, GetListPID_RB(parentObject), out listbasetemplate);
                        BuildBrowseItem(items, parentObject, resault, rootSiteId: parentTypeAndPID.RootSiteId, listbasetemplate);
                    }
                }


                LogISharePointObjectCollection(resault);
                LogFactory.LogInstance.WriteInfo(string.Format(
                    "BrowseChildrenForRestore end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3}",
                    parentObject.ParentSiteUrl, parentObject.Url, parentObject.Title, parentObject.Type));

                // Returning from inside the try still runs the finally block, so the shared
                // context is disposed on success too.
                return result;
            }
            catch (Exception)
            {
                // Any exception gives -1. Items already added before the failure stay in the out
                // collection.
                result = -1;
                return result;
            }
            finally
            {
                // Runs on every path. The next BrowseChildrenForRestore or Begin call recreates
                // the context through InitContext.
                _context.Dispose();
                _context = null;
            }
        }

        //--------------------------------------------------------------------------
        //do backup/restore
        //--------------------------------------------------------------------------
        public void ProgressAction(ProgressParam param)
        {
            // The progress manager calls this callback; it passes the topic, key and value to
            // whichever observers are registered for that topic on this instance's sink.
            EventSink.notifyObserver(param.m_topic, param.m_key, param.m_value);
        }

        /// <summary>
        /// This function just to write backup job summary in log file 
        /// </summary>
        private void BackupSummary (TimeSpan timeSpan, double dataSizeInBytes)
        {
            try
            {
                // Writes elapsed time as three separate totals, not as parts of one time: 90
                // seconds, for example, logs Hours 0.03, Minutes 1.50, Seconds 90.00.
                LogFactory.LogInstance.WriteInfo(string.Format("End Backup, take time: Hours:{0},Minutes:{1},Seconds:{2} ", timeSpan.TotalHours.ToString("f2"), timeSpan.TotalMinutes.ToString("f2"), timeSpan.TotalSeconds.ToString("f2")));
                LogFactory.LogInstance.WriteInfo(string.Format("Total transfer file data size: {0} Bytes", dataSizeInBytes.ToString()));
                // Bytes are divided twice by 1024 to get MB and then by the elapsed minutes. For
                // example, 524,288,000 bytes in 10 minutes gives 500 MB / 10 = 50.00 MB/Min.
                // Double division by zero minutes gives Infinity, or NaN with zero bytes, rather
                // than an exception.
                double ratePreMinute = (dataSizeInBytes / 1024f / 1024f) / timeSpan.TotalMinutes;
                LogFactory.LogInstance.WriteInfo(string.Format("Backup Rate: {0}MB/Min", ratePreMinute.ToString("f2")));

            }
            catch(Exception)
            {

            }

        }

        public int RunBackupMFA(string rootSiteUrl,
            string userName, string clientId, string certificateData, string certificatePassword, bool isFull, string localDestFolder, ISharePointObjectCollection backupItems)
        {
            var returnValue = 0;

            // ThreadData.JobId holds whatever SetJobInfo last stored, so SetJobInfo should run
            // before the job for its id to appear in the log suffix.
            ThreadData.LogFileNameSuffix = $"Backup_Job_{ThreadData.JobId}";

            //Write vertificate data as a file and then pass this file to SDK, it's not a good solution. But this is the only way we can do now.
            string tempCertPath = Path.Combine(Directory.GetCurrentDirectory(),Guid.NewGuid().ToString()+".pfx");
            // Written before the try. Malformed Base64 throws FormatException straight to the
            // caller and no status code is returned.
            System.IO.File.WriteAllBytes(tempCertPath, System.Convert.FromBase64String(certificateData));
            try
            {
                // The protected context lives only for this run and is disposed when the using
                // block exits, on success or exception. It is separate from the shared static
                // browse context.
                using (var context = ContextProtectUtil.Protect())
                {
                    TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                    Stopwatch _stopWatch = new Stopwatch();
                    _stopWatch.Start();

                    LoadQueryExpression.InitProperties();
                    ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                        System.Threading.Thread.CurrentThread.ManagedThreadId);

                    if (isFull)
                    {
                        LogFactory.LogInstance.WriteInfo("Start Full Backup");
                        TempFolderObj.TempFolderForBackupObj tmpFolder = TempFolderObj.NewBackupTempFolderObj();
                        string currentCatalogTempFolder = tmpFolder.GetCurrentCatalogTempFolder();
                        // The database pool opens the temporary catalog folder, so the backup
                        // writes its records there first; CopyTempToCurrentCatalog moves them into
                        // localDestFolder after DoBackup.
                        SharePointDbContextPool.InitPool(currentCatalogTempFolder);

                        // Certificate sign-in for the job's pool: the domain is the text after the
                        // first '@' of userName, and the temporary .pfx path and password are
                        // passed through.
                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, userName.Split('@')[1], tempCertPath, certificatePassword, "ClientCertificate");

                        // The password argument is empty because authentication goes through the
                        // certificate pool created just above.
                        FullBackupWorkFlow _fullBackup = new FullBackupWorkFlow(userName, "", localDestFolder);
                        _fullBackup.SelectedItems = Convert(backupItems);
                        _fullBackup.DoBackup(rootSiteUrl);
                        tmpFolder.CopyTempToCurrentCatalog(localDestFolder, true, false);

                        // Either check sets -1: every list failed, or the static
                        // FullBackupWorkFlow.m_BackupListTotalCount is still 0 after DoBackup. The
                        // catalog has already been copied by this point.
                        if (_fullBackup.IsAllListBackupFailed())
                        {
                            returnValue = -1;
                        }

                        //if no content in db, we need return failure directly.
                        if (FullBackupWorkFlow.m_BackupListTotalCount == 0)
                        {
                            returnValue = -1;
                        }
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteInfo("Start Incremental Backup");
                        TempFolderObj.TempFolderForBackupObj tmpFolder = TempFolderObj.NewBackupTempFolderObj();
                        string currentCatalogTempFolder = tmpFolder.GetCurrentCatalogTempFolder();
                        // The previous catalog is copied into the temp folder before InitPool, so
                        // the pool opens a folder that already holds it and the incremental run
                        // continues from that catalog.
                        tmpFolder.CopyLastCatalogToTempFolder(localDestFolder);
                        SharePointDbContextPool.InitPool(currentCatalogTempFolder);
                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, userName.Split('@')[1], tempCertPath, certificatePassword, "ClientCertificate");

                        IncrementBackup _incrementBkp = new IncrementBackup(userName, "", localDestFolder);
                        _incrementBkp.SelectedItems = Convert(backupItems);
                        _incrementBkp.DoBackup(rootSiteUrl);
                        // The copy back differs from the full path only in its last flag argument.
                        tmpFolder.CopyTempToCurrentCatalog(localDestFolder, true, true);
                    }
                    _stopWatch.Stop();
                    // Runs only when the backup returns normally. An exception jumps to the catch,
                    // so no summary is logged for failed or cancelled runs.
                    BackupSummary(_stopWatch.Elapsed, ProgressManager.GetTotalFileTransferDataSize());
                }
            }
            catch (Exception ex)
            {
                // Deleted on the failure path as well; the repeated guarded delete after the catch
                // then finds no file and does nothing.
                if (System.IO.File.Exists(tempCertPath)) System.IO.File.Delete(tempCertPath);
                // Cancellation is logged at ERROR level but still returns 0. Every other exception
                // returns -1.
                if (ex is System.OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunBackup job canceled!!!", ex);
                    returnValue = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunBackup exception and failed", ex);
                    returnValue = -1;
                }
            }
            // Reached after success and after the catch, because the catch does not rethrow.
            if (System.IO.File.Exists(tempCertPath)) System.IO.File.Delete(tempCertPath);
            return returnValue;
        }

        public int RunBackup(string rootSiteUrl,
            string userName, string password, bool isFull, string localDestFolder, ISharePointObjectCollection backupItems)
        {
            int returnValue = 0;
            ThreadData.LogFileNameSuffix = $"Backup_Job_{ThreadData.JobId}";
            try
            {
                // Same sequence as the certificate run, using username and password: a protected
                // context per run, temp folder root, query properties and the progress callback
                // before any pool is created.
                using (var context = ContextProtectUtil.Protect())
                {
                    TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                    Stopwatch _stopWatch = new Stopwatch();
                    _stopWatch.Start();

                    LoadQueryExpression.InitProperties();
                    ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                        System.Threading.Thread.CurrentThread.ManagedThreadId);

                    if (isFull)
                    {
                        LogFactory.LogInstance.WriteInfo("Start Full Backup");
                        TempFolderObj.TempFolderForBackupObj tmpFolder = TempFolderObj.NewBackupTempFolderObj();
                        string currentCatalogTempFolder = tmpFolder.GetCurrentCatalogTempFolder();
                        SharePointDbContextPool.InitPool(currentCatalogTempFolder);

                        // The password pool is created after the temporary catalog pool, and both
                        // are in place before the workflow is constructed.
                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

                        FullBackupWorkFlow _fullBackup = new FullBackupWorkFlow(userName, password, localDestFolder);
                        _fullBackup.SelectedItems = Convert(backupItems);
                        _fullBackup.DoBackup(rootSiteUrl);
                        tmpFolder.CopyTempToCurrentCatalog(localDestFolder, true, false);

                        // -1 when all lists failed or when the static list counter of
                        // FullBackupWorkFlow reports zero lists backed up.
                        if (_fullBackup.IsAllListBackupFailed())
                        {
                            returnValue = -1;
                        }

                        //if no content in db, we need return failure directly.
                        if (FullBackupWorkFlow.m_BackupListTotalCount == 0)
                        {
                            returnValue = -1;
                        }
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteInfo("Start Incremental Backup");
                        TempFolderObj.TempFolderForBackupObj tmpFolder = TempFolderObj.NewBackupTempFolderObj();
                        string currentCatalogTempFolder = tmpFolder.GetCurrentCatalogTempFolder();
                        // Copying the last catalog before InitPool gives the incremental run the
                        // earlier backup's records in the temp folder.
                        tmpFolder.CopyLastCatalogToTempFolder(localDestFolder);
                        SharePointDbContextPool.InitPool(currentCatalogTempFolder);
                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

                        IncrementBackup _incrementBkp = new IncrementBackup(userName, password, localDestFolder);
                        _incrementBkp.SelectedItems = Convert(backupItems);
                        _incrementBkp.DoBackup(rootSiteUrl);
                        tmpFolder.CopyTempToCurrentCatalog(localDestFolder, true, true);
                    }
                    _stopWatch.Stop();
                    BackupSummary(_stopWatch.Elapsed, ProgressManager.GetTotalFileTransferDataSize());
                }
            }
            catch (Exception ex)
            {
                // A cancelled job returns 0 and any other exception returns -1; the summary is
                // skipped in both cases.
                if (ex is System.OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunBackup job canceled!!!", ex);
                    returnValue = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunBackup exception and failed", ex);
                    returnValue = -1;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// This function will be called when run backup multi sites job.
        /// rootSiteUrl: the site url which was seleted for backup. this sites are data source of sharepoint
        /// userName:  The administrator who logged on the source sharepoint.
        /// password: The administrator password
        /// isFull: a flag which indidcate this a full backup or incremental backup
        /// localDestFolder: the folder to store backup data.  this folder is defined by user and read from UI
        /// backupItems: the items which user selected.  In SharePoint Serverside plugin code, we have done a check, so, this item should alreay changed.
        /// </summary>
        public int RunBackupMultipleSite(string userName,
            string password, bool isFull, string localDestFolder, IRootSiteUrlCollection backupItems,
            bool isAutoProtected, ISharePointObjectCollection excludedItems, string siteType)
        {
            ThreadData.LogFileNameSuffix =$"SP365_Backup_{ThreadData.JobId}";
            // Starts at 1, not 0. It stays 1 when every site returns 0, or when the collection is
            // empty, and becomes -1 as soon as any site fails.
            int returnValue = 1;

            int iCount = backupItems.GetCount();
            for (int i = 0; i < iCount; i++)
            {
                RootSiteUrlObject rootSiteUrlObject = backupItems.GetNext();
                // Each site gets its own PerformBackup call, and a failure does not stop the loop.
                // For example, with three sites where the second returns -1, the third still runs
                // and the method returns -1.
                if (PerformBackup(rootSiteUrlObject.RootSiteUrl, userName, password, isFull, localDestFolder,rootSiteUrlObject.SharePointObjectCollection) != 0) returnValue = -1;
            }

            return returnValue;
        }

        /// <summary>
        /// This function will be called when run backup multi sites job.
        /// rootSiteUrl: the site url which was seleted for backup. this sites are data source of sharepoint
        /// userName:  The administrator who logged on the source sharepoint.
        /// isFull: a flag which indidcate this a full backup or incremental backup
        /// localDestFolder: the folder to store backup data.  this folder is defined by user and read from UI
        /// backupItems: the items which user selected.  In SharePoint Serverside plugin code, we have done a check, so, this item should alreay changed.
        /// </summary>
        public int RunBackupMultipleSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, bool isFull, string localDestFolder, IRootSiteUrlCollection backupItems,
            bool isAutoProtected, ISharePointObjectCollection excludedItems, string siteType)
        {
            ThreadData.LogFileNameSuffix = $"SP365_Backup_{ThreadData.JobId}";
            // Same result rule as the password version: 1 when all sites succeed or there are
            // none, -1 if any site fails.
            int returnValue = 1;

            int iCount = backupItems.GetCount();
            for (int i = 0; i < iCount; i++)
            {
                RootSiteUrlObject rootSiteUrlObject = backupItems.GetNext();
                // Each PerformBackupMFA call decodes the certificate again and writes and deletes
                // its own temporary file, so with N sites the file is created N times in turn.
                if (PerformBackupMFA(rootSiteUrlObject.RootSiteUrl, userName, clientId, certificateData, certificatePassword, isFull, localDestFolder, rootSiteUrlObject.SharePointObjectCollection) != 0) returnValue = -1;
            }

            return returnValue;
        }

        /// <summary>
        /// rootSiteUrl: the site url which was seleted for backup. this sites are data source of sharepoint
        /// userName:  The administrator who logged on the source sharepoint.
        /// password: The administrator password
        /// isFull: a flag which indidcate this a full backup or incremental backup
        /// localDestFolder: the folder to store backup data.  this folder is defined by user and read from UI
        /// backupItems: the items which user selected.  In SharePoint Serverside plugin code, we have done a check, so, this item should alreay changed.
        /// </summary>
        private int PerformBackup(string rootSiteUrl,
           string userName, string password, bool isFull, string localDestFolder, ISharePointObjectCollection backupItems)
        {
            // Backs up one site collection. Every call opens a new protected context, a new temp
            // catalog folder and new pools, so sites in a multi-site job do not share catalog
            // state within one run.
            int returnValue = 0;
            try
            {
                using (var context = ContextProtectUtil.Protect())
                {
                    TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                    Stopwatch _stopWatch = new Stopwatch();
                    _stopWatch.Start();

                    LoadQueryExpression.InitProperties();
                    ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                        System.Threading.Thread.CurrentThread.ManagedThreadId);

                    if (isFull)
                    {
                        LogFactory.LogInstance.WriteInfo("Start Full Backup");
                        TempFolderObj.TempFolderForBackupObj tmpFolder = TempFolderObj.NewBackupTempFolderObj();
                        string currentCatalogTempFolder = tmpFolder.GetCurrentCatalogTempFolder();
                        SharePointDbContextPool.InitPool(currentCatalogTempFolder);

                        // Registers the password pool for this site's root URL only after the
                        // database pool has been pointed at the new temp catalog.
                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

                        FullBackupWorkFlow _fullBackup = new FullBackupWorkFlow(userName, password, localDestFolder);
                        _fullBackup.SelectedItems = Convert(backupItems);
                        _fullBackup.DoBackup(rootSiteUrl);
                        tmpFolder.CopyTempToCurrentCatalog(localDestFolder, true, false);

                        // Either an all-lists failure or a zero static list count makes this site
                        // return -1, which the multi-site caller turns into an overall -1.
                        if (_fullBackup.IsAllListBackupFailed())
                        {
                            returnValue = -1;
                        }

                        //if no content in db, we need return failure directly.
                        if (FullBackupWorkFlow.m_BackupListTotalCount == 0)
                        {
                            returnValue = -1;
                        }
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteInfo("Start Incremental Backup");
                        TempFolderObj.TempFolderForBackupObj tmpFolder = TempFolderObj.NewBackupTempFolderObj();
                        string currentCatalogTempFolder = tmpFolder.GetCurrentCatalogTempFolder();
                        // The earlier catalog is copied first so the pool opened on the next line
                        // sees it.
                        tmpFolder.CopyLastCatalogToTempFolder(localDestFolder);
                        SharePointDbContextPool.InitPool(currentCatalogTempFolder);
                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

                        IncrementBackup _incrementBkp = new IncrementBackup(userName, password, localDestFolder);
                        _incrementBkp.SelectedItems = Convert(backupItems);
                        _incrementBkp.DoBackup(rootSiteUrl);
                        tmpFolder.CopyTempToCurrentCatalog(localDestFolder, true, true);
                    }
                    _stopWatch.Stop();
                    BackupSummary(_stopWatch.Elapsed, ProgressManager.GetTotalFileTransferDataSize());
                }
            }
            catch (Exception ex)
            {
                // Cancellation maps to 0 and other exceptions to -1. Nothing is rethrown, so the
                // multi-site loop goes on to the next site.
                if (ex is System.OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunBackup job canceled!!!", ex);
                    returnValue = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunBackup exception and failed", ex);
                    returnValue = -1;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// rootSiteUrl: the site url which was seleted for backup. this sites are data source of sharepoint
        /// userName:  The administrator who logged on the source sharepoint.
        /// isFull: a flag which indidcate this a full backup or incremental backup
        /// localDestFolder: the folder to store backup data.  this folder is defined by user and read from UI
        /// backupItems: the items which user selected.  In SharePoint Serverside plugin code, we have done a check, so, this item should alreay changed.
        /// </summary>
        private int PerformBackupMFA(string rootSiteUrl,
           string userName, string clientId, string certificateData, string certificatePassword, bool isFull, string localDestFolder, ISharePointObjectCollection backupItems)
        {
            int returnValue = 0;
            // A fresh file name for each call, so sites handled one after another never reuse a
            // certificate file. Malformed Base64 throws here, before the try.
            string tempCertPath = Path.Combine(Directory.GetCurrentDirectory(), Guid.NewGuid().ToString() + ".pfx");
            System.IO.File.WriteAllBytes(tempCertPath, System.Convert.FromBase64String(certificateData));
            try
            {
                using (var context = ContextProtectUtil.Protect())
                {
                    TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                    Stopwatch _stopWatch = new Stopwatch();
                    _stopWatch.Start();

                    LoadQueryExpression.InitProperties();
                    ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                        System.Threading.Thread.CurrentThread.ManagedThreadId);

                    if (isFull)
                    {
                        LogFactory.LogInstance.WriteInfo("Start Full Backup");
                        TempFolderObj.TempFolderForBackupObj tmpFolder = TempFolderObj.NewBackupTempFolderObj();
                        string currentCatalogTempFolder = tmpFolder.GetCurrentCatalogTempFolder();
                        SharePointDbContextPool.InitPool(currentCatalogTempFolder);

                        // The pool is registered with certificate sign-in for this site's root
                        // URL, after the temp catalog database pool is ready.
                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, userName.Split('@')[1], tempCertPath, certificatePassword, "ClientCertificate");

                        FullBackupWorkFlow _fullBackup = new FullBackupWorkFlow(userName, "", localDestFolder);
                        _fullBackup.SelectedItems = Convert(backupItems);
                        _fullBackup.DoBackup(rootSiteUrl);
                        tmpFolder.CopyTempToCurrentCatalog(localDestFolder, true, false);

                        // -1 if all lists failed or the static list total is still 0 after
                        // DoBackup.
                        if (_fullBackup.IsAllListBackupFailed())
                        {
                            returnValue = -1;
                        }

                        //if no content in db, we need return failure directly.
                        if (FullBackupWorkFlow.m_BackupListTotalCount == 0)
                        {
                            returnValue = -1;
                        }
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteInfo("Start Incremental Backup");
                        TempFolderObj.TempFolderForBackupObj tmpFolder = TempFolderObj.NewBackupTempFolderObj();
                        string currentCatalogTempFolder = tmpFolder.GetCurrentCatalogTempFolder();
                        // The previous catalog is placed in the temp folder before the pool opens
                        // it.
                        tmpFolder.CopyLastCatalogToTempFolder(localDestFolder);
                        SharePointDbContextPool.InitPool(currentCatalogTempFolder);
                        SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, userName.Split('@')[1], tempCertPath, certificatePassword, "ClientCertificate");

                        IncrementBackup _incrementBkp = new IncrementBackup(userName, "", localDestFolder);
                        _incrementBkp.SelectedItems = Convert(backupItems);
                        _incrementBkp.DoBackup(rootSiteUrl);
                        tmpFolder.CopyTempToCurrentCatalog(localDestFolder, true, true);
                    }
                    _stopWatch.Stop();
                    BackupSummary(_stopWatch.Elapsed, ProgressManager.GetTotalFileTransferDataSize());
                }
            }
            catch (Exception ex)
            {
                // Cancellation returns 0 and any other exception -1; the catch does not delete the
                // certificate, which the guarded delete after it still does.
                if (ex is System.OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunBackup job canceled!!!", ex);
                    returnValue = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunBackup exception and failed", ex);
                    returnValue = -1;
                }
            }
            // Reached on every path that does not throw out of the method, since the catch does
            // not rethrow.
            if (System.IO.File.Exists(tempCertPath)) System.IO.File.Delete(tempCertPath);
            return returnValue;
        }


        /// <summary>
        /// This function will restore data in source sharepoint.
        /// localSession: the backup sesion. this session is come from destination sessions of  source node.
        /// localDestFolder: this is a folder which will be use to store restored data.
        /// restoreOptions: This restore's options.  this options comte from UI. 
        /// restoreItems: the item which need be selecte in restore.  
        /// </summary>
        public int RunRestoreToDisk(string localSession,
            string localDestFolder, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            int returnValue = 0;
            ThreadData.LogFileNameSuffix = $"Restore_Job_{ThreadData.JobId}";
            try
            {
                using (var context = ContextProtectUtil.Protect())
                {
                    TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                    // The job parameters and every selected item are logged before progress setup.
                    // The log helper leaves the item collection reset for the conversion below.
                    LogRestoreToDisk(localSession, localDestFolder, restoreOptions, restoreItems);
                    ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                        System.Threading.Thread.CurrentThread.ManagedThreadId);

                    // The UI selections become URL-based items; the option string is parsed into a
                    // RestoreOption before the workflow is built.
                    SelectedItemInUrlCollection _selectedItems = ConvertForRestore(restoreItems);
                    RestoreOption _option = RestoreOption.GetFromString(restoreOptions);
                    RestoreToDiskWorkFlow _restore = new RestoreToDiskWorkFlow(localSession, localDestFolder, _option,
                        _selectedItems);
                    _restore.Restore();
                    // Copy errors are reported through this flag, not through an exception, so a
                    // restore that completes with copy errors still returns -1.
                    if (_restore.isHasErrorWhenCopyFile)
                    {
                        returnValue = -1;
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation returns 0 and any other exception -1. Exceptions from option
                // parsing or conversion land here too.
                if (ex is System.OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunRestoreToDisk job canceled!!!", ex);
                    returnValue = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunRestoreToDisk exception and failed", ex);
                    returnValue = -1;
                }
            }
            return returnValue;
        }



        public int RunRestoreToNewSite(string rootSiteUrl, string userName, string password,
            string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            return 0;
        }

        public int RunRestoreToNewSiteMFA(string rootSiteUrl, string userName, string clientId, string certPath, string certPass, string localSession, string restoreOptions,
            ISharePointObjectCollection restoreItems, string authenticationMethod)
        {
            return 0;
        }

        public int RunRestoreToOriginal(string rootSiteUrl, string userName, string password,
            string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            int result = 0;
            ThreadData.LogFileNameSuffix = $"Restore_Job_{ThreadData.JobId}";
            try
            {
                using (var context = ContextProtectUtil.Protect())
                {
                    TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                    // The password is passed in, but LogRestoreToOriginal writes only the session,
                    // site URL, user name, options and items.
                    LogRestoreToOriginal(rootSiteUrl, userName, password, localSession, restoreOptions, restoreItems);
                    LoadQueryExpression.InitProperties();
                    ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                        System.Threading.Thread.CurrentThread.ManagedThreadId);
                    // The per-thread pool takes only the credentials; rootSiteUrl is used in this
                    // method only for logging.
                    SharePointContextPoolForThread.NewSharePointPool(userName, password);


                    SelectedItemInUrlCollection sourceItem = ConvertForRestore(restoreItems);
                    // The workflow gets the session, the parsed options and the converted
                    // selection; targets are given by the item URLs, not by rootSiteUrl.
                    RestoreWorkFlowEx _workFlow = new RestoreWorkFlowEx(userName, password, localSession, RestoreOption.GetFromString(restoreOptions),
                        sourceItem);

                    _workFlow.Restore();
                    // A failed list restore makes the job return -1 even when Restore itself
                    // returned normally.
                    if (_workFlow.IsHasListRestoreFailed())
                    {
                        result = -1;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is System.OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunRestoreToOriginal job canceled!!!", ex);
                    result = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunRestoreToOriginal exception and failed", ex);
                    result = -1;
                }
            }
            return result;
        }

        public int RunRestoreToOriginalMFA(string rootSiteUrl, string userName, string clientId, string certificateData, string certificatePassword, string localSession, string restoreOptions,
            ISharePointObjectCollection restoreItems)
        {
            int result = 0;
            ThreadData.LogFileNameSuffix = $"Restore_Job_{ThreadData.JobId}";
            //Write vertificate data as a file and then pass this file to SDK, it's not a good solution. But this is the only way we can do now.
            string tempCertPath = Path.Combine(Directory.GetCurrentDirectory(), Guid.NewGuid().ToString() + ".pfx");
            // Written before the try, so malformed certificate data throws to the caller. The file
            // name is a new Guid.
            System.IO.File.WriteAllBytes(tempCertPath, System.Convert.FromBase64String(certificateData));
            try
            {
                using (var context = ContextProtectUtil.Protect())
                {
                    TempFolderObj.SetRootTempFolderName(AppType.SharePoint);

                    // An empty string stands in the password slot of the log call, which in any
                    // case never writes the password.
                    LogRestoreToOriginal(rootSiteUrl, userName, "", localSession, restoreOptions, restoreItems);
                    LoadQueryExpression.InitProperties();
                    ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                        System.Threading.Thread.CurrentThread.ManagedThreadId);

                    // Certificate sign-in for the per-thread pool: domain from the text after the
                    // first '@', plus the temporary .pfx path and its password.
                    SharePointContextPoolForThread.NewSharePointPool(userName, clientId, userName.Split('@')[1], tempCertPath, certificatePassword, "ClientCertificate");


                    SelectedItemInUrlCollection sourceItem = ConvertForRestore(restoreItems);
                    // The empty password matches the certificate pool created above.
                    RestoreWorkFlowEx _workFlow = new RestoreWorkFlowEx(userName, "", localSession, RestoreOption.GetFromString(restoreOptions),
                        sourceItem);

                    _workFlow.Restore();
                    if (_workFlow.IsHasListRestoreFailed())
                    {
                        result = -1;
                    }
                }
            }
            catch (Exception ex)
            {
                // Deleted in the catch as well; the guarded delete after the catch then has
                // nothing to remove.
                if (System.IO.File.Exists(tempCertPath)) System.IO.File.Delete(tempCertPath);
                if (ex is System.OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunRestoreToOriginal job canceled!!!", ex);
                    result = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunRestoreToOriginal exception and failed", ex);
                    result = -1;
                }
            }
            // Runs after success and after a handled exception alike, since the catch does not
            // rethrow.
            if (System.IO.File.Exists(tempCertPath)) System.IO.File.Delete(tempCertPath);
            return result;
        }
        /// <summary>
        /// Restores the selected items one site at a time, so that a single engine job
        /// does not have to hold all selected items at once.
        /// </summary>
        /// <param name="localSession"></param>
        /// <param name="localDestFolder"></param>
        /// <param name="restoreOptions"></param>
        /// <param name="restoreItems"></param>
        /// <returns></returns>
        public int RunRestoreToDiskMultiSite(string localSession,
            string localDestFolder, string restoreOptions, IRootSiteUrlCollection restoreItems)
        {
            int returnValue = 0;
            ThreadData.LogFileNameSuffix = $"Restore_Job_{ThreadData.JobId}";
            try
            {
                // A result of -1 from one site sticks for the rest of the run. An exception ends
                // the loop, though, and later sites are not restored. For example, if the second
                // of three sites throws, the third never runs.
                int iCount = restoreItems.GetCount();

                for (int i = 0;i < iCount ; i++)
                {                   
                    RootSiteUrlObject rootSiteUrlObject = restoreItems.GetNext();
                    // Every site gets its own protected context and progress setup, so each site's
                    // restore runs as its own unit.
                    using (var context = ContextProtectUtil.Protect())
                    {
                        TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                        LogRestoreToDisk(localSession, localDestFolder, restoreOptions, rootSiteUrlObject.SharePointObjectCollection);
                        ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                            System.Threading.Thread.CurrentThread.ManagedThreadId);

                        SelectedItemInUrlCollection _selectedItems = ConvertForRestore(rootSiteUrlObject.SharePointObjectCollection);
                        RestoreOption _option = RestoreOption.GetFromString(restoreOptions);
                        RestoreToDiskWorkFlow _restore = new RestoreToDiskWorkFlow(localSession, localDestFolder, _option,
                            _selectedItems);
                        _restore.Restore();
                        if (_restore.isHasErrorWhenCopyFile)
                        {
                            returnValue = -1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is System.OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunRestoreToDisk job canceled!!!", ex);
                    // A cancellation sets 0 even if an earlier site had already set -1.
                    returnValue = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunRestoreToDisk exception and failed", ex);
                    returnValue = -1;
                }
            }
            return returnValue;
        }

        public int RunRestoreToOriginalMultiSite(string userName, string password,
            string localSession, string restoreOptions, IRootSiteUrlCollection restoreItems)
        {
            int returnValue = 0;
            ThreadData.LogFileNameSuffix = $"Restore_Job_{ThreadData.JobId}";
            try
            {
                // Sites are read in collection order through GetNext. Failed list restores set -1
                // without stopping the loop, but an exception stops the remaining sites.
                int iCount = restoreItems.GetCount();

                for (int i = 0; i < iCount; i++)
                {
                    RootSiteUrlObject rootSiteUrlObject = restoreItems.GetNext();
                    using (var context = ContextProtectUtil.Protect())
                    {
                        TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                        LogRestoreToOriginal(rootSiteUrlObject.RootSiteUrl, userName, password, localSession, restoreOptions, rootSiteUrlObject.SharePointObjectCollection);
                        LoadQueryExpression.InitProperties();
                        ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                            System.Threading.Thread.CurrentThread.ManagedThreadId);
                        // The per-thread pool is registered again for each site with the same
                        // credentials.
                        SharePointContextPoolForThread.NewSharePointPool(userName, password);

                        SelectedItemInUrlCollection sourceItem = ConvertForRestore(rootSiteUrlObject.SharePointObjectCollection);
                        RestoreWorkFlowEx _workFlow = new RestoreWorkFlowEx(userName, password, localSession, RestoreOption.GetFromString(restoreOptions),
                             sourceItem);

                        _workFlow.Restore();
                        if (_workFlow.IsHasListRestoreFailed())
                        {
                            returnValue = -1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is System.OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunRestoreToOriginal job canceled!!!", ex);
                    // Cancellation overrides any earlier -1 and returns 0.
                    returnValue = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunRestoreToOriginal exception and failed", ex);
                    returnValue = -1;
                }
            }
            return returnValue;
        }

        public int RunRestoreToOriginalMultiSiteMFA(string userName, string clientId, string certificateData, string certificatePassword, string localSession, string restoreOptions,
            IRootSiteUrlCollection restoreItems)
        {
            int returnValue = 0;
            ThreadData.LogFileNameSuffix = $"Restore_Job_{ThreadData.JobId}";

            //Write vertificate data as a file and then pass this file to SDK, it's not a good solution. But this is the only way we can do now.
            string tempCertPath = Path.Combine(Directory.GetCurrentDirectory(), Guid.NewGuid().ToString() + ".pfx");
            // A single certificate file serves every site in the loop and is deleted once, after
            // the loop or in the catch.
            System.IO.File.WriteAllBytes(tempCertPath, System.Convert.FromBase64String(certificateData));
            try
            {
                int iCount = restoreItems.GetCount();

                for (int i = 0; i < iCount; i++)
                {
                    RootSiteUrlObject rootSiteUrlObject = restoreItems.GetNext();
                    using (var context = ContextProtectUtil.Protect())
                    {
                        TempFolderObj.SetRootTempFolderName(AppType.SharePoint);
                        LogRestoreToOriginal(rootSiteUrlObject.RootSiteUrl, userName, "", localSession, restoreOptions, rootSiteUrlObject.SharePointObjectCollection);
                        LoadQueryExpression.InitProperties();
                        ProgressManager.InitProgressManager(new Action<ProgressParam>(ProgressAction),
                            System.Threading.Thread.CurrentThread.ManagedThreadId);
                        // Each site registers the per-thread pool again with the same certificate
                        // file, which stays on disk until the loop ends.
                        SharePointContextPoolForThread.NewSharePointPool(userName, clientId, userName.Split('@')[1], tempCertPath, certificatePassword, "ClientCertificate");

                        SelectedItemInUrlCollection sourceItem = ConvertForRestore(rootSiteUrlObject.SharePointObjectCollection);
                        RestoreWorkFlowEx _workFlow = new RestoreWorkFlowEx(userName, "", localSession, RestoreOption.GetFromString(restoreOptions),
                             sourceItem);

                        _workFlow.Restore();
                        if (_workFlow.IsHasListRestoreFailed())
                        {
                            returnValue = -1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (System.IO.File.Exists(tempCertPath)) System.IO.File.Delete(tempCertPath);
                if (ex is System.OperationCanceledException)
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunRestoreToOriginal job canceled!!!", ex);
                    // Cancellation returns 0, even if an earlier site already set -1.
                    returnValue = 0;
                }
                else
                {
                    LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RunRestoreToOriginal exception and failed", ex);
                    returnValue = -1;
                }
            }
            if (System.IO.File.Exists(tempCertPath)) System.IO.File.Delete(tempCertPath);
            return returnValue;
        }

        private SelectedItemCollection Convert(ISharePointObjectCollection backupItems)
        {
            // A null collection becomes an empty selection, so the workflows always receive a
            // non-null Items list.
            if (backupItems == null)
                return new SelectedItemCollection() { Items = new List<SelectedItem>(0) };

            int iCount = backupItems.GetCount();
            SelectedItemCollection result = new SelectedItemCollection();

            // Reset so the GetCount items read below start at the first element, whatever a caller
            // read before.
            backupItems.ResetPosition();

            result.Items = new List<SelectedItem>(iCount);
            for (int i = 0; i < iCount; i++)
            {
                SharePointObject itemObject = backupItems.GetNext();
                LogFactory.LogInstance.WriteProg(itemObject.Serialize());
                string itemURL;
                SelectedItem item = new SelectedItem()
                {
                    Id = itemObject.GetUrl(out itemURL),
                    Type = itemObject.Type,
                    ParentPath = itemObject.GetParentSiteUrl(),
                    Title = itemObject.Title
                };
                result.Items.Add(item);
            }
            return result;
        }

        private SelectedItemInUrlCollection ConvertForRestore(ISharePointObjectCollection backupItems)
        {
            // Unlike Convert, null is not handled; GetCount on a null collection throws, and the
            // calling restore method's catch turns that into -1.
            SelectedItemInUrlCollection result = new SelectedItemInUrlCollection();
            int iCount = backupItems.GetCount();
            List<SelectItemForUrl> items = new List<SelectItemForUrl>(iCount);

            backupItems.ResetPosition();

            for (int i = 0; i < iCount; i++)
            {
                SharePointObject itemObject = backupItems.GetNext();
                LogFactory.LogInstance.WriteProg(itemObject.Serialize());

                // Copies the serialized Url and ParentSiteUrl strings as they are, so the restore
                // workflow receives the same path text the browse tree stored.
                items.Add(new SelectItemForUrl()
                {
                    Url = itemObject.Url,
                    ParentPath = itemObject.ParentSiteUrl,
                    Title = itemObject.Title,
                    Type = itemObject.Type
                });
            }

            result.Items = items;

            return result;
        }

        private void LogRestoreToDisk(string localSession,
            string localDestFolder, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("Restore To Disk"));
            LogFactory.LogInstance.WriteInfo(string.Format("localSession:{0}", localSession));
            LogFactory.LogInstance.WriteInfo(string.Format("localDestFolder:{0}", localDestFolder));
            LogFactory.LogInstance.WriteInfo(string.Format("restoreOptions:{0}", restoreOptions));
            LogFactory.LogInstance.WriteInfo(string.Format("***Restore items:"));

            SharePointObject item = new SharePointObject();
            // Resets before reading so every item is logged, and resets again afterwards so that
            // ConvertForRestore, or any other reader, starts from the first item.
            restoreItems.ResetPosition();

            for (int i = 0; i < restoreItems.GetCount(); i++)
            {
                item = restoreItems.GetNext();
                LogFactory.LogInstance.WriteInfo(string.Format("title:{0},type:{1},parentUrl:{2},url:{3}", item.Title,
                    item.Type, item.ParentSiteUrl, item.Url));
            }

            restoreItems.ResetPosition();
            LogFactory.LogInstance.WriteInfo(string.Format("***"));
        }

        private void LogRestoreToOriginal(string rootSiteUrl, string userName, string password,
            string localSession, string restoreOptions, ISharePointObjectCollection restoreItems)
        {
            LogFactory.LogInstance.WriteInfo(string.Format("Restore To Original"));
            LogFactory.LogInstance.WriteInfo(string.Format("localSession:{0}", localSession));
            LogFactory.LogInstance.WriteInfo(string.Format("rootSiteUrl:{0}", rootSiteUrl));
            LogFactory.LogInstance.WriteInfo(string.Format("userName:{0}", userName));
            LogFactory.LogInstance.WriteInfo(string.Format("restoreOptions:{0}", restoreOptions));
            LogFactory.LogInstance.WriteInfo(string.Format("***Restore items:"));

            SharePointObject item = new SharePointObject();
            // Same reset-read-reset pattern as the disk log, which leaves the collection at its
            // start for conversion.
            restoreItems.ResetPosition();

            for (int i = 0; i < restoreItems.GetCount(); i++)
            {
                item = restoreItems.GetNext();
                LogFactory.LogInstance.WriteInfo(string.Format("title:{0},type:{1},parentUrl:{2},url:{3}", item.Title,
                    item.Type, item.ParentSiteUrl, item.Url));
            }

            restoreItems.ResetPosition();
            LogFactory.LogInstance.WriteInfo(string.Format("***"));
        }

        public int SetJobInfo(int jobId, int jobType)
        {
            // Stores the id as text. The Run methods embed it in their log file suffix, so this
            // should be called before a job starts.
            ThreadData.JobId = jobId.ToString();
            
            return 0;
        }
        #region ISPEventSink Implementation

        public void addObserver(string topic, ISPObserver observer)
        {
            // Adds to this instance's sink, the same one ProgressAction notifies, so the observer
            // receives progress for the topic it subscribed to.
            EventSink.addObserver(topic, observer);
        }

        public void removeObserver(string topic, ISPObserver observer)
        {
            // Removes the observer from this instance's sink for the topic, so later progress for
            // that topic no longer reaches it.
            EventSink.removeObserver(topic, observer);
        }

        public ISPObserver[] getObserver(string topic)
        {
            // Returns the observers the sink currently holds for the given topic.
            return EventSink.getObserver(topic);
        }
        #endregion
        public void SetDbVersion(int versionNumber)
        {
            
        }

        public int CheckMultipleSiteUserAccess(string userName, string password, ISharePointObjectCollection backupItems, long itemIndex, long pageSize, out ISharePointObjectCollection siteCollectionObj)
        {
            siteCollectionObj = new SharePointObjectCollection();

            return 0;
        }



        public int CheckMultipleSiteUserAccessMFA(string userName, string clientId, string certificateData, string certificatePassword, ISharePointObjectCollection backupItems, long itemIndex, long pageSize, out ISharePointObjectCollection siteCollectionObj)
        {
            siteCollectionObj = new SharePointObjectCollection();

            return 0;
        }

    }
}
