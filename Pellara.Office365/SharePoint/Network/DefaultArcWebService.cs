/*
 * Builds a navigation tree of SharePoint webs, their lists and their sub webs through the client
 * object model, sending every query through the context pool obtained for RootUrl. LoadWeb fetches
 * one web and wraps it in an ArcWebWithClientObject via DataConvertToArc. LoadLists and
 * LoadSubWebs take such a wrapper as parentWeb and reuse its loaded collections before running a
 * fresh query. For each sub web, LoadSubWebs chooses between the shared context and a pool set up
 * for that web's URL, and retries once when the pool reports a specific error. Load failures go to
 * the activity log and become null results or skipped sub webs.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint.Client;
using System.Linq.Expressions;
using Pellara.Office365.Log;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Util;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network.Model;
using Pellara.Office365.SharePoint.Network.Utils;
using Pellara.Office365.SharePoint.Service;
using Pellara.Office365.SharePoint.Util;

namespace Pellara.Office365.SharePoint.Network
{   
    /// <summary>
    /// Tree variant of the web service that also serves as its own IArcWebServiceForClientData,
    /// whose site members do nothing.
    /// </summary>
    internal class DefaultArcWebServiceForTree : IArcWebService, IArcWebServiceForClientData
    {
        /// <summary>
        /// Root site URL; it picks the context pool that every query below goes through, even when
        /// the target URL is a sub web's.
        /// </summary>
        public readonly UriEx RootUrl;
        public DefaultArcWebServiceForTree(UriEx rootUrl)
        {
            RootUrl = rootUrl;
            // Converter from the factory by default; the virtual setter lets a caller or subclass
            // swap in another IDataConvertToArc.
            DataConvertToArc = NetworkServiceFactory.NewDataConvertForArc();
        }

        #region IArcWebService
        public virtual IDataConvertToArc DataConvertToArc { get; set; } 
        public IArcWebServiceForClientData ServiceForClientData { get { return this; } }
        /// <summary>
        /// These expression sets decide which properties a query loads and may be overridden, but
        /// LoadSubWebs reads LoadQueryExpression directly, so overriding SubWebProperties or
        /// WebProperties does not change it.
        /// </summary>
        protected virtual Expression<Func<Web, object>>[] WebProperties { get { return LoadQueryExpression.WebProperties_ForTree; } }
        protected virtual Expression<Func<Web, object>>[] ListProperties { get { return LoadQueryExpression.ListProperties_ForTree; } }
        protected virtual Expression<Func<Web, object>>[] SubWebProperties { get { return LoadQueryExpression.SubWebProperties_ForTree; } }
        /// <summary>
        /// Tree loading does no per-web action here; the call returns at once.
        /// </summary>
        public void DoForWeb(IArcWeb currentWeb, bool isRootWeb, SelectType selectType) {}

        public IArcWeb LoadWeb(UriEx webUrl, IArcWeb parentWeb, SelectType selectType)
        {
            Web webobject = null;
            try
            {

                // Load queues the chosen properties and the inner ExecuteQuery fetches them, after
                // which webobject holds the populated Web.
                SharePointContextPool.GetInstance(RootUrl ).ExecuteQuery(webUrl, context =>
                {
                    context.Load(context.Web, WebProperties);
                    context.ExecuteQuery();

                    webobject = context.Web;
                }, "Load web [{0}] for tree", webUrl);

                // The wrapper keeps the Web client object, which LoadLists and LoadSubWebs later
                // inspect to avoid another round trip.
                return DataConvertToArc.Convert(webobject);
            }
            catch (Exception exp)
            {
                // Errors are reported rather than thrown: the handler may return null for an error
                // it does not log, and the caller gets null in both cases.
                var errmsg = ExceptionHandlerFactory.Instance.GetActivityLogInfo(exp, webUrl, ResouceType.WEB, "");
                if (errmsg != null)
                {
                    ProgressManager.Instance.WriteActivityLog(errmsg);
                }
                return null;
            }
        }

        public virtual IEnumerable<IArcList> LoadLists(UriEx url, IArcWeb parentWeb, SelectType selectType)
        {
            // parentWeb must be an ArcWebWithClientObject such as LoadWeb returns, because its
            // ClientObject is read directly.
            var currentWeb = parentWeb as ArcWebWithClientObject;

            IEnumerable<IArcList> lists = null;
            // When IsCollectionValid accepts the parent's Lists collection, it is converted with
            // no server call.
            if (currentWeb.ClientObject.Lists.IsCollectionValid())
            {
                lists = DataConvertToArc.Convert(currentWeb.ClientObject.Lists);
                return lists;
            }

            try
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(url, context =>
                {
                    // Conversion reads context.Web.Lists right after the query, so ListProperties
                    // has to cover that collection.
                    context.Load(context.Web, ListProperties);
                    context.ExecuteQuery();

                    lists = DataConvertToArc.Convert(context.Web.Lists);
                }, "Load web [{0}] lists for tree", url);

                return lists;
            }
            catch (Exception exp)
            {
                var errmsg = ExceptionHandlerFactory.Instance.GetActivityLogInfo(exp, url, ResouceType.LIST, "");
                if (errmsg != null)
                {
                    ProgressManager.Instance.WriteActivityLog(errmsg);
                }
                return null;
            }
        }

        public IEnumerable<IArcWeb> LoadSubWebs(UriEx url, IArcWeb parentWeb, SelectType selectType)
        {
            var currentWeb = parentWeb as ArcWebWithClientObject;
            IEnumerable<IArcWeb> rlt = null;
            // Same reuse of an already loaded Webs collection as in LoadLists.
            if (currentWeb.ClientObject.Webs.IsCollectionValid())
            {
                rlt = DataConvertToArc.Convert(currentWeb.ClientObject.Webs);
                return rlt;
            }

            WebCollection tempWebs = null;
            try
            {
                // This first pass loads only the sub web collection; tempWebs keeps it so each
                // entry can be opened separately once the query succeeds.
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(url, (context) =>
                {
                    Web web1 = context.Web;
                    tempWebs = web1.Webs;
                    context.Load(web1, LoadQueryExpression.SubWebProperties_ForTree);
                    context.ExecuteQuery();
                }, "load web [{0}] sub webs Id and Url for tree", url);
            }
            catch (Exception exp)
            {
                var errmsg = ExceptionHandlerFactory.Instance.GetActivityLogInfo(exp, (string)url, ResouceType.FOLDER, "");
                if (errmsg != null)
                {
                    ProgressManager.Instance.WriteActivityLog(errmsg);
                }
                // A failed listing ends the whole call with null, whereas a failure on one sub web
                // below only drops that web.
                return null;
            }

            var tempResult = new List<IArcWeb>(tempWebs.Count);

            foreach (var web in tempWebs)
            {
                Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Error, string.Format("CloudConfig.Instance.CurrentSiteTemplate :{0}", CloudConfig.Instance.CurrentSiteTemplate));

                // A sub web shares the root context when its lowercased URL contains
                // "-my.sharepoint.com", or when the current site template contains any non-blank
                // configured entry; for example, template "ABC#0" matches entry "ABC".
                bool bUseSingleClientContext = false;
                if (web.Url.ToLower().Contains("-my.sharepoint.com"))
                {
                    bUseSingleClientContext = true;
                }

                foreach (var temp in CloudConfig.Instance.TemplateTypesToUseSingleClientContext)
                {
                    Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Error, string.Format("CloudConfig.Instance.CurrentSiteTemplate temp:{0}", temp));

                    if (!string.IsNullOrEmpty(temp) && !string.IsNullOrWhiteSpace(temp) && CloudConfig.Instance.CurrentSiteTemplate.Contains(temp))
                    {
                        bUseSingleClientContext = true;
                        Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Error, string.Format("Useparent url context"));

                        break;
                    }
                }

                Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Error, string.Format(" WebURL {1} bUseSingleClientContext {0}", bUseSingleClientContext, web.Url));

                // Each sub web gets at most two attempts: a retry is set only while
                // bUseSingleClientContext is true, the retry clears it, and so a second failure
                // goes to logging.
                bool retry_request = false;
                do
                {
                    retry_request = false;
                    // Without the shared context, NewSharePointPool is called for the sub web's
                    // URL with the root pool's user name and, depending on Authtype, either its
                    // certificate settings or its password.
                    if (bUseSingleClientContext == false)
                    {
                        Pellara.Office365.Log.LogFactory.LogInstance.WriteLog(LogLevel.Error, string.Format("1st try failed with cache error, try by creating new client context {0}", web.Url));

                        if (SharePointContextPool.GetInstance(RootUrl).Authtype == "Certificate")
                        {
                            SharePointContextPool.NewSharePointPool(web.Url, SharePointContextPool.GetInstance(RootUrl).UserName, SharePointContextPool.GetInstance(RootUrl).Clientid, SharePointContextPool.GetInstance(RootUrl).Tenantid, SharePointContextPool.GetInstance(RootUrl).Certificatepath, SharePointContextPool.GetInstance(RootUrl).Certificatepassword, SharePointContextPool.GetInstance(RootUrl).Authtype);
                        }
                        else
                        {
                            SharePointContextPool.NewSharePointPool(web.Url, SharePointContextPool.GetInstance(RootUrl).UserName, SharePointContextPool.GetInstance(RootUrl).Password);
                        }

                        retry_request = false;
                    }


                    try
                    {
                        // On success the sub web's tree properties are converted and appended, so
                        // results follow the order of tempWebs, minus any web that failed.
                        SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(web.Url, (context) =>
                        {
                            context.Load(context.Web, LoadQueryExpression.WebProperties_ForTree);
                            context.ExecuteQuery();

                            var converted = DataConvertToArc.Convert(context.Web);
                            tempResult.Add(converted);
                        }, "load sub webs [{0}] details for tree", web.Url);
                    }
                    catch(Exception ex)
                    {
                        // Only a "code error for pool" message, matched case-insensitively and
                        // raised while the context is shared, switches to a dedicated pool and
                        // runs the loop again.
                        if (ex.Message.ToLower().Contains("code error for pool") && bUseSingleClientContext)
                        {
                            bUseSingleClientContext = false;
                            retry_request = true;
                        }
                        else
                        {
                            // Any other failure is logged and the web is left out, and the loop
                            // moves on to the next sub web.
                            var errmsg = ExceptionHandlerFactory.Instance.GetActivityLogInfo(ex, web.Url, ResouceType.WEB, "");
                            if (errmsg != null)
                            {
                                ProgressManager.Instance.WriteActivityLog(errmsg);
                            }

                        }
                    }
                } while (retry_request);
            }

            rlt = tempResult;
            return rlt;
        }

        public IEnumerable<IArcFolder> LoadWebFolders(IArcWeb parentWeb)
        {
            // This service does not load folders; every call throws.
            throw new NotSupportedException();
        }
        #endregion

        #region IArcWebServiceForClientData

        /// <summary>
        /// Site members have no effect here, and LoadSite returns null.
        /// </summary>
        public void DoForSite(UriEx site) { }
        public IArcSite LoadSite(UriEx site) { return null; }
        #endregion
    }
    internal partial class DataConvertToArc : IDataConvertToArc
    {
        /// <summary>
        /// Wrapping keeps the client object that LoadLists and LoadSubWebs later read through
        /// ClientObject.
        /// </summary>
        public IArcWeb Convert(Web web)
        {
            return new ArcWebWithClientObject(web);
        }
        public IEnumerable<IArcList> Convert(IEnumerable<List> lists)
        {
            // Count() only presizes the result; each List becomes one ArcListWithClientObject, in
            // source order.
            var rlt = new List<IArcList>(lists.Count());
            foreach (var item in lists)
            {
                var converted = new ArcListWithClientObject(item);
                rlt.Add(converted);
            }
            return rlt;
        }
        public IEnumerable<IArcWeb> Convert(IEnumerable<Web> webs)
        {
            // Works the same way as the list overload, giving one ArcWebWithClientObject per Web.
            var rlt = new List<IArcWeb>(webs.Count());
            foreach (var item in webs)
            {
                var converted = new ArcWebWithClientObject(item);
                rlt.Add(converted); 
            }
            return rlt;
        }
    }
}
