/*
 * Loads the web at a given URL with the properties in WebPropertiesForTree and returns it; the
 * post-load hook is empty.
 */
using System;
using System.Linq.Expressions;
using Pellara.Office365.SharePoint.Context;
using Microsoft.SharePoint.Client;
using Pellara.Office365.Util;


namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class WebBusinessDefault : ClientObjectBusiness<Web>
    {
        /// <summary>
        /// Url, ServerRelativeUrl, ParentWeb.ServerRelativeUrl, ParentWeb.Id and
        /// ParentWeb.ServerObjectIsNull are the values the tree node helpers read to build a web's
        /// own key and its parent's key.
        /// </summary>
        public static Expression<Func<Web, Object>>[] WebPropertiesForTree = new Expression<Func<Web, Object>>[] {
            web => web.ServerRelativeUrl,
            web => web.Url,
            web => web.Title,
            web => web.Id,
            web => web.Configuration,
            web => web.ParentWeb,
            web => web.ParentWeb.Id,
            web => web.ParentWeb.ServerRelativeUrl,
            web => web.ParentWeb.Url,
            web => web.ParentWeb.ServerObjectIsNull,
            web => web.IsMultilingual
    };

        public WebBusinessDefault()
            : base()
        { }

        internal WebBusinessDefault(SharePointClientContext context)
            : base(context)
        { }

        protected override Expression<Func<Web, object>>[] Properties
        {
            get
            {
                return WebPropertiesForTree;
            }
        }

        public override void BusinessForClientObject(Web clientObject)
        {
        }

        public override Web LoadClientObject(string url, params ClientObject[] parents)
        {
            Web result = null;
            SharePointClientContextPool.Instance.ExecuteQuery((UriEx)url, (context) =>
            {
                Loader<Web>.QueryItem<Web>(context,
                    context.ClientContext.Web,
                    Properties);
                // The returned value is the context's Web object that was handed to QueryItem, not
                // a value returned by QueryItem; null comes back if the callback never runs.
                result = context.ClientContext.Web;
            });
            return result;
        }
    }
}
