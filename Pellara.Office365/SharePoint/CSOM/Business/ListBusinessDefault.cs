/*
 * Finds one SharePoint list by its title through the shared client context pool. It loads only the
 * properties in ListPropertiesForTree: title, root folder and hidden flag. FindClientObject is the
 * only usable operation; the other overrides throw.
 */
using Pellara.Office365.SharePoint.Context;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Linq.Expressions;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class ListBusinessDefault : ClientObjectBusiness<List>, IFindClientObject<List>
    {
        /// <summary>
        /// These are the fields the tree walk's list handling reads for its log names and for its
        /// hidden check.
        /// </summary>
        public static Expression<Func<List, object>>[] ListPropertiesForTree =
        {
            list => list.Title,
            list => list.RootFolder,
            list => list.Hidden
        };

        protected override Expression<Func<List, object>>[] Properties
        {
            get
            {
                return ListPropertiesForTree;
            }
        }

        public override void BusinessForClientObject(List clientObject)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// findParams[0] must be the list title, and any further entries are ignored. Returns null
        /// when the query does not succeed, because res is assigned only after IsSuccess.
        /// </summary>
        public List FindClientObject(string url, params string[] findParams)
        {
            List res = null;
            SharePointClientContextPool.Instance.ExecuteQuery(url, context =>
            {
                context.Load(context.ClientContext.Web, w => w.Lists);
                var list = context.ClientContext.Web.Lists.GetByTitle(findParams[0]);

                context.Load(list, Properties);

                context.ExecuteQuery(false);
                if (context.IsSuccess)
                {
                    res = list;
                }
            });

            return res;
        }

        public override List LoadClientObject(string url, params ClientObject[] parents)
        {
            throw new NotSupportedException();
        }
    }
}
