/*
 * Loads every list of the web at a given URL, requesting only the properties in
 * ListPropertiesForTree, and returns them through the collection contract; the post-load hook does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Pellara.Office365.SharePoint.Context;
using Microsoft.SharePoint.Client;
using Pellara.Office365.Util;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class ListCollectionBusinessDefault : ClientObjectCollectionBusiness<List>
    {
        /// <summary>
        /// Besides each list's own Id, Title and RootFolder.Name, the parent web's Id and
        /// ServerRelativeUrl are requested in the same query; the tree node helpers read Id,
        /// ParentWeb.Id and RootFolder.Name from these lists.
        /// </summary>
        public static Expression<Func<List, object>>[] ListPropertiesForTree = new Expression<Func<List, object>>[] {
            list => list.Id,
            list => list.ParentWebUrl,
            list => list.Title,
            list => list.ParentWeb,
            list => list.ParentWeb.ServerRelativeUrl,
            list => list.ParentWeb.Id,
            list => list.RootFolder,
            list => list.RootFolder.Name,
            list => list.Hidden,
            list => list.BaseTemplate };

        public ListCollectionBusinessDefault()
            : base()
        { }

        protected override Expression<Func<List, object>>[] Properties
        {
            get
            {
                return ListPropertiesForTree;
            }
        }

        public override void BusinessForClientObjectCollection(IEnumerable<List> clientObject)
        {
        }

        public override IEnumerable<List> LoadClientObjectCollection(string url, params ClientObject[] parents)
        {
            // result is assigned only inside the pool callback, so null is returned if the
            // callback never runs.
            IEnumerable<List> result = null;
            SharePointClientContextPool.Instance.ExecuteQuery((UriEx)url, (context) =>
            {
                result = Loader<List>.QueryCollection(context,
                    context.ClientContext.Web.Lists,
                    Properties);
            });
            return result;
        }
    }
}
