/*
 * Reads a SharePoint list's content types, fields, views and items for backup, converting each
 * client object into the Arc model through DataConvertToArc. Content types, fields and views are
 * converted directly when the list's client object already holds a valid collection. Otherwise
 * they are fetched through a SharePointContextPool context for RootUrl. Items are read page by
 * page with CAML in the parent web's context and handed to a caller-supplied callback, whose
 * return value decides which items end up in the returned list. Role assignments are not loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Pellara.Office365.SharePoint.Service;
using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint.Network.Model;
using Pellara.Office365.SharePoint.Network.Utils;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using Pellara.Office365.Exchange.Util.Setting;

namespace Pellara.Office365.SharePoint.Network
{
    /// <summary>
    /// The loading methods cast their list argument to ArcListWithClientObject and read its
    /// ClientObject.
    /// </summary>
    class DefaultArcListServiceForBackup : IArcListServiceForMetaData, IArcListServiceForClientData
    {
        #region IArcListService Members
        public readonly UriEx RootUrl;

        internal DefaultArcListServiceForBackup(UriEx rootUrl)
        {
            // The converter comes from NetworkServiceFactory, but the property is settable and can
            // be replaced afterwards.
            DataConvertToArc = NetworkServiceFactory.NewDataConvertForArc();
            RootUrl = rootUrl;
        }

        public IDataConvertToArc DataConvertToArc { get; set; }

        /// <summary>
        /// Uses already-loaded content types when IsCollectionValid accepts them, which avoids a
        /// request; otherwise it queries them with LoadQueryExpression.ContentTypeProperties.
        /// </summary>
        public IEnumerable<IArcContentType> LoadContentType(IArcList list)
        {
            ArcListWithClientObject listWithClientObject = list as ArcListWithClientObject;
            IEnumerable<IArcContentType> ct = null;

            if (listWithClientObject.ClientObject.ContentTypes.IsCollectionValid())
                ct = DataConvertToArc.Convert(listWithClientObject.ClientObject.ContentTypes);
            else
            {
                // This fallback query uses RootUrl, not the parent web's URL that LoadListItems
                // uses.
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(RootUrl, (context) => {
                    IEnumerable<ContentType> cts = context.LoadQuery(listWithClientObject.ClientObject.ContentTypes.Include(LoadQueryExpression.ContentTypeProperties));
                    ct = DataConvertToArc.Convert(cts);
                }, "Load List [{0}] content type", list.Title);
            }
            return ct;
        }

        public IEnumerable<IArcField> LoadListFields(IArcList list)
        {
            ArcListWithClientObject listWithClientObject = list as ArcListWithClientObject;
            IEnumerable<IArcField> fields = null;

            // Fields follow the same choice between loaded data and a query, using
            // FieldProperties.
            if (listWithClientObject.ClientObject.Fields.IsCollectionValid())
                fields = this.DataConvertToArc.Convert(listWithClientObject.ClientObject.Fields);
            else
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(RootUrl, (context) =>
                {
                    IEnumerable<Field> fs = context.LoadQuery(listWithClientObject.ClientObject.Fields.Include(LoadQueryExpression.FieldProperties));
                    fields = this.DataConvertToArc.Convert(fs);
                }, "Load List [{0}] Fields", list.Title);
            }

            return fields;
        }

        /// <summary>
        /// Pages through every item of the list, including items in subfolders, and passes each
        /// page's unseen items to DoForListItems along with the page offset and page size. Items
        /// from a page reach the result only when DoForListItems returns a non-null sequence: the
        /// whole page if that sequence is empty, otherwise the page minus the ids it names.
        /// </summary>
        public IEnumerable<IArcListItem> LoadListItems(UriEx siteUrl,IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType, Func<IEnumerable<IArcListItem>, IArcWeb, IArcList, SelectType, int, int, IEnumerable<IArcListItem>> DoForListItems)
        {
            List<IArcListItem> listItems = new List<IArcListItem>();
            FieldCollection fields = (parentList as ArcListWithClientObject).ClientObject.Fields;
            List parentListObject = (parentList as ArcListWithClientObject).ClientObject;
            // Lookup by InternalName, built once and reused when converting every page.
            Dictionary<string, Field> fieldDic = CollectionUtil.Dic_ConvertToDictionary<string, Field>(fields, f => f.InternalName);
            // Example: if page one held ids 1 to 3 and page two held 3 to 5, only 4 and 5 reach
            // the callback the second time.
            HashSet<int> dealtItems = new HashSet<int>(); /*in this method, there is multiple invoking, but has overlap, need filter*/
            SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(parentWeb.Url, (context) =>{
                List list = context.Web.Lists.GetById(parentList.Id);
                ListItemCollectionPosition itemPosition = null;
                // Counts items requested rather than items delivered; with a page size of 500 it
                // goes 0, 500, 1000.
                int offset = 0;
                while (true)
                {
                    CamlQuery camlQuery = new CamlQuery();
                    // RecursiveAll returns items from all subfolders as well as the folder items
                    // themselves; RowLimit is the page size taken from CloudConfig.
                    camlQuery.ViewXml = string.Format("<View Scope='RecursiveAll'>\r\n                            <RowLimit>{0}</RowLimit>\r\n                      </View>", CloudConfig.Instance.SharePointLoadListItemCountInCAML);
                    // A null position starts at the first page; later iterations continue from the
                    // position the previous page returned.
                    camlQuery.ListItemCollectionPosition = itemPosition;
                    ListItemCollection listItemCollection = list.GetItems(camlQuery);
                    // Loading the collection fills its ListItemCollectionPosition, which drives
                    // paging; the LoadQuery result supplies the items with the list-specific
                    // properties.
                    context.Load(listItemCollection);
                    IEnumerable<ListItem> items = context.LoadQuery(listItemCollection.IncludeWithDefaultProperties(LoadQueryExpression.GetListItemProperties(parentListObject)));
                    context.ExecuteQuery();

                    IEnumerable<IArcListItem> queryResult = DataConvertToArc.Convert(items, fieldDic);
                    try
                    {
                        List<IArcListItem> pendingItemsToDeal = new List<IArcListItem>(queryResult.Count());
                        foreach (var item in queryResult)
                        {
                            if (!dealtItems.Contains(item.Id)) {
                                pendingItemsToDeal.Add(item);
                                dealtItems.Add(item.Id);
                            }
                        }
                        IEnumerable<IArcListItem> left =null;
                        // A page made only of already-seen items skips the callback, so left stays
                        // null and nothing from that page is added.
                        if (pendingItemsToDeal.Count > 0)
                        {
                            // The configured page size is passed as the count even when the final
                            // page is shorter.
                            left = DoForListItems(pendingItemsToDeal, parentWeb, parentList, parentListSelectType, offset, CloudConfig.Instance.SharePointLoadListItemCountInCAML);
                        }
                        if (left != null)
                        {
                            //means there are some items are left, need add back to result, but should filter the folders
                            if (left.Count() == 0)
                                listItems.AddRange(pendingItemsToDeal);
                            else
                            {
                                // Example: pending ids 1, 2 and 3 with left holding 2 adds items 1
                                // and 3.
                                HashSet<int> leftItems = new HashSet<int>(left.Select(m => m.Id).ToList());
                                foreach (var item in pendingItemsToDeal)
                                {
                                    ///filter folder here, since sp's item query returned has contains folders
                                    if (!leftItems.Contains(item.Id))
                                        listItems.Add(item);
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Rethrows with the original stack trace, which ends the paging loop.
                        throw ;   
                    }
                    itemPosition = listItemCollection.ListItemCollectionPosition;
                    // A null position after the query runs means the last page has been read.
                    if (itemPosition == null) break;
                    // Advanced only after a further page is known to exist, so the offset always
                    // matches the next page's start.
                    offset += CloudConfig.Instance.SharePointLoadListItemCountInCAML;
                }
            }, "Load List [{0}]'s all Listitems", parentList.Title);

            // Holds only what DoForListItems let through; the list is empty if the callback always
            // returned null.
            return listItems;
        }

        public IEnumerable<IArcView> LoadListViews(IArcList list)
        {
            ArcListWithClientObject listWithClientObject = list as ArcListWithClientObject;
            IEnumerable<IArcView> views = null;

            // Views follow the same choice between loaded data and a query, using ViewProperties.
            if (listWithClientObject.ClientObject.Views.IsCollectionValid())
                views = this.DataConvertToArc.Convert(listWithClientObject.ClientObject.Views);
            else
            {
                SharePointContextPool.GetInstance(RootUrl).ExecuteQuery(RootUrl, (context) => {
                    IEnumerable<View> vs = context.LoadQuery(listWithClientObject.ClientObject.Views.Include(LoadQueryExpression.ViewProperties));
                    views = this.DataConvertToArc.Convert(vs);
                }, "Load List [{0}] Listview", list.Title);
            }
            return views;
        }

        public IEnumerable<IArcRoleAssignments> LoadRoleAssignments(IArcList list)
        {
            // Role assignments are not read; callers always get a new empty list.
            return new List<IArcRoleAssignments>(0);
        }
        #endregion
    }
}
