/*
 * Stores SharePoint backup metadata in SQLite databases that SharePointDbContextPool hands out per
 * site, per web and per list. Most methods follow one pattern: get a pooled context for the right
 * scope, open a transaction scope with UsingTransaction, add entities or link rows, call
 * SaveChanges, and set IsSuccess only after that returns. Link methods build join rows that carry
 * both the PID and the Id of each side, and some number them by position in OrderN. High-volume
 * rows such as list items, files and attachments go through TableInformationForSqlite.BatchInsert
 * on the raw SQLiteConnection instead of the entity sets. The generic SaveMetadatas and
 * SaveMetaDatasForClientObject pick a specific saver from their type parameters. The failure
 * methods record an incomplete marker and then remove partial data through DataAccessForIncrement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db.DbModel.ADO;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.Util;

namespace Pellara.Office365.SharePoint.Db
{
    /// <summary>
    /// Holds no fields of its own. Each call gets its context from the singleton pool, so any state
    /// shared between calls, such as an open transaction started by BeginTransaction, lives in the
    /// pooled contexts and not in this object.
    /// </summary>
    public class SharePointDbAccessForBackup : ISharePointDbAccessForBackup
    {
        #region Begin, Save, Commit and Rollback
        /// <summary>
        /// Opens a transaction on the pooled context for listId that is meant to stay open across
        /// later calls for the same listId. Each call needs exactly one matching CommitTransaction
        /// or RollbackTransaction with the same listId, because those are the only places that call
        /// DecRef.
        /// </summary>
        public void BeginTransaction(Guid listId)
        {
            using (var db =
                SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                // AddRef raises the context's reference count before the using block disposes it,
                // so the context and its transaction can outlive this method.
                db.AddRef();
                // The transaction starts only after the extra reference is held.
                db.BeginTransaction();
            }
        }

        /// <summary>
        /// Gets the pooled context for listId again, so it flushes whatever earlier calls added to
        /// that same context, including work inside a transaction opened by BeginTransaction.
        /// isSave is passed through unchanged.
        /// </summary>
        public void SaveChanges(Guid listId, bool isSave = true)
        {
            using (var db =
                SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                // With the default isSave of true this behaves like a plain save; the effect of
                // false is decided inside the context.
                db.SaveChanges(isSave);
            }
        }

        /// <summary>
        /// Ends the transaction opened by BeginTransaction for this listId and releases the
        /// reference that BeginTransaction took.
        /// </summary>
        public void CommitTransaction(Guid listId)
        {
            using (var db =
                SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                // The commit runs before DecRef so that the context is still referenced while it
                // commits.
                db.CommitTransaction();
                // Balances the AddRef in BeginTransaction; calling this without a prior
                // BeginTransaction would release a reference that was never added.
                db.DecRef();
            }
        }

        /// <summary>
        /// The failure counterpart of CommitTransaction: it discards the transaction's work and
        /// then releases the same reference.
        /// </summary>
        public void RollbackTransaction(Guid listId)
        {
            using (var db =
                SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                // The rollback also runs before DecRef, for the same reason as in
                // CommitTransaction.
                db.RollbackTransaction();
                db.DecRef();
            }
        }
        #endregion

        #region SaveArcWeb
        /// <summary>
        /// Web rows live in the site database of the root site and not in a per-web or per-list
        /// database, so the context is looked up by the pool's RootSiteId.
        /// </summary>
        public void SaveArcWeb(ArcWeb arcWeb)
        {
            try
            {
                // RootSiteId is read from the pool instance, so it must be set before any web is
                // saved.
                using (var db = SharePointDbContextPool.Instance.GetDbContextForSite(SharePointDbContextPool.Instance.RootSiteId))
                {
                    // The transaction scope wraps both the Add and the SaveChanges, so the new web
                    // is written as one unit.
                    using (var tx = db.UsingTransaction())
                    {
                        db.SiteContext.ArcWebs.Add(arcWeb);
                        db.SaveChanges();

                        // Reached only if SaveChanges returns. An exception skips this line,
                        // leaves IsSuccess unset when the scope is disposed, and is then rethrown
                        // below.
                        tx.IsSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // `throw;` rethrows the same exception with its original stack trace, so callers
                // see the failure from SaveChanges unchanged.
                throw;
            }
        }
        #endregion

        #region SaveArcContentType
        /// <summary>
        /// Adds all content types in one AddRange and writes them with a single SaveChanges, so the
        /// whole batch succeeds or fails together in the metadata part of the list's database.
        /// </summary>
        public void SaveArcContentType(IEnumerable<ArcContentType> arcContentTypes, Guid listId)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        db.MetaDataContext.ArcContentTypes.AddRange(arcContentTypes);
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one link row per content type between a web and its content types, in the web
        /// database. That database is reached through the fixed key
        /// SharePointDbContextPool.ListIdForWeb rather than a real list id. arcWeb must already
        /// carry the PID and Id that the rows should point at.
        /// </summary>
        public void SaveArcWebContentType(IEnumerable<ArcContentType> arcContentTypes, ArcWeb arcWeb)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        // OrderN keeps the input order. For content types A, B and C, the rows get
                        // 0, 1 and 2, because `i++` hands out the value before it increments.
                        int i = 0;
                        foreach (var arcContentType in arcContentTypes)
                        {
                            var arcWebContentType = new ArcWebContentTypeCollection()
                            {
                                WebPId = arcWeb.PID,
                                WebId = arcWeb.Id,
                                ContentTypePId = arcContentType.PID,
                                ContentTypeId = arcContentType.ContentTypeId,
                                OrderN = i++
                            };
                            // Rows are only tracked here; the SaveChanges after the loop writes
                            // them all at once.
                            db.WebContext.ArcWebContentTypes.Add(arcWebContentType);
                        }
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Same shape as SaveArcWebContentType but fills the separate available-content-type table,
        /// so a web's content types and its available content types are stored and ordered
        /// independently.
        /// </summary>
        public void SaveArcWebAvailableContentType(IEnumerable<ArcContentType> arcContentTypes, ArcWeb arcWeb)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        // The counter restarts at 0 on every call, so OrderN is relative to this
                        // batch only.
                        int i = 0;
                        foreach (var arcContentType in arcContentTypes)
                        {
                            var arcWebAvailableContentType = new ArcWebAvailableContentTypeCollection()
                            {
                                WebId = arcWeb.Id,
                                WebPId = arcWeb.PID,
                                ContentTypeId = arcContentType.ContentTypeId,
                                ContentTypePId = arcContentType.PID,
                                OrderN = i++
                            };
                            db.WebContext.ArcWebAvailableContentTypes.Add(arcWebAvailableContentType);
                        }
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region SaveArcField
        /// <summary>
        /// Stores field definitions in the metadata part of the list's database with one AddRange
        /// and one SaveChanges.
        /// </summary>
        public void SaveArcFields(IEnumerable<ArcField> arcFields, Guid listId)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        db.MetaDataContext.ArcFields.AddRange(arcFields);
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Links a web to its fields in the web database. Unlike the content type links, which use
        /// ContentTypeId, the field side uses the field's Id.
        /// </summary>
        public void SaveArcWebFields(IEnumerable<ArcField> arcFields, ArcWeb arcWeb)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        // OrderN follows the enumeration order of arcFields, starting at 0.
                        int i = 0;
                        foreach (var arcField in arcFields)
                        {
                            var arcWebField = new ArcWebFieldsCollection()
                            {
                                WebPId = arcWeb.PID,
                                WebId = arcWeb.Id,       
                                FieldPId = arcField.PID,
                                FieldId = arcField.Id,
                                OrderN = i++
                            };
                            db.WebContext.ArcWebFields.Add(arcWebField);
                        }
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        #endregion

        #region SaveArcView
        /// <summary>
        /// Unlike most metadata savers, which use GetDbContext, this one asks for a list context
        /// with GetDbContextForList and writes through ListContext.
        /// </summary>
        public void SaveArcViews(IEnumerable<ArcView> newViewsForDb, Guid listId)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        db.ListContext.ArcViews.AddRange(newViewsForDb);
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region SaveArcFolder
        /// <summary>
        /// The context comes from GetDbContext(listId), but the folders are added through its
        /// WebContext entity set.
        /// </summary>
        public void SaveArcFolders(IEnumerable<ArcFolder> arcFolders, Guid listId)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcFolders.AddRange(arcFolders);
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Folder links carry no OrderN. The folder side is keyed by the folder's UniqueId together
        /// with its PID.
        /// </summary>
        public void SaveArcWebFolders(IEnumerable<ArcFolder> arcFolders, ArcWeb arcWeb)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        foreach (var arcFolder in arcFolders)
                        {
                            var arcWebFolder = new ArcWebFolderCollection
                            {
                                WebPId = arcWeb.PID,
                                WebId = arcWeb.Id,
                                FolderPId = arcFolder.PID,
                                FolderId = arcFolder.UniqueId
                            };
                            db.WebContext.ArcWebFolders.Add(arcWebFolder);
                        }
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        #endregion

        #region SaveArcGroup
        /// <summary>
        /// Group links carry only the group's Id on the group side, with no PID and no OrderN, next
        /// to the web's PID and Id.
        /// </summary>
        public void SaveArcWebGroups(IEnumerable<ArcGroup> arcGroups, ArcWeb arcWeb)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        foreach (var arcGroup in arcGroups)
                        {
                            var webGroup = new ArcWebGroupCollection()
                            {
                                WebPId = arcWeb.PID,
                                WebId = arcWeb.Id,
                                GroupId = arcGroup.Id
                            };
                            db.WebContext.ArcWebGroups.Add(webGroup);
                        }
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Stores group definitions in the metadata part of the list's database; the web-to-group
        /// links are written separately by SaveArcWebGroups.
        /// </summary>
        public void SaveArcGroups(IEnumerable<ArcGroup> arcGroups, Guid listId)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        db.MetaDataContext.ArcGroups.AddRange(arcGroups);
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        #endregion

        #region SaveArcUser
        /// <summary>
        /// Stores user definitions in the list's metadata context with one AddRange and one
        /// SaveChanges.
        /// </summary>
        public void SaveArcUsers(IEnumerable<ArcUser> arcUsers, Guid listId)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        db.MetaDataContext.ArcUsers.AddRange(arcUsers);
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Like the group links, user links hold only the user's Id plus the web's PID and Id, with
        /// no ordering column.
        /// </summary>
        public void SaveArcWebUsers(IEnumerable<ArcUser> arcUsers, ArcWeb arcWeb)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        foreach (var arcUser in arcUsers)
                        {
                            var webUser = new ArcWebUserCollection
                            {
                                WebPId = arcWeb.PID,
                                WebId = arcWeb.Id,
                                UserId = arcUser.Id
                            };
                            db.WebContext.ArcWebUsers.Add(webUser);
                        }
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        #endregion

        #region SaveArcWebRoleDefinition
        /// <summary>
        /// Adds role definitions as they are, without building link rows, so each one must already
        /// carry whatever web keys it needs.
        /// </summary>
        public void SaveWebRoleDefinitions(IEnumerable<ArcWebRoleDefinition> arcWebRoleDefinitions)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcWebRoleDefinitions.AddRange(arcWebRoleDefinitions);
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        #endregion

        #region SaveArcListItem
        /// <summary>
        /// Splits each incoming item into two rows and bulk-inserts both into the list's database.
        /// arcListItems and listItemsInDb are walked in step by position: the j-th incoming item
        /// fills the j-th ArcListItem. listItemsInDb therefore needs at least as many elements as
        /// arcListItems, or ElementAt throws ArgumentOutOfRangeException. The incoming items'
        /// FieldValues are moved into ArcListItemData rows and set to null on the source objects,
        /// so callers can't read them afterwards.
        /// </summary>
        public void SaveArcListItemSettingsADO(IArcList arcList, IEnumerable<IArcListItem> arcListItems, IEnumerable<ArcListItem> listItemsInDb)
        {
            Pellara.Office365.Log.LogFactory.LogInstance.WriteProg("Start SaveArcListItemSettings");
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(arcList.Id))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        // The capacity is only a size hint taken from listItemsInDb; the list
                        // grows if there are more incoming items.
                        var itemDatas = new List<ArcListItemData>(listItemsInDb.Count());

                        int j = 0;
                        foreach (var item in arcListItems)
                        {
                            // split FieldValues from arcListItem as itemdata
                            var itemData = new ArcListItemData()
                            {
                                ListPId = arcList.PID,
                                ListId = arcList.Id,
                                ListItemId = item.Id,
                                FieldValues = ((IArcListItemEx)item).FieldValues
                            };
                            // The row holds the same FieldValues reference that the next step
                            // nulls on the item, so the values survive in the data row only.
                            itemDatas.Add(itemData);
                            ((IArcListItemEx)item).FieldValues = null;

                            // FileUrl and FileDirUrl are what UpdateListItemFolderId later matches
                            // to set FolderPId, so they must be filled here. ElementAt uses the
                            // indexer when the sequence is an IList and otherwise enumerates from
                            // the start on every call.
                            listItemsInDb.ElementAt(j).FileUrl = ((IArcListItemEx)item).RelativeUrl;
                            listItemsInDb.ElementAt(j).FileDirUrl = ((IArcListItemEx)item).RelativeDirUrl;
                            // j advances once per incoming item, which keeps the two sequences
                            // aligned.
                            j++;
                        }

                        // BatchInsert works on the raw connection of the list context, so these
                        // rows are written without the entity sets and no SaveChanges call
                        // follows.
                        SQLiteConnection sqliteConn = db.ListContext.Database.Connection as SQLiteConnection;

                        // save file values firstly
                        TableInformationForSqlite.BatchInsert(sqliteConn, "ArcListItemData", arcList.Id, itemDatas);

                        // then save meta for listitem secondly
                        TableInformationForSqlite.BatchInsert(sqliteConn, "ArcListItem", arcList.Id, listItemsInDb);

                        // Set only after both batch inserts return; a failure in either one leaves
                        // it unset and is rethrown.
                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
            // Logged only when the using blocks finish without an exception, so a Start entry with
            // no End entry marks a failed save.
            Pellara.Office365.Log.LogFactory.LogInstance.WriteProg("End SaveArcListItemSettings");
        }

        /// <summary>
        /// Public entry point that forwards unchanged to the batch-insert implementation.
        /// </summary>
        public void SaveArcListItemSettings(IArcList arcList, IEnumerable<IArcListItem> arcListItems, IEnumerable<ArcListItem> listItemsInDb)
        {
            SaveArcListItemSettingsADO(arcList, arcListItems, listItemsInDb);
        }
        #endregion

        #region SaveArcListField
        /// <summary>
        /// Links a list to its fields in the list's own database. OrderN numbers the fields from 0
        /// in input order, so the stored order follows the caller's sequence.
        /// </summary>
        public void SaveArcListFields(IEnumerable<ArcField> arcFields, ArcList arcList)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(arcList.Id))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        int i = 0;
                        foreach (var arcField in arcFields)
                        {
                            var arcListField = new ArcListFieldCollection()
                            {
                                FieldPId = arcField.PID,
                                FieldId = arcField.Id,
                                ListPId = arcList.PID,
                                ListId = arcList.Id,
                                OrderN = i++
                            };
                            db.ListContext.ArcListFields.Add(arcListField);
                        }
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region SaveArcListView
        /// <summary>
        /// Links a list to views that are already stored. Each row takes the view's Id and PID from
        /// viewsInDb, so those views must have been saved first for the PIDs to mean anything.
        /// </summary>
        public void SaveArcListView(IEnumerable<ArcView> viewsInDb, ArcList arcList)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(arcList.Id))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        int i = 0;
                        foreach (var arcView in viewsInDb)
                        {
                            var arcListView = new ArcListViewCollection()
                            {
                                ViewId = arcView.Id,
                                ViewPId = arcView.PID,
                                ListPId = arcList.PID,
                                ListId = arcList.Id,
                                OrderN = i++
                            };
                            db.ListContext.ArcListViews.Add(arcListView);
                        }
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region SaveArcList
        /// <summary>
        /// List rows go to the web database through the fixed ListIdForWeb key, while the list's
        /// own fields, views and items go to its per-list database.
        /// </summary>
        public void SaveArcList(ArcList arcList)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcLists.Add(arcList);
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region SaveArcListContentType
        /// <summary>
        /// Same pattern as the web content-type links, but the rows go into the list's database and
        /// carry the list's PID and Id.
        /// </summary>
        public void SaveArcListContentType(IEnumerable<ArcContentType> arcContentTypes, ArcList arcList)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(arcList.Id))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        int i = 0;
                        foreach (var arcContentType in arcContentTypes)
                        {
                            var arcListContentType = new ArcListContentTypeCollection()
                            {
                                ListPId = arcList.PID,
                                ListId = arcList.Id,
                                ContentTypePId = arcContentType.PID,
                                ContentTypeId = arcContentType.ContentTypeId,
                                OrderN = i++
                            };
                            db.ListContext.ArcListContentTypes.Add(arcListContentType);
                        }
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region SaveMetaDatas
        /// <summary>
        /// Picks a saver from TMetaData, testing ArcField, ArcContentType, ArcView, ArcFolder,
        /// ArcGroup and ArcUser in that order; the first type that TMetaData equals or derives from
        /// wins. For example, TMetaData = ArcView goes to SaveArcViews. Any other type throws
        /// NotSupportedException.
        /// </summary>
        public void SaveMetadatas<TMetaData>(IEnumerable<TMetaData> metaDatas, Guid listId)
        {
            if (typeof(ArcField).IsAssignableFrom(typeof(TMetaData)))
            {
                // IEnumerable<T> is covariant, so a sequence of a type derived from ArcField
                // converts to IEnumerable<ArcField> here without copying.
                SaveArcFields(metaDatas as IEnumerable<ArcField>, listId);
            }
            else if (typeof(ArcContentType).IsAssignableFrom(typeof(TMetaData)))
            {
                SaveArcContentType(metaDatas as IEnumerable<ArcContentType>, listId);
            }
            else if (typeof(ArcView).IsAssignableFrom(typeof(TMetaData)))
            {
                SaveArcViews(metaDatas as IEnumerable<ArcView>, listId);
            }
            else if (typeof(ArcFolder).IsAssignableFrom(typeof(TMetaData)))
            {
                SaveArcFolders(metaDatas as IEnumerable<ArcFolder>, listId);
            }
            else if (typeof(ArcGroup).IsAssignableFrom(typeof(TMetaData)))
            {
                SaveArcGroups(metaDatas as IEnumerable<ArcGroup>, listId);
            }
            else if (typeof(ArcUser).IsAssignableFrom(typeof(TMetaData)))
            {
                SaveArcUsers(metaDatas as IEnumerable<ArcUser>, listId);
            }
            else
                throw new NotSupportedException();
        }

        /// <summary>
        /// Dispatches on two type parameters: first the owner type, then the metadata type. A web
        /// owner supports fields, content types, folders, users and groups. A list owner supports
        /// fields, content types and views. Every other pairing, including views for a web or
        /// folders for a list, throws NotSupportedException.
        /// </summary>
        public void SaveMetaDatasForClientObject<TMetaDataInDb, TClientObjectInDb>(IEnumerable<TMetaDataInDb> metaDatas, TClientObjectInDb clientObjects)
        {
            // The owner check comes first, so an unsupported owner type throws before its metadata
            // type is looked at.
            if (typeof(ArcWeb).IsAssignableFrom(typeof(TClientObjectInDb)))
            {
                if (typeof(ArcField).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcWebFields(metaDatas as IEnumerable<ArcField>, clientObjects as ArcWeb);
                }
                else if (typeof(ArcContentType).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcWebContentType(metaDatas as IEnumerable<ArcContentType>, clientObjects as ArcWeb);
                }
                else if (typeof(ArcFolder).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcWebFolders(metaDatas as IEnumerable<ArcFolder>, clientObjects as ArcWeb);
                }
                else if (typeof(ArcUser).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcWebUsers(metaDatas as IEnumerable<ArcUser>, clientObjects as ArcWeb);
                }
                else if (typeof(ArcGroup).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcWebGroups(metaDatas as IEnumerable<ArcGroup>, clientObjects as ArcWeb);
                }
                else
                    throw new NotSupportedException();
            }
            else if (typeof(ArcList).IsAssignableFrom(typeof(TClientObjectInDb)))
            {
                if (typeof(ArcField).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcListFields(metaDatas as IEnumerable<ArcField>, clientObjects as ArcList);
                }
                else if (typeof(ArcContentType).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcListContentType(metaDatas as IEnumerable<ArcContentType>, clientObjects as ArcList);
                }
                else if (typeof(ArcView).IsAssignableFrom(typeof(TMetaDataInDb)))
                {
                    SaveArcListView(metaDatas as IEnumerable<ArcView>, clientObjects as ArcList);
                }
                else
                    throw new NotSupportedException();
            }
            else
                throw new NotSupportedException();
        }
        #endregion

        #region SaveIncrementFailed
        /// <summary>
        /// Records a site-level failure marker in the root site database, at most one per WebId. A
        /// null currentWeb is recorded as Guid.Empty with PID 0, so all failures without a web
        /// share one marker. An existing marker is left unchanged.
        /// </summary>
        public void SaveOrUpdateSiteFailed(UriEx site, IArcWeb currentWeb)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForSite(SharePointDbContextPool.Instance.RootSiteId))
            {
                using (var tx = db.UsingTransaction())
                {
                    var webId = currentWeb == null ? Guid.Empty : currentWeb.Id;
                    // The existence check and the insert run in the same transaction scope, so a
                    // repeated call for the same web adds nothing.
                    if (!db.SiteContext.ArcWebFailed.Any(m => m.WebId == webId))
                    {
                        db.SiteContext.ArcWebFailed.Add(new ArcWebIncomplete()
                        {
                            WebId = webId,
                            WebPId = currentWeb == null ? 0 : currentWeb.PID,
                            SiteUrl = site,
                        });
                        db.SaveChanges(true);
                    }
                    // Set whether or not a row was added, so a duplicate still counts as success.
                    tx.IsSuccess = true;
                }
            }
        }

        /// <summary>
        /// Adds at most one marker per ListId to the web database and then deletes the list's
        /// stored metadata. The marker is written and the web context released before the deletion
        /// starts.
        /// </summary>
        public void SaveOrUpdateListFailed(IArcWeb web, IArcList list)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        var failedList = db.WebContext.ArcListFailed
                            .Where(m => m.ListId == list.Id)
                            .FirstOrDefault();

                        // A marker that already exists is neither updated nor duplicated, but the
                        // deletion below still runs on every call.
                        if (failedList == null)
                        {
                            var newFailedItem = new ArcListIncomplete()
                            {
                                ListId = list.Id,
                                ListPId = list.PID,
                                WebId = web.Id,
                            };
                            db.WebContext.ArcListFailed.Add(newFailedItem);
                            db.SaveChanges(true);
                        }
                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }

            // Logged before the deletion so the log names the list being removed even if
            // DeleteListMetaData throws.
            Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo("Delete incompleted list", "list [{0}][{1}] of web [{2}]", list.Id, list.Title, web.Url);
            var db1 = new DataAccessForIncrement();
            db1.DeleteListMetaData(list.Id, list.PID, true);
        }

        /// <summary>
        /// Records at most one marker per list item, keyed by ListId and ListItemId, in the list's
        /// own database, and then deletes that item through DataAccessForIncrement.
        /// </summary>
        public void SaveOrUpdateListItemFailed(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(parentList.Id))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        // The marker object is built before the lookup but is added only when no
                        // matching marker exists.
                        var itemFailed = new ArcListItemIncomplete()
                        {
                            ListId = parentList.Id,
                            WebId = parentWeb.Id,
                            ListPId = parentList.PID,
                            ListItemId = listItem.Id
                        };
                        var failedItem = db.ListContext.ArcListItemFailed
                            .Where(m => m.ListId == parentList.Id && m.ListItemId == listItem.Id)
                            .FirstOrDefault();

                        if (failedItem == null)
                        {
                            db.ListContext.ArcListItemFailed.Add(itemFailed);
                            db.SaveChanges(true);
                        }
                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }

            Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo("Delete incompleted list item", "item [{0}] of list [{1}] of web [{2}]", listItem.Id, parentList.Title, parentWeb.Url);
            var db1 = new DataAccessForIncrement();
            db1.DeleteListItem(parentList.Id, parentList.PID, listItem.Id);
        }

        /// <summary>
        /// Records a failed file version in the web database and then deletes the whole list item,
        /// not just that version. No existence check is made here, unlike the list and item
        /// variants, so each call adds a new row.
        /// </summary>
        public void SaveOrUpdateListItemFileFailed(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, Guid fileId, int versionId)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        // FileUrl is read through the IArcListItemEx cast, so listItem must
                        // implement that interface or the cast throws InvalidCastException.
                        var itemFailed = new ArcFileIncomplete()
                        {
                            ListId = parentList.Id,
                            WebId = parentWeb.Id,
                            ListPId = parentList.PID,
                            ListItemId = listItem.Id,
                            FileId = fileId,
                            VersionId = versionId,
                            FileUrl = ((IArcListItemEx)listItem).RelativeUrl
                        };
                        db.WebContext.ArcFileIncomplete.Add(itemFailed);
                        db.SaveChanges();
                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }

            Pellara.Office365.Log.LogFactory.LogInstance.WriteInfo("Delete incompleted list item", "item [{0}] of list [{1}] of web [{2}]", listItem.Id, parentList.Title, parentWeb.Url);
            var db1 = new DataAccessForIncrement();
            db1.DeleteListItem(parentList.Id, parentList.PID, listItem.Id);
        }
        #endregion

        #region SaveArcFieldLinks
        /// <summary>
        /// Stores a content type's field links in the list's metadata context. Each row copies the
        /// link's display settings and carries the content type's ContentTypeId and PID. OrderN
        /// numbers the links from 0 in list order.
        /// </summary>
        public void SaveArcContentTypeFieldLinks(ArcContentType contentTypeInDb, List<ArcFieldLink> fieldLinks, Guid listId)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContext(listId))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        int i = 0;
                        foreach (var fieldLink in fieldLinks)
                        {
                            var contentTypeFieldLink = new ArcContentTypeFieldLinkCollection()
                            {
                                ContentTypeId = contentTypeInDb.ContentTypeId,
                                ContentTypePId = contentTypeInDb.PID,
                                DisplayName = fieldLink.DisplayName,
                                Hidden = fieldLink.Hidden,
                                Id = fieldLink.Id,
                                Name = fieldLink.Name,
                                OrderN = i++,
                                ReadOnly = fieldLink.ReadOnly,
                                Required = fieldLink.Required,
                                ShowInDisplayForm = fieldLink.ShowInDisplayForm,
                            };

                            db.MetaDataContext.ArcContentTypeFieldLinks.Add(contentTypeFieldLink);
                        }
                        db.SaveChanges();

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region ArcWebChangeToken
        /// <summary>
        /// Adds a change-token row to the web database as it is; nothing checks for an existing
        /// token for the same web.
        /// </summary>
        public void SaveArcWebChangeToken(ArcWebChangeToken changeToken)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        db.WebContext.ArcWebChanges.Add(changeToken);
                        db.SaveChanges();
                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the stored value of the first change token that belongs to the web found at
        /// rootSiteUrl. If the web isn't found, or it has no token row, nothing is written, but the
        /// transaction is still marked successful.
        /// </summary>
        public void UpdateWebChangeToken(UriEx rootSiteUrl, string changeToken)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForWeb(SharePointDbContextPool.ListIdForWeb))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        string siteUrl = rootSiteUrl.ToString();
                        // The web is looked up through a separate DataAccessForIncrement instance,
                        // not through this context, and its PID is then used to match the token
                        // row.
                        var web = new DataAccessForIncrement().QueryWeb(rootSiteUrl);
                        if (web != null)
                        {
                            var changtoken = db.WebContext.ArcWebChanges.Where(m => m.WebPId == web.PID).FirstOrDefault();
                            if (changtoken != null)
                            {
                                changtoken.StringValue = changeToken;
                                // Only the tracked StringValue changes, so SaveChanges issues an
                                // update for the existing row.
                                db.SaveChanges();
                            }
                        }
                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }
        #endregion

        #region Backup exceptions

        public void DeleteIncompletedItems()
        {
            var db = new DataAccessForIncrement();

            var failedWebs = db.QueryWebIncompleted();

            var failedLists = db.QueryListIncompleted();
        }

        #endregion
    
        #region SaveArcFiles
        /// <summary>
        /// Writes files and then their versions in two bulk inserts into the list's database. files
        /// and allFileVersion are keyed by the same int keys as itemIdToListItem, and each file key
        /// must exist there or the indexer throws KeyNotFoundException. For example, files {5: f}
        /// with allFileVersion {5: {1: v1, 2: v2}} gives one ArcFile row and two ArcFileVersion
        /// rows, each with FilePId = f.PID, FileId = f.UniqueId and ListItemId =
        /// itemIdToListItem[5].Id.
        /// </summary>
        private void SaveArcFilesEx(IArcWeb parentWeb, IArcList parentList, Dictionary<int, ArcListItem> itemIdToListItem, Dictionary<int, ArcFile> files, Dictionary<int, Dictionary<int, ArcFileVersion>> allFileVersion)
        {
            Pellara.Office365.Log.LogFactory.LogInstance.WriteProg("Start SaveArcFiles Save");
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(parentList.Id))
            {
                using (var tx = db.UsingTransaction())
                {
                    List<ArcFile> arcFiles = new List<ArcFile>(files.Count);
                    // files.Count * 2 is only a starting capacity; a file may have any number of
                    // versions.
                    List<ArcFileVersion> arcFileVersions = new List<ArcFileVersion>(files.Count * 2);

                    try
                    {
                        foreach (var kv in files)
                        {
                            var file = kv.Value;
                            var listItem = itemIdToListItem[kv.Key];
                            // Files are stamped with the owning item's Id and the list's PID
                            // before the insert, so the stored rows point at their list item.
                            file.ListItemId = listItem.Id;
                            file.ListPId = parentList.PID;
                            arcFiles.Add(file);
                        }

                        SQLiteConnection sqliteConn = db.ListContext.Database.Connection as SQLiteConnection;
                        // InitIncrementPID runs before the ArcFile insert, and the version loop
                        // then reads file.PID, so the versions rely on the PIDs the files hold
                        // after this insert.
                        TableInformationForSqlite.InitIncrementPID(db);
                        TableInformationForSqlite.BatchInsert(sqliteConn, "ArcFile", parentList.Id, arcFiles);

                        foreach (var kv in files)
                        {
                            Dictionary<int, ArcFileVersion> fileVersions;
                            // Files with no entry in allFileVersion produce no version rows.
                            if (allFileVersion.TryGetValue(kv.Key, out fileVersions))
                            {
                                foreach (var versionKv in fileVersions)
                                {
                                    var fileVersion = versionKv.Value;
                                    var file = kv.Value;
                                    var listItem = itemIdToListItem[kv.Key];

                                    fileVersion.FilePId = file.PID;
                                    fileVersion.ListId = parentList.Id;
                                    fileVersion.ListPId = parentList.PID;
                                    fileVersion.FileId = file.UniqueId;
                                    fileVersion.ListItemId = listItem.Id;

                                    arcFileVersions.Add(fileVersion);
                                }
                            }
                        }

                        // Versions are inserted only after all files, so every FilePId they copy
                        // comes from a file that has already been written.
                        TableInformationForSqlite.BatchInsert(sqliteConn, "ArcFileVersion", parentList.Id, arcFileVersions);

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
            // Logged only on success; an exception skips it, as in SaveArcListItemSettingsADO.
            Pellara.Office365.Log.LogFactory.LogInstance.WriteProg("End SaveArcFiles Save");        
        }

        public void SaveArcFiles(IArcWeb parentWeb, IArcList parentList, Dictionary<int, ArcListItem> itemIdToListItem, Dictionary<int, ArcFile> files, Dictionary<int, Dictionary<int, ArcFileVersion>> allFileVersion)
        {
            SaveArcFilesEx(parentWeb, parentList, itemIdToListItem, files, allFileVersion);
        }
        #endregion

        #region SaveArcAttachments
        /// <summary>
        /// Flattens the per-item attachment lists into one bulk insert, stamping each attachment
        /// with the list's PID and its item's Id. Every key in attachments must exist in
        /// itemIdToListItem, or KeyNotFoundException is thrown before anything is inserted.
        /// </summary>
        public void SaveArcAttachmentsADO(IArcList parentList, Dictionary<int, ArcListItem> itemIdToListItem, Dictionary<int, List<ArcAttachment>> attachments)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(parentList.Id))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        // Twice the item count is a capacity hint only; items may have any number
                        // of attachments.
                        List<ArcAttachment> arcAttachments = new List<ArcAttachment>(attachments.Count * 2);

                        foreach (var kv in attachments)
                        {
                            var listItem = itemIdToListItem[kv.Key];
                            foreach (ArcAttachment arcAttachment in kv.Value)
                            {
                                arcAttachment.ListPId = parentList.PID;
                                arcAttachment.ListItemId = listItem.Id;
                                arcAttachments.Add(arcAttachment);
                            }
                        }

                        SQLiteConnection sqliteConn = db.ListContext.Database.Connection as SQLiteConnection;
                        // A single BatchInsert covers all items, so attachments for different
                        // items are written together.
                        TableInformationForSqlite.BatchInsert(sqliteConn, "ArcAttachment", parentList.Id, arcAttachments);

                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Public entry point that forwards unchanged to the batch-insert implementation.
        /// </summary>
        public void SaveArcAttachments(IArcList parentList, Dictionary<int, ArcListItem> itemIdToListItem, Dictionary<int, List<ArcAttachment>> attachments)
        {
            SaveArcAttachmentsADO(parentList, itemIdToListItem, attachments);
        }
        #endregion

        /// <summary>
        /// Adds one ArcFileVersionData per version of a single list item. The FileId comes from the
        /// item through IArcListItemEx, while the VersionId and FieldValues come from each version,
        /// so every row for the call shares one file.
        /// </summary>
        public void SaveArcVersionListItems(IEnumerable<IArcVersionListItem> versionListItems, IArcWeb parentWeb, IArcList parentList, IArcListItem listItem)
        {
            using (var db = SharePointDbContextPool.Instance.GetDbContextForList(parentList.Id))
            {
                using (var tx = db.UsingTransaction())
                {
                    try
                    {
                        foreach (var vLitem in versionListItems)
                        {
                            var versionData = new ArcFileVersionData()
                            {
                                ListPId = parentList.PID,
                                ListId = parentList.Id,
                                ListItemId = listItem.Id,
                                FileId = ((IArcListItemEx)listItem).FileId,
                                VersionId = vLitem.Version.VersionId,
                                FieldValues = vLitem.FieldValues
                            };
                            db.ListContext.ArcFileVersionDatas.Add(versionData);
                        }
                        tx.IsSuccess = true;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Sets FolderPId for list items whose FolderPId is still 0 by matching each item's
        /// FileDirUrl to another item's FileUrl, the values filled in SaveArcListItemSettingsADO.
        /// For example, an item with FileDirUrl "/Docs/A" and a folder item with FileUrl "/Docs/A"
        /// and Id 7 gets FolderPId 7. Items with no match are set to 0, so a later run revisits
        /// them.
        /// </summary>
        public void UpdateListItemFolderId(IArcList parentList)
        {
            try
            {
                using (var db = SharePointDbContextPool.Instance.GetDbContextForList(parentList.Id))
                {
                    using (var tx = db.UsingTransaction())
                    {
                        // The WHERE clause limits the update to rows still at 0, so parents that
                        // are already assigned are never overwritten. When several rows share a
                        // FileUrl, the scalar subquery takes the first one SQLite returns.
                        string sql = "update ArcListItem set FolderPId = ( case when ArcListItem.FileDirUrl not in (select tt.FileUrl from arclistitem tt ) Then 0 ELSE (select t.Id from ArcListItem t where ArcListItem.FileDirUrl = t.FileUrl) end) where FolderPId == 0 ";
                        int count = db.ListContext.Database.ExecuteSqlCommand(sql);

                        db.SaveChanges();
                        tx.IsSuccess = true;
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }
    }
}
