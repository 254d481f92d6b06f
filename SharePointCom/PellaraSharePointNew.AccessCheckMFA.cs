/*
 * Checks that the given credentials can open a SharePoint root site and, if they can, records that
 * site in the class-level g_lstSiteColl dictionary. The URL is first normalized, then a context
 * pool is created for it and the root web is loaded through that pool. A successful load is turned
 * into a SharePointObject that is stored under the site's title. The class-level g_indexCount
 * counter is decremented when the load fails.
 */
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Web = Microsoft.SharePoint.Client.Web;

namespace SharePointCom
{
    internal partial class PellaraSharePointNew : IPellaraSharePointBase, ISharePoint, ISPEventSink
    {
        /// <summary>
        /// Returns 0 both when the web loads and when loading fails inside the callback, because
        /// that failure is caught there. Only exceptions that escape the pool's ExecuteQuery reach
        /// AnalysisException, which supplies the return code.
        /// </summary>
        public async Task<int> ValidateSharePointSiteMFA(string rootSiteUrl, string userName, string clientId, string tenantId, string certificatePath, string certificatePassword, string authenticationMethod, string siteType)
        {
            SharePointObjectCollection siteCollectionObj = new SharePointObjectCollection();
            try
            {
                // Try to deserialize the url, if its success, set current use this url.
                TypeAndPID tempTypeAndPID = TypeAndPID.Deserialize_One(rootSiteUrl);
                LogFactory.LogInstance.WriteInfo($"ValidateSharePointSiteMFA: Try deserialize rootSiteUrl success, so the rootSiteUrl should be {tempTypeAndPID.RootUrl}");
                rootSiteUrl = tempTypeAndPID.RootUrl;
            }
            catch (System.Exception e)
            {
                LogFactory.LogInstance.WriteInfo($"ValidateSharePointSiteMFA : Try deserialize rootSiteUrl failed, it should not TypeAndPID type {rootSiteUrl}");
            }

            // The pool is created with the normalized URL so that GetInstance below, which is
            // called with the same URL, finds it; this call has to come first.
            SharePointContextPool.NewSharePointPool(rootSiteUrl, userName, clientId, tenantId, certificatePath, certificatePassword, authenticationMethod);
            SharePointObject rootObject = new SharePointObject();
            Web root = null;
            try
            {
                LogFactory.LogInstance.WriteInfo($"ValidateSharePointSiteMFA begin, SiteUrl: {rootSiteUrl}. UserName: {userName}");
                SharePointContextPool.GetInstance(rootSiteUrl).ExecuteQuery(rootSiteUrl, context =>
                {
                    try
                    {
                        context.Load(context.Web);
                        context.ExecuteQuery();
                        // root is set only after ExecuteQuery succeeds, so it stays null when
                        // access is denied.
                        root = context.Web;
                    }
                    catch (System.Exception)
                    {
                        // The exception is swallowed here, so the outer catch does not run for
                        // load failures.
                        g_indexCount--;
                        LogFactory.LogInstance.WriteInfo($"ValidateSharePointSiteMFA : Don't Have Access For Site : {rootSiteUrl}.");
                    }
                }, "Load web [{0}] for tree", rootSiteUrl);
            }
            catch (System.Exception ex)
            {
                LogFactory.LogInstance.WriteInfo($"ValidateSharePointSiteMFA : exception with error code: {ex.HResult}.");
                return AnalysisException(ex, rootSiteUrl, userName);
            }
            if (root != null)
            {
                LogFactory.LogInstance.WriteInfo($"ValidateSharePointSiteMFA : complete, SiteUrl: {rootSiteUrl}. UserName: {userName}");

                // A root site has no parent sites, so its parent list is empty.
                rootObject.SetUrl(new UrlAndGuid(SPItemType.WebNormal, rootSiteUrl, root.Id, root.Url));
                rootObject.SetParentSiteUrl(new List<Guid>() { });
                rootObject.Title = root.Title;
                rootObject.Type = DisplayItemTypeEx.GetTypeString(DisplayItemType.RootSite);
                rootObject.SiteUrlType = siteType;
                string strLog = $"ValidateSharePointSiteMFA, ParentSiteUrl:{rootObject.ParentSiteUrl},Url:{rootObject.Url},Title:{rootObject.Title},Type:{rootObject.Type},SiteType:{rootObject.SiteUrlType}";
                LogFactory.LogInstance.WriteInfo(strLog);

                if (g_lstSiteColl.ContainsKey(root.Title))
                {
                    SharePointObject prevObject = g_lstSiteColl[root.Title];
                    strLog = $"ValidateSharePointSiteMFA got duplicate site title it will add this one under its title and url, previous site object ParentSiteUrl:{prevObject.ParentSiteUrl},Url:{prevObject.Url},Title:{prevObject.Title},Type:{prevObject.Type},SiteType:{prevObject.SiteUrlType}";
                    LogFactory.LogInstance.WriteInfo(strLog);
                }
                // A repeated title gets the URL appended to its key, for example "Team" becomes
                // "Team" + " " + rootSiteUrl. If that combined key already exists, its entry is
                // overwritten.
                g_lstSiteColl[g_lstSiteColl.ContainsKey(root.Title) ? root.Title + " " + rootSiteUrl : root.Title] = rootObject;
            }
            return 0;
        }

        /// <summary>
        /// Being static, one lock object is shared by every instance of the class.
        /// </summary>
        private static LockObject _lockForContext = new LockObject();
    }
}
