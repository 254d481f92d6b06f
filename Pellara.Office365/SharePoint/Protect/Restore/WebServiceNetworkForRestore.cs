namespace Pellara.Office365.SharePoint.Protect.Restore
{
    using Pellara.Office365.Log;
    using Pellara.Office365.SharePoint.Network;
    using Microsoft.SharePoint.Client;
    using System;
    using System.Linq;
    using System.Net;

    /// <summary>
    /// The web operations of the restore to SharePoint: the web a list is restored in, and the list template a list is created from.
    /// The web comes from the thread's context of its url (SharePointContextPoolForThread), the one ListServiceNetWorkForRestore
    /// then works with for the lists of this web.
    /// </summary>
    public class WebServiceNetworkForRestore : IWebServiceNetworkForRestore
    {
        /// <summary>
        /// The web at webUrl with the properties the restore reads (its fields, available fields and available content types
        /// included), or null when the server has no web there. A web found at the url with another id (the web was created again)
        /// is the web restored to.
        /// </summary>
        public Web QueryWeb(string webUrl, Guid webId)
        {
            Web web = null;
            try
            {
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(webUrl, context =>
                {
                    var webInServer = context.Web;
                    context.Load(webInServer, LoadQueryExpression.expression_web_restore);
                    // Id is loaded explicitly because the id check below reads it.
                    context.Load(webInServer, w => w.Id, w => w.Title, w => w.Url, w => w.ServerRelativeUrl);
                    context.Load(webInServer.Fields);
                    context.Load(webInServer.AvailableFields);
                    context.Load(webInServer.AvailableContentTypes);
                    context.ExecuteQuery();
                    // web is set only after ExecuteQuery succeeds, so a failed query never hands
                    // back a partly loaded web.
                    web = webInServer;
                }, "Query web [{0}][{1}] for restore.", webUrl, webId);
            }
            catch (Exception ex)
            {
                // Cancellation always propagates, even when a 404 sits in its inner chain. Any
                // other error that is not a not-found also propagates; only a not-found turns into
                // a null result.
                if (ex is OperationCanceledException || !IsWebNotFound(ex))
                {
                    throw;
                }

                LogFactory.LogInstance.WriteWarning(string.Format("Web [{0}][{1}] is not found in server: {2}", webUrl, webId, ex.Message));
                return null;
            }

            // An empty webId skips the id check. A different id is only logged; the web at the url
            // is still returned.
            if (webId != Guid.Empty && web.Id != webId)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("Web [{0}] in server has the id [{1}], the web in the backup has the id [{2}]; restore to the web in server.", webUrl, web.Id, webId));
            }
            return web;
        }

        /// <summary>
        /// The list template of the web whose feature is listTemplateFeatureId, or null when the web has none.
        /// </summary>
        public ListTemplate GetListTemplate(Web web, Guid listTemplateFeatureId)
        {
            ListTemplate result = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(web.Url, context =>
            {
                var templates = web.ListTemplates;
                context.Load(templates);
                context.ExecuteQuery();
                // When several templates share the feature id, the first one returned is used.
                result = templates.FirstOrDefault(t => t.FeatureId == listTemplateFeatureId);
            }, "Get list template [{0}] of web [{1}].", listTemplateFeatureId, web.Url);

            if (result == null)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("Web [{0}] has no list template of the feature [{1}].", web.Url, listTemplateFeatureId));
            }
            return result;
        }

        /// <summary>
        /// The server answers a url that holds no web with 404, or with a "file not found" server error.
        /// </summary>
        private static bool IsWebNotFound(Exception ex)
        {
            // The whole InnerException chain is walked, so a not-found wrapped in other exceptions
            // still counts.
            for (var e = ex; e != null; e = e.InnerException)
            {
                var webException = e as WebException;
                if (webException != null)
                {
                    var response = webException.Response as HttpWebResponse;
                    if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return true;
                    }
                }

                var serverException = e as ServerException;
                // Either the error code or the server's exception type name is enough on its own.
                if (serverException != null
                    && (serverException.ServerErrorCode == unchecked((int)0x80070002) || serverException.ServerErrorTypeName == "System.IO.FileNotFoundException"))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
