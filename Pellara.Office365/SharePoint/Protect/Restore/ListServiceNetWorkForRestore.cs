/*
 * Wraps SharePoint client-object-model calls used to rebuild a list during restore. It creates the
 * list and its fields, views, content types, field links, folders and items, and it also finds,
 * renames and deletes lists. Each method asks SharePointContextPoolForThread for a ClientContext
 * keyed by ParentWebUrl, queues its changes inside a lambda and sends them with ExecuteQuery. Any
 * new object is handed back through a local the lambda captures. Several methods take a Func that
 * sets properties on a server object and reports whether anything changed, so Update and the round
 * trip happen only when needed. ParentWebUrl must be set before any call, while ListTitle only
 * feeds the log text passed with some queries.
 */
namespace Pellara.Office365.SharePoint.Protect.Restore
{
    using Pellara.Office365.Exchange.Util.Setting;
    using Pellara.Office365.Log;
    using Pellara.Office365.SharePoint.Network;
    using Pellara.Office365.SharePoint.Protect.Utils;
    using Pellara.Office365.Util;
    using Microsoft.SharePoint.Client;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Lists, views, fields and content types passed in queue their changes on the ClientContext
    /// they were loaded through. ExecuteQuery on the pooled context therefore sends those changes
    /// only when the objects come from that same context for ParentWebUrl.
    /// </summary>
    public class ListServiceNetWorkForRestore : IListServiceNetWorkForRestore
    {
        public string ListTitle { get; set; }

        public UriEx ParentWebUrl { get; set; }

        #region build source list
        /// <summary>
        /// Builds the field from schema XML inside a nested SharePointContextPool call. The false
        /// argument keeps the field out of the default view, and AddFieldInternalNameHint has
        /// SharePoint take the internal name from the Name in the XML. The new field is loaded with
        /// expression_Field before it is returned.
        /// </summary>
        public Field AddFieldToListWithXml(List newList, string schemaXml)
        {
            Field newField = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                SharePointContextPool.ExecuteQuery(context, cxt =>
                {
                    newField = newList.Fields.AddFieldAsXml(schemaXml, false, AddFieldOptions.AddFieldInternalNameHint);
                    newList.Update();
                    cxt.Load(newField, LoadQueryExpression.expression_Field);
                    cxt.ExecuteQuery();
                }, "Add field to list [{0}] of web [{1}] with xml internal.", newList.Title, ParentWebUrl);

            }, "Add field to list [{0}] of web [{1}] with xml.", newList.Title, ParentWebUrl);
            
            return newField;
        }

        /// <summary>
        /// The callback edits the view and returns whether anything changed. When it returns false,
        /// no Update is queued and no request is sent, so the view comes back as the callback left
        /// it.
        /// </summary>
        public void UpdateView(View view, Func<View, bool> actionSetViewProperties)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                var hasChanged = actionSetViewProperties(view);
                if (hasChanged)
                {
                    view.Update();
                    context.Load(view);
                    context.ExecuteQuery();
                }
            }, "Update view [{0}] of list [{1}] in web [{2}].", view.Title, ListTitle, ParentWebUrl);

            return;
        }
        /// <summary>
        /// DeleteObject only queues the delete, and ExecuteQuery performs it. newList is read only
        /// for the log text.
        /// </summary>
        public void DeleteView(List newList, View viewInServer)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                viewInServer.DeleteObject();
                context.ExecuteQuery();
            }, "Delete view [{0}] of list [{1}] in web [{2}].", viewInServer.Title, newList.Title, this.ParentWebUrl);
        }
        /// <summary>
        /// The new view is loaded with expression_View in the same round trip that creates it, so
        /// the caller can read its properties right away.
        /// </summary>
        public View AddView(List newList, ViewCreationInformation viewCreateInformation)
        {
            View newview = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                newview = newList.Views.Add(viewCreateInformation);
                context.Load(newview, LoadQueryExpression.expression_View);
                context.ExecuteQuery();
            }, "Add view [{0}] of list [{1}] in web [{2}].", viewCreateInformation.Title, newList.Title, this.ParentWebUrl);
            return newview;
        }
        /// <summary>
        /// Lists.Add returns a proxy whose properties are empty until loaded. The list is created
        /// in a nested call first and then reloaded through the same context with expression_List,
        /// so the returned list has its properties filled. This takes two round trips.
        /// </summary>
        public List CreateList(Web parentWeb, ListCreationInformation createInformation)
        {

            List newList = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                SharePointContextPool.ExecuteQuery(context, c =>
                {
                    newList = parentWeb.Lists.Add(createInformation);
                    c.ExecuteQuery();
                }, "Create list [{0}] of web [{1}] in CreateList.", createInformation.Title, ParentWebUrl);

                ReloadList(newList, context);
            }, "Create list [{0}] of web [{1}].", createInformation.Title, ParentWebUrl);

            return newList;
        }

        /// <summary>
        /// With no context, a pooled one for ParentWebUrl is used. With a context, the reload runs
        /// through SharePointContextPool on that context, which lets CreateList and
        /// UpdateListSetting reload without asking the pool again. When getById is true, the list
        /// is fetched fresh from the server by its Id instead of loading the existing proxy.
        /// </summary>
        public void ReloadList(List list, ClientContext context = null, bool getById = false)
        {
            if (context == null)
            {
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, ctx =>
                {
                    if (getById)
                        list = ctx.Web.Lists.GetById(list.Id);

                    ctx.Load(list, LoadQueryExpression.expression_List);
                    ctx.ExecuteQuery();
                }, "Reload list [{0}] of web [{1}]", list.Title, this.ParentWebUrl);
            }
            else
            {
                SharePointContextPool.ExecuteQuery(context, c =>
                {
                    if (getById)
                        list = c.Web.Lists.GetById(list.Id);

                    c.Load(list, LoadQueryExpression.expression_List);
                    c.ExecuteQuery();
                }, "Reload list [{0}] of web [{1}]", list.Title, this.ParentWebUrl);
            }

        }

        /// <summary>
        /// The callback sets list properties and says whether anything changed. Only then are
        /// Update and ExecuteQuery sent.
        /// </summary>
        public void UpdateListSetting(List newList, Func<List, bool> actionSetListProperties)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                // Declared outside the nested call so the reload step below can see whether the
                // callback changed anything.
                var hasChanged = false;
                SharePointContextPool.ExecuteQuery(context, c =>
                {

                    hasChanged = actionSetListProperties(newList);
                    if (hasChanged)
                    {
                        newList.Update();
                        c.ExecuteQuery();
                    }
                    
                }, "Update list [{0}][{1}] of web [{2}] internal", newList.Title, newList.Id,context.Url);

                // The reload happens only after a saved change, and it looks the list up by Id
                // through the same context.
                if (hasChanged)
                    ReloadList(newList, context, true);
                
            }, "Update list [{0}][{1}] of web [{2}].", newList.Id, newList.Title, ParentWebUrl);

            return;
        }

        /// <summary>
        /// GetByTitle makes no request until ExecuteQuery. A missing title or any other failure
        /// during the delete lands in the catch, is logged and returns false. True is returned only
        /// when the delete request completed.
        /// </summary>
        public bool DeleteListByTitle(string title)
        {
            try
            {
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
                {
                    var list = context.Web.Lists.GetByTitle(title);
                    list.DeleteObject();
                    context.ExecuteQuery();
                }, "Delete list[{0}] of web[{1}] by title.", title, this.ParentWebUrl);

            }
            catch (Exception)
            {
                LogFactory.LogInstance.WriteError("Failed to delete the list{0} in web{1}", title, this.ParentWebUrl);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Change the Title of the restored list
        /// </summary>
        public void ReplacetheOrgTitleofRestoredList(string orgTitle)
        {
            // The restored copy is found by a derived title and renamed back. For example,
            // orgTitle "Tasks" looks up "Restore_Tasks_overwrite" and sets its Title to "Tasks".
            var title = string.Format("Restore_{0}_overwrite", orgTitle);
            List list = null;
            try
            {
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
                {
                    list = context.Web.Lists.GetByTitle(title);
                    list.Title = orgTitle;
                    list.Update();
                    context.ExecuteQuery();
                }, "ReplacetheOrgNameandTitleofRestoredList");

            }
            catch (Exception)
            {
                // Unlike DeleteListByTitle, a failure here is logged and then rethrown, so the
                // caller still sees it.
                LogFactory.LogInstance.WriteError("Failed to chnage the tile of restored list{0} in web{1}", title, this.ParentWebUrl);
                throw;
            }

        }
        /// <summary>
        /// Query restored list by title
        /// </summary>
        public List QueryListByTitle(string title)
        {
            List list = null;
            try
            {
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
                {
                    list = context.Web.Lists.GetByTitle(title);
                    context.Load(list, LoadQueryExpression.expression_List);
                    context.ExecuteQuery();
                }, "Query list [{0}] of web [{1}] by title.", title, this.ParentWebUrl);
            }
            catch (Exception e)
            {
                // Only an exception whose HResult equals this value is turned into a null result.
                // Every other exception is rethrown unchanged.
                if (e.HResult == -2146233088)
                {
                    list = null;
                    return list;
                }
                throw;
            }
            return list;
        }

        public List QueryListById(Guid id)
        {
            List list = null;
            try
            {
                SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
                {
                    list = context.Web.Lists.GetById(id);
                    context.Load(list, LoadQueryExpression.expression_List);
                    context.ExecuteQuery();
                }, "Query list [{0}] of web [{1}] by id.", id, this.ParentWebUrl);
            }
            catch (Exception e)
            {
                // Failures that ExceptionHandler.IsListNotFound accepts give null. Anything else
                // is rethrown.
                if (ExceptionHandler.IsListNotFound(e))
                {
                    list = null;
                    return list;
                }
                throw;
            }
            return list;
        }

        /// <summary>
        /// Loads expression_List properties onto the proxy passed in and returns that same
        /// instance.
        /// </summary>
        public List LoadList(List newList)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                context.Load(newList, LoadQueryExpression.expression_List);
                context.ExecuteQuery();
            }, "load list [{0}] of web [{1}].", newList.Title, this.ParentWebUrl);
            return newList;
        }

        public void DeleteField(Field deleteFieldInServer)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                // CanBeDeleted must already be loaded on the field, since CSOM throws on reading a
                // property that was never loaded. A field that can't be deleted gets a warning and
                // no request is sent.
                if (deleteFieldInServer.CanBeDeleted)
                {
                    deleteFieldInServer.DeleteObject();
                    context.ExecuteQuery();
                }
                else
                {
                    LogFactory.LogInstance.WriteWarning("Can't delete field {0}.", deleteFieldInServer.InternalName);
                }
            }, "Delete field [{0}] for list of web [{1}].", deleteFieldInServer.InternalName, ParentWebUrl);
        }

        /// <summary>
        /// Reads every item in the list page by page. Each CamlQuery asks for up to
        /// SharePointLoadListItemCountInCAML rows and starts at the position the previous page
        /// returned. The loop ends when the server returns no next position. Scope='RecursiveAll'
        /// includes items inside folders and the folders themselves. For example, with a page size
        /// of 100 and 250 items, three requests return 100, 100 and 50 rows.
        /// </summary>
        public IEnumerable<ListItem> LoadListItems(List newList)
        {
            var items = new List<ListItem>();
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                // If the lambda runs more than once, pages gathered in an earlier run are dropped
                // rather than added twice.
                items.Clear();
                ListItemCollectionPosition ListPosition = null;
                var rowLimit = 0;
                while (true)
                {
                    var camlQuery = new CamlQuery
                    {
                        ViewXml = string.Format(@"<View Scope='RecursiveAll'>
                            <RowLimit>{0}</RowLimit>
                      </View>", CloudConfig.Instance.SharePointLoadListItemCountInCAML),
                        ListItemCollectionPosition = ListPosition
                    };

                    var listItems = newList.GetItems(camlQuery);
                    // The collection itself is loaded so that ListItemCollectionPosition is filled
                    // in for the next page.
                    context.Load(listItems);
                    // LoadQuery gives a separate result holding the items with their default
                    // properties plus those GetListItemProperties picks for this list. That result
                    // is what gets added to the output.
                    var items1 = context.LoadQuery(listItems.IncludeWithDefaultProperties(LoadQueryExpression.GetListItemProperties(newList)));
                    context.ExecuteQuery();
                    items.AddRange(items1);
                    ListPosition = listItems.ListItemCollectionPosition;
                    if (ListPosition == null) break;
                    rowLimit += CloudConfig.Instance.SharePointLoadListItemCountInCAML;
                }
            }, "Load List [{0}] Listitem of web [{1}]", newList.Title, this.ParentWebUrl);

            return items;
        }

        /// <summary>
        /// AddItem followed by Update queues the item's creation, and ExecuteQuery saves it and
        /// loads its default properties. The folder the item goes into comes from
        /// createListItem.FolderUrl.
        /// </summary>
        public ListItem AddListItem(ListItemCreationInformation createListItem, List newList)
        {
            ListItem newListItem = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                newListItem = newList.AddItem(createListItem);
                newListItem.Update();
                context.Load(newListItem);
                context.ExecuteQuery();
            }, "Add listItem to folder [{0}] to list [{1}] of web [{2}].", createListItem.FolderUrl, newList.Title, ParentWebUrl);

            return newListItem;
        }

        /// <summary>
        /// The returned Folder is not loaded explicitly, so a caller that needs its properties must
        /// load them.
        /// </summary>
        public Folder AddSubFolder(Folder parentFolder, string serverRelativeUrl, List newList)
        {
            Folder newFolder = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                newFolder = parentFolder.Folders.Add(serverRelativeUrl);
                parentFolder.Update();
                context.ExecuteQuery();

            }, "Add sub folder [{0}] to folder [{1}] to list [{2}] of web [{3}].", serverRelativeUrl, parentFolder.ServerRelativeUrl, newList.Title, ParentWebUrl);

            return newFolder;
        }

        /// <summary>
        /// Nothing is sent when the callback reports no change. The same listItem instance is
        /// returned either way, without a reload.
        /// </summary>
        public ListItem UpdateListItem(ListItem listItem, List newList, Func<ListItem, bool> funcSetListItemProperties)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                var hasChanged = funcSetListItemProperties(listItem);
                if (hasChanged)
                {
                    listItem.Update();
                    context.ExecuteQuery();
                }

            }, "update listitem [{0}] to list [{1}] of web [{2}].", listItem.Id, newList.Title, ParentWebUrl);

            return listItem;
        }

        /// <summary>
        /// The field is reloaded with expression_Field only when the callback reported a change and
        /// the update was sent.
        /// </summary>
        public void UpdateFieldOfList(Field fieldInServer, Func<Field, bool> funcSetFieldProperties)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                var hasChanged = funcSetFieldProperties(fieldInServer);
                if (hasChanged)
                {
                    fieldInServer.Update();
                    context.Load(fieldInServer, LoadQueryExpression.expression_Field);
                    context.ExecuteQuery();
                }
            }, "Update field [{0}] properties for list [{1}] of web [{2}].", fieldInServer.InternalName, ListTitle, ParentWebUrl);
        }

        public void UpdateListContentTypeOrder(List newList, List<ContentTypeId> contentTypeIdOfListAfterRestore)
        {
            // A null or empty list of ids returns before any request, which leaves the current
            // content type order as it is.
            if (contentTypeIdOfListAfterRestore == null || contentTypeIdOfListAfterRestore.Count == 0)
                return;

            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
            {
                newList.RootFolder.UniqueContentTypeOrder = contentTypeIdOfListAfterRestore;
                newList.Update();
                context.ExecuteQuery();
            }, "Update content type order for list [{0}] of web [{1}].", ListTitle, ParentWebUrl);
        }
        /// <summary>
        /// FieldLinks.Add only queues the link. restoreContentType.Update(false) saves it, and
        /// false keeps the change from being pushed to content types that inherit from this one.
        /// The new link is loaded with expression_FieldLink in the same request.
        /// </summary>
        public FieldLink AddFieldToContentTypeFieldLink(List newList, ContentType restoreContentType, Field fieldInWebServer)
        {
            FieldLink newFieldLink = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                var createFieldLink = new FieldLinkCreationInformation { Field = fieldInWebServer };
                newFieldLink = restoreContentType.FieldLinks.Add(createFieldLink);
                restoreContentType.Update(false);
                context.Load(newFieldLink, LoadQueryExpression.expression_FieldLink);
                context.ExecuteQuery();
            }, "Add field link [{0}] to content type [{1}] of list [{2}] in web [{3}].", fieldInWebServer.Title, restoreContentType.Name, ListTitle, ParentWebUrl);

            return newFieldLink;
        }

        /// <summary>
        /// Queues the delete of the list's content type and sends it in one request.
        /// </summary>
        public void DeleteContentType(List newList, ContentType deleteContentTypeOfListInSeraver)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                deleteContentTypeOfListInSeraver.DeleteObject();
                context.ExecuteQuery();
            }, "Delete contentType [{0}] of list [{1}] in web [{2}].", deleteContentTypeOfListInSeraver.Name, newList.Title, ParentWebUrl);
        }

        public void RemoveFieldLinksOfContentType(List newList, ContentType restoreContentType, List<Guid> removeFieldIds)
        {
            if (removeFieldIds.Count < 0)
                return;

            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                // Every link delete is queued first. One Update(false) and one ExecuteQuery then
                // send them together in a single round trip.
                foreach (var removeFieldId in removeFieldIds)
                {
                    var field = restoreContentType.FieldLinks.GetById(removeFieldId);
                    field.DeleteObject();
                }
                restoreContentType.Update(false);
                context.ExecuteQuery();
            }, "Remove contentType [{0}] field links of list [{1}] in web [{2}].", restoreContentType.Name, newList.Title, ParentWebUrl);
        }

        public void UpdateContentType(List newList, ContentType contentTypeInServer,
            Func<ContentType, bool> actionUpdateContentTypeSetting)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                // When the callback reports no change, nothing is sent. Otherwise Update(false)
                // saves the content type without pushing the change to content types that inherit
                // from it.
                var hasChanged = actionUpdateContentTypeSetting(contentTypeInServer);
                if (hasChanged)
                {
                    contentTypeInServer.Update(false);
                    context.ExecuteQuery();
                }
            }, "Update content type [{0}] of list [{1}] in web [{2}].", contentTypeInServer.Name, this.ListTitle, this.ParentWebUrl);
        }

        public void UpdateFieldLinkOfContentType(ContentType contentType, FieldLink fieldLinkInServer,
            Func<FieldLink, bool> setFieldLinkProperty)
        {
            // A FieldLink has no Update of its own, so the callback's edits are saved through
            // contentType.Update(false).
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                var hasChanged = setFieldLinkProperty(fieldLinkInServer);
                if (hasChanged)
                {
                    contentType.Update(false);
                    context.ExecuteQuery();
                }
            }, "Update field link [{0}] properties content type [{1}] of list [{2}] in web [{3}].", fieldLinkInServer.Name, contentType.Name, ListTitle, ParentWebUrl);
        }

        /// <summary>
        /// Behaves exactly like AddFieldToListWithXml and calls it directly.
        /// </summary>
        public Field AddFieldToListWithXmlForFieldLinkOfContentType(List newList, string schemaXml)
        {
            return AddFieldToListWithXml(newList, schemaXml);
        }

        /// <summary>
        /// Attaches an existing content type to the list. The list's own copy is returned, loaded
        /// with expression_ContentType.
        /// </summary>
        public ContentType AddListExistingContentType(List newList, ContentType addingAvailableContentType)
        {
            ContentType contentType = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                contentType = newList.ContentTypes.AddExistingContentType(addingAvailableContentType);
                context.Load(contentType, LoadQueryExpression.expression_ContentType);
                context.ExecuteQuery();
            }, "Add exist content type [{0}] of list [{1}] in web [{2}].", addingAvailableContentType.Name, newList.Title, ParentWebUrl);

            return contentType;
        }

        /// <summary>
        /// Works like UpdateView but returns the view. The view is reloaded only when a change was
        /// sent.
        /// </summary>
        public View UpdateViewFields(View view, Func<View, bool> funcSetViewFields)
        {
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                var hasChanged = funcSetViewFields(view);
                if (hasChanged)
                {
                    view.Update();
                    context.Load(view);
                    context.ExecuteQuery();
                }
            }, "Update view [{0}] of list [{1}] in web [{2}].", view.Title, ListTitle, ParentWebUrl);

            return view;
        }

        /// <summary>
        /// Adds an existing field object to the list's fields and returns the list-level field,
        /// loaded with expression_Field.
        /// </summary>
        public Field AddFieldToList(List list, Field availableField)
        {
            Field addedField = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(this.ParentWebUrl, context =>
            {
                addedField = list.Fields.Add(availableField);
                context.Load(addedField, LoadQueryExpression.expression_Field);
                context.ExecuteQuery();
            }, "Add field [{0}] to list [{1}] of web [{2}]", availableField.Title, list.Title, this.ParentWebUrl);

            return addedField;
        }

        /// <summary>
        /// Create a folder
        /// </summary>
        public ListItem CreateFolder(List list, Folder parentFolder, string addFolderUrl)
        {
            ListItem newItem = null;
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWebUrl, context =>
             {
                 var listCreationInfo = new ListItemCreationInformation();
                 listCreationInfo.UnderlyingObjectType = FileSystemObjectType.Folder;
                 // The leaf name is whatever remains of addFolderUrl once parentFolder's URL is
                 // removed and slashes are trimmed from both ends. For example,
                 // "/sites/a/Lists/L/Sub" under "/sites/a/Lists/L" gives "Sub". Replace removes
                 // every occurrence of the parent URL, not only a leading one.
                 var folderName = addFolderUrl.Replace(parentFolder.ServerRelativeUrl, "");
                 folderName = folderName.Trim(new char[] { '/' });
                 listCreationInfo.LeafName = folderName;
                 listCreationInfo.FolderUrl = parentFolder.ServerRelativeUrl;

                 newItem = list.AddItem(listCreationInfo);

                 // The folder item's Title is set to the same leaf name, so both show the same
                 // text.
                 newItem["Title"] = folderName;
                 newItem.Update();
                 
                 context.Load(newItem);
                 // The Folder is loaded with expression_Folder so the caller can read folder
                 // properties from the returned item without another request.
                 context.Load(newItem.Folder, LoadQueryExpression.expression_Folder);
                 context.ExecuteQuery();

             }, "Add folder [{0}] to folder [{1}] ", addFolderUrl, parentFolder.ServerRelativeUrl);

            return newItem;
        }
        #endregion
    }
}
