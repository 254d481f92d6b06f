/*
 * Lists SharePoint Online site collections through the tenant admin endpoint and checks which of a
 * list of site URLs the caller can open, collecting the reachable ones as SharePointObject items.
 * Four static enumerators page through tenant site properties one configured template at a time
 * and tag each site "Personal" or "Public". They sign in either with username and password
 * credentials or with a bearer token attached to every request. The access-check entry points copy
 * URLs from the incoming collection and validate them from itemIndex onward, stopping once
 * pageSize reachable sites are stored. They then return those sites ordered by key. Results pass
 * through the shared fields g_lstSiteColl and g_indexCount, which the entry points reset, so
 * overlapping calls on one instance would share a single result set.
 */
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Util;
using Pellara.Office365.SharePoint.Util;
using System.Threading.Tasks;
using System.Net;
using Pellara.Office365.SharePoint.Network;
using Newtonsoft.Json;
using Pellara.Office365.Exchange.Util;

namespace SharePointCom
{
    internal partial class PellaraSharePointNew : IPellaraSharePointBase, ISharePoint, ISPEventSink
    {
        /// <summary>
        /// Signs in to the admin URL with SharePoint Online credentials and collects every personal
        /// site for each configured personal-site template. Each SiteProperties object is mapped to
        /// the label "Personal".
        /// </summary>
        static Dictionary<SiteProperties, string> GetAllSharePointPersonalSite(string adminURL, string username, SecureString password)
        {
            using (var context = new ClientContext(adminURL))
            {
                context.Credentials = new SharePointOnlineCredentials(username, password);
                var tenant = new Tenant(context);

                // Null asks the server for the first page; a non-null value resumes from the
                // position the previous page returned.
                string nextStartIndex = null; // Default, first batch
                List<SiteProperties> siteBlock = new List<SiteProperties>(0);
                Dictionary<SiteProperties, string> siteCollections = new Dictionary<SiteProperties, string>();

                SPOSitePropertiesEnumerable sptTemps = null;

                // The split keeps empty entries, so a setting such as "X;Y;" yields three
                // templates, the last an empty string that is still sent as a filter.
                string[] supportedPersonalSiteTemplates = CloudConfig.Instance.SharepointSupportedPersonalSiteTemplates.ToString().Split(';');
                
                for(int i = 0; i < supportedPersonalSiteTemplates.Length; i++)
                {
                    // Reset per template so each template's paging starts again at the first batch
                    // instead of continuing the previous template's position.
                    nextStartIndex = null; // Default, first batch
                    siteBlock = new List<SiteProperties>(0);

                    sptTemps = null;
                    string template = supportedPersonalSiteTemplates[i];
           
                    SPOSitePropertiesEnumerableFilter filter = new SPOSitePropertiesEnumerableFilter()
                    {
                        IncludePersonalSite = PersonalSiteFilter.Include,
                        IncludeDetail = true,
                        Template = template

                    };
                    // Paging loop: each pass feeds the previous page's
                    // NextStartIndexFromSharePoint back as StartIndex and makes one server round
                    // trip, ending when the server reports no further page.
                    do
                    {
                        filter.StartIndex = nextStartIndex;
                        sptTemps = tenant.GetSitePropertiesFromSharePointByFilters(filter);
                        // Load must be queued before ExecuteQuery, otherwise sptTemps is not
                        // populated when AddRange enumerates it.
                        context.Load(sptTemps);
                        context.ExecuteQuery();
                        siteBlock.AddRange(sptTemps);
                        nextStartIndex = sptTemps.NextStartIndexFromSharePoint;
                    } while (nextStartIndex != null); // Only if initial request set IncludeDetail = true

                    foreach (SiteProperties siteProp in siteBlock)
                    {
                        siteCollections.Add(siteProp, "Personal");
                    }
                }
                return siteCollections;
            }
        }

        /// <summary>
        /// Same paging as the personal-site listing, but personal sites are not requested and any
        /// site whose URL matches an exclusion pattern is dropped. Remaining sites are labelled
        /// "Public".
        /// </summary>
        static Dictionary<SiteProperties, string> GetAllSharePointSite(string adminURL, string username, SecureString password)
        {
            try
            {
                using (var context = new ClientContext(adminURL))
                {
                    context.Credentials = new SharePointOnlineCredentials(username, password);
                    var tenant = new Tenant(context);
                    Dictionary<SiteProperties, string> siteCollections = new Dictionary<SiteProperties, string>();
                    string nextStartIndex = null; // Default, first batch
                    List<SiteProperties> siteBlock = new List<SiteProperties>(0);

                    // Unlike the template list, empty entries are removed here; an empty setting
                    // gives an empty array, Any returns false, and every site is kept.
                    string[] excludeSiteWithPatterns = CloudConfig.Instance.ExcludeSitesWithPattern.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] supportedSiteTemplates = CloudConfig.Instance.SharePointSupportedSiteTemplates.ToString().Split(';');

                    for (int i = 0; i < supportedSiteTemplates.Length; i++)
                    {
                        nextStartIndex = null; // Default, first batch
                        siteBlock = new List<SiteProperties>(0);

                        SPOSitePropertiesEnumerable sptTemps = null;
                        string template = supportedSiteTemplates[i];

                        SPOSitePropertiesEnumerableFilter filter = new SPOSitePropertiesEnumerableFilter()
                        {
                            IncludeDetail = true,
                            Template = template

                        };
                        do
                        {
                            filter.StartIndex = nextStartIndex;
                            sptTemps = tenant.GetSitePropertiesFromSharePointByFilters(filter);
                            context.Load(sptTemps);
                            context.ExecuteQuery();
                            siteBlock.AddRange(sptTemps);
                            nextStartIndex = sptTemps.NextStartIndexFromSharePoint;
                        } while (nextStartIndex != null);
                       
                        foreach (SiteProperties siteProp in siteBlock)
                        {
                            // Matching is a case-insensitive substring test: a pattern "Archive"
                            // drops a site whose path contains "/sites/archive-old".
                            if (!excludeSiteWithPatterns.Any(e => siteProp.Url.ToLower().Contains(e.ToLower())))
                            {
                                siteCollections.Add(siteProp, "Public");
                            }
                        }
                    }
                    return siteCollections;
               }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Token-based counterpart of the personal-site listing: the caller supplies an access
        /// token instead of a username and password, and the template paging is identical.
        /// </summary>
        static Dictionary<SiteProperties, string> GetAllSharePointPersonalSiteMFA(string adminUrl, string accessToken)
        {
            List<SiteProperties> siteBlock = new List<SiteProperties>(0);
            Dictionary<SiteProperties, string> siteCollections = new Dictionary<SiteProperties, string>();
            SPOSitePropertiesEnumerable sptTemps = null;
            string nextStartIndex = null;
            string[] supportedPersonalSiteTemplates = CloudConfig.Instance.SharepointSupportedPersonalSiteTemplates.ToString().Split(';');

            using (var context = new ClientContext(adminUrl))
            {
                context.Tag = new object();
                // Automatic form-digest handling is switched off, leaving the bearer header added
                // below to authenticate each call the context makes.
                context.FormDigestHandlingEnabled = false;

                // The handler runs before every request this context sends, so each page query in
                // the loop carries the token.
                context.ExecutingWebRequest += (sender, e) =>
                {
                    e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accessToken;
                };
                var tenant = new Tenant(context);

                for (int i = 0; i < supportedPersonalSiteTemplates.Length; i++)
                {
                    nextStartIndex = null;
                    siteBlock = new List<SiteProperties>(0);

                    sptTemps = null;
                    string template = supportedPersonalSiteTemplates[i];

                    SPOSitePropertiesEnumerableFilter filter = new SPOSitePropertiesEnumerableFilter()
                    {
                        IncludePersonalSite = PersonalSiteFilter.Include,
                        IncludeDetail = true,
                        Template = template

                    };
                    do
                    {
                        filter.StartIndex = nextStartIndex;
                        sptTemps = tenant.GetSitePropertiesFromSharePointByFilters(filter);
                        context.Load(sptTemps);
                        context.ExecuteQuery();
                        siteBlock.AddRange(sptTemps);
                        nextStartIndex = sptTemps.NextStartIndexFromSharePoint;
                    } while (nextStartIndex != null); // Only if initial request set IncludeDetail = true

                    foreach (SiteProperties siteProp in siteBlock)
                    {
                        siteCollections.Add(siteProp, "Personal");
                    }
                }
                return siteCollections;
            }
        }

        /// <summary>
        /// Token-based counterpart of the public-site listing, with the same exclusion-pattern
        /// filter and "Public" label.
        /// </summary>
        static Dictionary<SiteProperties, string> GetAllSharePointSiteMFA(string adminUrl, string accessToken)
        {
            try
            {
                using (var context = new ClientContext(adminUrl))
                {
                    context.Tag = new object();
                    context.FormDigestHandlingEnabled = false;

                    context.ExecutingWebRequest += (sender, e) =>
                    {
                        e.WebRequestExecutor.RequestHeaders["Authorization"] = "Bearer " + accessToken;
                    };

                    Dictionary<SiteProperties, string> siteCollections = new Dictionary<SiteProperties, string>();
                    string nextStartIndex = null;
                    List<SiteProperties> siteBlock = new List<SiteProperties>();
                    var tenant = new Tenant(context);

                    string[] excludeSiteWithPatterns = CloudConfig.Instance.ExcludeSitesWithPattern.ToString().Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                    string[] supportedSiteTemplates = CloudConfig.Instance.SharePointSupportedSiteTemplates.ToString().Split(';');
                    // Each template runs its own paging loop from the first batch; sites from all
                    // templates accumulate in one dictionary.
                    for (int i = 0; i < supportedSiteTemplates.Length; i++)
                    {
                        nextStartIndex = null;
                        siteBlock = new List<SiteProperties>(0);

                        SPOSitePropertiesEnumerable sptTemps = null;

                        string template = supportedSiteTemplates[i];

                        SPOSitePropertiesEnumerableFilter filter = new SPOSitePropertiesEnumerableFilter()
                        {
                            IncludeDetail = true,
                            Template = template

                        };

                        do
                        {
                            filter.StartIndex = nextStartIndex;
                            sptTemps = tenant.GetSitePropertiesFromSharePointByFilters(filter);
                            context.Load(sptTemps);
                            context.ExecuteQuery();
                            siteBlock.AddRange(sptTemps);
                            nextStartIndex = sptTemps.NextStartIndexFromSharePoint;
                        } while (nextStartIndex != null);

                        foreach (SiteProperties siteProp in siteBlock)
                        {
                            if (!excludeSiteWithPatterns.Any(e => siteProp.Url.ToLower().Contains(e.ToLower())))
                            {
                                siteCollections.Add(siteProp, "Public");
                            }
                        }
                    }
                    return siteCollections;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns 1 when any item's Url string equals siteURL exactly (case-sensitive) and 0
        /// otherwise, including when the collection is null or empty.
        /// </summary>
        private static int IsSitExcluded(string siteURL, ISharePointObjectCollection excludedSites)
        {
            if (excludedSites == null)
                return 0;
            int siteCount = excludedSites.GetCount();
            if (siteCount == 0)
                return 0;
            // Rewinds the collection's cursor so the GetCount reads through GetNext cover every
            // item from the start.
            excludedSites.ResetPosition();
            for (int i = 0; i < siteCount; i++)
            {
                if (excludedSites.GetNext().Url.ToString() == siteURL)
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// Password-based access check: resets the shared results, copies the URLs of the requested
        /// items, validates them one at a time from itemIndex and returns up to pageSize accessible
        /// sites in siteCollectionObj.
        /// </summary>
        public int CheckMultipleSiteUserAccess(string userName, string password, ISharePointObjectCollection backupItems, long itemIndex, long pageSize, out ISharePointObjectCollection siteCollectionObj)
        {
            g_indexCount = 0;
            g_lstSiteColl = new Dictionary<string, SharePointObject>();

            int retCode = 0;

            //Get Site URL from Array
            List<string> lstSiteUrl = new List<string>();
            string siteType = "";
            siteCollectionObj = new SharePointObjectCollection();

            SecureString securedPassword = new SecureString();
            for (int i = 0; i < password.Length; i++)
            {
                securedPassword.AppendChar(password[i]);
            }

            int backupItemCount = backupItems.GetCount();

            backupItems.ResetPosition();
            // siteType is overwritten on every pass, so the last item's SiteUrlType labels all
            // results; with an empty collection it stays "".
            for (int index = 0; index < backupItemCount; index++)
            {
                SharePointObject backupItem = backupItems.GetNext();
                lstSiteUrl.Add(backupItem.Url.ToString());
                siteType = backupItem.SiteUrlType.ToString();
            }

            Pellara.Office365.Log.LogFactory.LogInstance.WriteDebug("Multiple site Validation Started For Basic Authentication...");
            // The indexes are narrowed from long to int before validation starts at itemIndex.
            Task taskValidate = ValidateSharePointSiteAsync(lstSiteUrl, userName, password, siteType, (int)itemIndex, (int)pageSize);
            // Blocks until validation finishes; GetAwaiter().GetResult() rethrows the original
            // exception rather than wrapping it in an AggregateException.
            taskValidate.GetAwaiter().GetResult();
            // Keys are site titles (with the URL appended on a clash), so the output is sorted by
            // title text, not by URL.
            foreach (var site in g_lstSiteColl.OrderBy(x => x.Key.ToString()))
            {
                string url = site.Key.ToString();
                siteCollectionObj.AddItem(site.Value);
            }
            Pellara.Office365.Log.LogFactory.LogInstance.WriteDebug("BA Multiple site Validation Completed...");
            return retCode;
        }

        /// <summary>
        /// Certificate-based access check: derives the tenant from the user name, writes the
        /// certificate to disk for the validation pass, and returns the accessible sites ordered
        /// like the password-based path.
        /// </summary>
        public int CheckMultipleSiteUserAccessMFA(string userName, string clientId, string certificateData, string certificatePassword, ISharePointObjectCollection backupItems, long itemIndex, long pageSize, out ISharePointObjectCollection siteCollectionObj)
        {
            string siteType = "";
            List<string> lstSiteUrl = new List<string>();
            siteCollectionObj = new SharePointObjectCollection();
            // The tenant is the text after the first '@': "a@b" gives "b"; a user name without '@'
            // leaves one element and split[1] throws IndexOutOfRangeException.
            string[] split = userName.Split(new[] { '@' }, 2);
            string tenantId = split[1].ToString();
            string authType = "ClientCertificate";
            // The base64 certificate is decoded to a uniquely named .pfx in the current directory
            // so validation can load it by path.
            string certificatePath = Path.Combine(Directory.GetCurrentDirectory(), Guid.NewGuid() + ".pfx");
            System.IO.File.WriteAllBytes(certificatePath, System.Convert.FromBase64String(certificateData));
           
            int backupItemCount = backupItems.GetCount();

            backupItems.ResetPosition();
            for (int index = 0; index < backupItemCount; index++)
            {
                SharePointObject backupItem = backupItems.GetNext();
                lstSiteUrl.Add(backupItem.Url.ToString());
                siteType = backupItem.SiteUrlType.ToString();
            }

            Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo("MFA MultiSite Validation Started...");
            g_lstSiteColl = new Dictionary<string, SharePointObject>();
            // ValidateSharePointSiteMFAAsync contains no await, so its whole body, including
            // Parallel.Invoke, runs before the call returns. The certificate file is therefore
            // deleted only after every queued validation has finished.
            Task taskValidate = ValidateSharePointSiteMFAAsync(lstSiteUrl, userName, clientId, tenantId, certificatePath, certificatePassword, authType, siteType, (int)itemIndex, (int)pageSize);
            System.IO.File.Delete(certificatePath);
            foreach (var site in g_lstSiteColl.OrderBy(x => x.Key.ToString()))
            {
                string url = site.Key.ToString();
                siteCollectionObj.AddItem(site.Value);
            }
            Pellara.Office365.Log.LogFactory.LogInstance.WriteDebug("MFA MultiSite Validation Completed...");
            return 0;
        }

        /// <summary>
        /// Validates URLs one after another from itemIndex and stops once g_lstSiteColl holds
        /// pageSize sites. Inaccessible sites add nothing, so more than pageSize URLs may be tried;
        /// with 30 URLs, itemIndex 10 and pageSize 5, checking runs until five sites succeed or
        /// index 29 is passed.
        /// </summary>
        public async Task ValidateSharePointSiteAsync(List<string> siteList, string userName, string password, string siteType, int itemIndex, int pageSize)
        {
            int noOfThreads = Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.SharePointSiteValidationThreadCount;

            List<Task> uploadTasks = new List<Task>();
            List<Action> listOfActions = new List<Action>();
            for (long index = itemIndex; index < siteList.Count; index++)
            {
                if (g_lstSiteColl.Count < pageSize)
                {
                    string rootSiteUrl = siteList[(int)index].ToString();
                    // ValidateSharePointSite has no await inside, so each call completes
                    // synchronously and the count check sees its result before the next URL.
                    await ValidateSharePointSite(rootSiteUrl, userName, password, siteType);
                }
                else
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Validates in parallel batches sized to the slots still open. g_indexCount counts slots
        /// handed out; after each batch it is reset to the number of valid sites, so the next batch
        /// only fills what remains. This repeats until pageSize sites are valid or the list is
        /// exhausted.
        /// </summary>
        public async Task ValidateSharePointSiteMFAAsync(List<string> siteList, string userName, string clientId, string tenantId, string certificatePath, string certificatePassword, string authenticationMethod, string siteType, int itemIndex, int pageSize)
        {
            int noOfThreads = Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.SharePointSiteValidationThreadCount;
            g_indexCount = 0;
            g_lstSiteColl = new Dictionary<string, SharePointObject>();

            Pellara.Office365.Log.LogFactory.LogInstance.WriteDebug($"ValidateSharePointSiteMFAAsync start pageSize : {pageSize}, lastprocessedIndex : {itemIndex} ");

            int lastSiteIndex = itemIndex;            
            // Trace with pageSize 5 and itemIndex 0: indexes 0 to 4 take slots 1 to 5, and index 5
            // makes the count 6 and breaks. If three succeed, the count becomes 3 and the next
            // round queues indexes 5 and 6.
            while (g_lstSiteColl.Count < pageSize && lastSiteIndex < siteList.Count)
            {
                List<Action> listOfActions = new List<Action>();
                for (; lastSiteIndex < siteList.Count; lastSiteIndex++)
                {
                    g_indexCount++;

                    // On break the for loop's increment is skipped, so the URL that overflowed the
                    // page is kept at lastSiteIndex and queued first in the next round.
                    if (g_indexCount <= pageSize)
                    {
                        // Copied into a per-iteration local so each lambda captures its own URL
                        // rather than the shared lastSiteIndex, which has moved on by the time the
                        // action runs.
                        string rootSiteUrl = siteList[lastSiteIndex].ToString();
                        listOfActions.Add(() => ValidateSharePointSiteMFA(rootSiteUrl, userName, clientId, tenantId, certificatePath, certificatePassword, authenticationMethod, siteType));
                    }
                    else
                    {
                        break;
                    }
                }
                // The degree of parallelism comes from the SharePointSiteValidationThreadCount
                // setting; Parallel.Invoke returns only after every action in the batch has run.
                var parallelOptions = new ParallelOptions { MaxDegreeOfParallelism = noOfThreads };
                Parallel.Invoke(parallelOptions, listOfActions.ToArray());

                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo($"ValidateSharePointSiteMFAAsync pageSize : {pageSize}, gotValidsites : {g_lstSiteColl.Count}, g_indexcount: {g_indexCount} ");
                // Slots are recounted from the sites actually found, so failed URLs free their
                // slots for the next round.
                g_indexCount = g_lstSiteColl.Count;
            }
            lastSiteIndex--;
            Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo($"ValidateSharePointSiteMFAAsync End pageSize : {pageSize}, gotValidsites : {g_lstSiteColl.Count} ");
        }
        
        /// <summary>
        /// Opens one site's root web with the given credentials and, if that succeeds, stores a
        /// root-site SharePointObject in g_lstSiteColl. Inaccessible sites are only logged;
        /// exceptions escaping the pooled query return AnalysisException's code, and every other
        /// path returns 0.
        /// </summary>
        public async Task<int> ValidateSharePointSite(string rootSiteUrl,string userName, string password, string siteType)
        {
            SharePointObjectCollection siteCollectionObj = new SharePointObjectCollection();

            try
            {
                // The input may be a serialized TypeAndPID; when it parses, its RootUrl replaces
                // the string, otherwise the text is used as a plain URL.
                TypeAndPID tenpObj = TypeAndPID.Deserialize_One(rootSiteUrl);
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format("Try deserialize rootSiteUrl success, so the rootSiteUrl should be {0}", tenpObj.RootUrl));
                rootSiteUrl = tenpObj.RootUrl;
            }
            catch(Exception e)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(string.Format("Try deserialize rootSiteUrl failed, it should not TypeAndPID type {0}", rootSiteUrl));
            }
            // A context pool is registered for this URL and credentials before GetInstance looks
            // it up below.
            Pellara.Office365.SharePoint.Network.SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, password);

            SharePointObject rootObject = new SharePointObject();

            Microsoft.SharePoint.Client.Web root = null;
            try
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(String.Format("BeginBrowseForBackupMultipleSite begin, SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));
                
                Pellara.Office365.SharePoint.Network.SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQuery(rootSiteUrl, context =>
                {
                    try
                    {
                        // An access failure here is caught inside the callback, so root stays null
                        // and the site is left out of the results without reaching the outer
                        // catch.
                        context.Load(context.Web);
                        context.ExecuteQuery();
                        // Assigned only after a successful ExecuteQuery, so a non-null root is the
                        // sign the user could read the web.
                        root = context.Web;
                    }
                    catch (Exception exp)
                    {
                        Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(String.Format("Don't Have Access For Site : {0}.", rootSiteUrl));
                    }
                }, "Load web [{0}] for tree", rootSiteUrl);
            }
            catch (Exception ex)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(String.Format("BeginBrowseForBackupMultipleSite exception with error code: {0}.", ex.HResult));
                return AnalysisException(ex, rootSiteUrl, userName);
            }

            if (root != null)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(String.Format("BeginBrowseForBackupMultipleSite complete, SiteUrl: {0}. UserName: {1}", rootSiteUrl, userName));

                // The stored URL pairs the requested address with the web's Id and server-reported
                // Url.
                rootObject.SetUrl(new UrlAndGuid(Pellara.Office365.SharePoint.Model.SPItemType.SiteRoot, rootSiteUrl, root.Id, root.Url));
                // An empty parent list marks this object as a top-level site with no parent sites.
                rootObject.SetParentSiteUrl(new List<Guid>(0));
                rootObject.Title = root.Title;
                rootObject.Type = DisplayItemType.RootSite.GetTypeString();

                rootObject.SiteUrlType = siteType.ToString();
                string strLog = String.Format("BeginBrowseForBackupMultipleSite end, ParentSiteUrl:{0},Url:{1},Title:{2},Type:{3},SiteType:{4}", rootObject.ParentSiteUrl, rootObject.Url, rootObject.Title, rootObject.Type, rootObject.SiteUrlType);
                Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo(strLog);
                // Titles key the results; a second site titled "Team" is stored as "Team " plus
                // its URL. If that combined key also exists, Dictionary.Add throws.
                g_lstSiteColl.Add(g_lstSiteColl.ContainsKey(root.Title) ? root.Title + " " + rootSiteUrl : root.Title, rootObject);
            }
            return 0;
        }

    }
}
