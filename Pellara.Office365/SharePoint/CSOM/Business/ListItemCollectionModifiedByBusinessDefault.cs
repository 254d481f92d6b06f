/*
 * Collects the distinct e-mail addresses of the users who last modified items in a list.
 * LoadClientObjectCollection pages through every item in the list, including items in subfolders.
 * BusinessForClientObjectCollection then reads each item's Editor field and adds the address to
 * the shared allUsers set.
 */
using Pellara.Office365.SharePoint.Context;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class ListItemCollectionModifiedByBusinessDefault : ClientObjectCollectionBusiness<ListItem>
    {
        private static Expression<Func<ListItem, object>>[] ListItemForModifiedBy =
            {
                item => item.Id,
            };

        /// <summary>
        /// Shared across calls and threads, and every write goes through AddUser under a lock on
        /// the set itself. It uses the default case-sensitive string comparison, so addresses that
        /// differ only in case are kept as separate entries.
        /// </summary>
        public HashSet<string> allUsers = new HashSet<string>();

        protected override Expression<Func<ListItem, object>>[] Properties
        {
            get { return ListItemForModifiedBy; }
        }

        private void AddUser(FieldUserValue modifiedBy)
        {
            lock (allUsers)
            {
                if (!allUsers.Contains(modifiedBy.Email))
                {
                    allUsers.Add(modifiedBy.Email);
                }
            }
        }

        public override void BusinessForClientObjectCollection(IEnumerable<ListItem> clientObjectCollections)
        {
            foreach (var listItem in clientObjectCollections)
            {
                // Editor is requested in the ViewFields of the paged query in
                // LoadClientObjectCollection.
                FieldUserValue modifiedBy = listItem.FieldValues["Editor"] as FieldUserValue;
                AddUser(modifiedBy);
            }
        }

        public override IEnumerable<ListItem> LoadClientObjectCollection(string url, params ClientObject[] parents)
        {
            List<ListItem> listItemCollections = new List<ListItem>();
            // parents[0] must be the List to read; any other entries are ignored.
            List list = parents[0] as List;
            SharePointClientContextPool.Instance.ExecuteQuery(url, context =>
            {
                ListItemCollectionPosition position = null;

                // Fetches pages of at most 50 items. For example, 120 items take three round trips
                // of 50, 50 and 20, after which the position comes back null and the loop ends.
                while (true)
                {
                    CamlQuery camlQuery = new CamlQuery();
                    camlQuery.ViewXml = @"<View Scope='RecursiveAll'>
                            <ViewFields>
                                <FieldRef Name='Id' />
                                <FieldRef Name='Editor' />
                            </ViewFields>
                            <RowLimit>50</RowLimit>
                      </View>";
                    // Null on the first pass starts from the beginning; later passes resume after
                    // the previous page.
                    camlQuery.ListItemCollectionPosition = position;

                    var collections = list.GetItems(camlQuery);
                    context.Load(collections);
                    var itemCollections = context.LoadQuery(collections.IncludeWithDefaultProperties(ListItemForModifiedBy));

                    context.ExecuteQuery(true);
                    if (context.IsSuccess)
                    {
                        position = collections.ListItemCollectionPosition;
                        listItemCollections.AddRange(itemCollections);
                    }
                    else
                    {
                        // A failed page stops paging, and the pages already collected are still
                        // returned.
                        return;
                    }

                    if (position == null)
                    {
                        break;
                    }
                }
            });

            return listItemCollections;
        }
    }
}
