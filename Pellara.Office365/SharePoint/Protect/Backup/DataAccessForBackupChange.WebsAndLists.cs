/*
 * Writes backup changes for SharePoint lists and webs into the backup database. Each list-level
 * method opens the context for one list, reads every stored row of one table inside Execute, and
 * passes the stored and incoming rows to UpdateAddDelete with that table's name and row type.
 * DdlWebs opens the root site's context. It sorts incoming webs by Id into insert or update
 * batches for both the web table and the web-disk table. It then writes site, property and group
 * rows, and finally maintains the incomplete-web table. The Check helpers do the sorting against
 * dictionaries built from the stored rows.
 */
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Db.DbModel.Site;
using System;
using System.Collections.Generic;
using System.Linq;
using DbUtil = Pellara.Office365.Exchange.DbUtil;

namespace Pellara.Office365.SharePoint.Protect
{
    namespace Backup
    {
        public partial class DataAccessForBackupChange
        {
            #region Lists


            /// <summary>
            /// Stores a list's field definitions. The stored rows are read through the same context
            /// and transaction t that UpdateAddDelete then uses, so the read and the writes fall in
            /// one Execute call and, when a transaction is passed in, in the caller's transaction.
            /// </summary>
            internal void UpdateOrAddListFields(DbModel.ArcList clientObject, IEnumerable<DbModel.ArcField> fields, IDisposalUtil transaction = null)
            {
                // The context is taken from the pool by list Id. The using block disposes it once
                // Execute returns, whether or not a caller transaction was given.
                using (var dbCtx = SharePointDbContextPool.Instance.GetDbContextForList(clientObject.Id))
                {

                    Execute(dbCtx, (c, t) =>
                    {
                        var old = Query(c, (cc, tt) =>
                        {
                            // ToList materializes the whole table, so UpdateAddDelete works on a
                            // snapshot taken before any of its own writes.
                            return cc.ListContext.ArcFields.Select(m => m).ToList();
                        }, t);

                        UpdateAddDelete(c, old, fields, DbUtil.SharePointTableInformation.ArcFieldTableName, DbUtil.SharePointTableInformation.DbName, typeof(DbModel.ArcField), t);
                    }, transaction);
                }
            }


            /// <summary>
            /// Same read-then-UpdateAddDelete pattern as UpdateOrAddListFields, applied to the
            /// list's content types table.
            /// </summary>
            internal void DdlContentTypes(DbModel.ArcList clientObject, IEnumerable<DbModel.ArcContentType> contentTypes, IDisposalUtil transaction = null)
            {
                using (var dbCtx = SharePointDbContextPool.Instance.GetDbContextForList(clientObject.Id))
                {

                    Execute(dbCtx, (c, t) =>
                    {
                        var old = Query(c, (cc, tt) =>
                        {
                            return cc.ListContext.ArcContentTypes.Select(m => m).ToList();
                        }, t);

                        UpdateAddDelete(c, old, contentTypes, DbUtil.SharePointTableInformation.ArcContentTypeTableName, DbUtil.SharePointTableInformation.DbName, typeof(DbModel.ArcContentType), t);
                    }, transaction);
                }
            }

            /// <summary>
            /// Same pattern again, for the list's content-type field links. Only this method takes
            /// a List rather than an IEnumerable for its incoming rows.
            /// </summary>
            internal void DdlListContentTypeFieldLink(DbModel.ArcList clientObject, List<DbModel.ArcContentTypeFieldLinkCollection> contentTypeFieldLink, IDisposalUtil transaction = null)
            {
                using (var dbCtx = SharePointDbContextPool.Instance.GetDbContextForList(clientObject.Id))
                {

                    Execute(dbCtx, (c, t) =>
                    {
                        var old = Query(c, (cc, tt) =>
                        {
                            return cc.ListContext.ArcContentTypeFieldLinks.Select(m => m).ToList();
                        }, t);

                        UpdateAddDelete(c, old, contentTypeFieldLink, DbUtil.SharePointTableInformation.ArcContentTypeFieldLinkCollectionTableName, DbUtil.SharePointTableInformation.DbName, typeof(DbModel.ArcContentTypeFieldLinkCollection), t);
                    }, transaction);
                }
            }

            /// <summary>
            /// Same pattern, for the list's views table.
            /// </summary>
            internal void UpdateOrAddListViews(DbModel.ArcList clientObject, IEnumerable<DbModel.ArcView> views, IDisposalUtil transaction = null)
            {
                using (var dbCtx = SharePointDbContextPool.Instance.GetDbContextForList(clientObject.Id))
                {

                    Execute(dbCtx, (c, t) =>
                    {
                        var old = Query(c, (cc, tt) =>
                        {
                            return cc.ListContext.ArcViews.Select(m => m).ToList();
                        }, t);

                        UpdateAddDelete(c, old, views, DbUtil.SharePointTableInformation.ArcViewTableName, DbUtil.SharePointTableInformation.DbName, typeof(DbModel.ArcView), t);
                    }, transaction);
                }
            }

            #region Helper for base
            /// <summary>
            /// Sorts one web into the disk-table batches by Id. If no disk row exists, it creates a
            /// new one stamped with the current local time, the web's PID and the given deleted
            /// flag, and queues it for insert. If a row exists, it modifies the dictionary's own
            /// instance in place and queues it for update. Because that instance is shared, a later
            /// call for the same Id overwrites IsDeleted, so the last call wins.
            /// </summary>
            private void CheckWebUpdateOrDeleteInDisk(Dictionary<Guid, DbModel.ArcWebDisk> dict, DbModel.ArcWeb web, bool isDelete, List<DbModel.ArcWebDisk> deleteWebInDiskForInsert, List<DbModel.ArcWebDisk> deleteWebInDiskForUpdate)
            {
                DbModel.ArcWebDisk arcWebDisk = null;
                if (!dict.TryGetValue(web.Id, out arcWebDisk))
                {
                    arcWebDisk = new DbModel.ArcWebDisk()
                    {
                        Id = web.Id,
                        IsDeleted = isDelete,
                        ModifiedTime = DateTime.Now,
                        PID = web.PID,
                    };
                    deleteWebInDiskForInsert.Add(arcWebDisk);
                }
                else
                {
                    arcWebDisk.ModifiedTime = DateTime.Now;
                    arcWebDisk.PID = web.PID;
                    arcWebDisk.IsDeleted = isDelete;
                    deleteWebInDiskForUpdate.Add(arcWebDisk);
                }

            }

            /// <summary>
            /// A web whose Id is already stored gets the stored row's database key copied onto it
            /// through SetDbKeyByOldObj, so the batch update targets that row. Any other web is
            /// queued for insert.
            /// </summary>
            private void CheckWebUpdateOrInsert(Dictionary<Guid, DbModel.ArcWeb> webDict, DbModel.ArcWeb web, List<DbModel.ArcWeb> addWebsForDb, List<DbModel.ArcWeb> updateWebsForDb)
            {
                DbModel.ArcWeb oldWeb;
                if (webDict.TryGetValue(web.Id, out oldWeb))
                {
                    web.SetDbKeyByOldObj(oldWeb);
                    updateWebsForDb.Add(web);
                }
                else
                {
                    addWebsForDb.Add(web);
                }
            }
            #endregion
            /// <summary>
            /// Applies one round of web changes together with site-level data. Deleted webs touch
            /// only the web-disk table. Added and updated webs are written to both the web table
            /// and the web-disk table. isFull chooses between inserting and updating the site,
            /// property and group rows.
            /// </summary>
            internal void DdlWebs(IEnumerable<DbModel.ArcWeb> addArcWebs, IEnumerable<UpdateObj<DbModel.ArcWeb>> updateArcWebs, IEnumerable<DbModel.ArcWeb> deleteWebs, List<DbModel.ArcWebIncomplete> failedWebsCurrent, string newChangeToken, Db.DbModel.Site.ArcSiteInfo site, ArcSiteProperties siteProps, ArcO365GroupInfo arcGroupInfo, bool isFull, IDisposalUtil transaction = null)
            {
                // All webs are stored in the context of the root site, chosen by _rootSiteId, not
                // in the context for the site argument.
                using (var dbCtx = SharePointDbContextPool.Instance.GetDbContextForSite(_rootSiteId))
                {

                    Execute(dbCtx, (c, t) =>
                    {
                        // A null collection counts as zero. Count() enumerates each collection
                        // once here, and the loops below enumerate it again.
                        var addCount = addArcWebs == null ? 0 : addArcWebs.Count();
                        var updateCount = updateArcWebs == null ? 0 : updateArcWebs.Count();
                        var deleteCount = deleteWebs == null ? 0 : deleteWebs.Count();

                        var totalWebCount = addCount + updateCount + deleteCount;
                        // Serves as the capacity of the update list, because both updates and adds
                        // can end up there.
                        var needInDbCount = addCount + updateCount;

                        // With no web changes the table reads and web writes are skipped, but the
                        // site, failure and incomplete-web steps below still run.
                        if (totalWebCount > 0)
                        {
                            // Both stored tables are read before any write, so every
                            // classification below sees the state from before this call.
                            var webList = c.Context.Database.Query<DbModel.ArcWeb>(DbUtil.SharePointTableInformation.ArcWebTableName, DbUtil.SharePointTableInformation.DbName, null, null, new List<string>() { "PID", "Id" });
                            var webListForDisk = c.Context.Database.Query<DbModel.ArcWebDisk>(DbUtil.SharePointTableInformation.ArcWebDiskTableName, DbUtil.SharePointTableInformation.DbName, null, null, new List<string>() { "PID", "Id" });

                            var oldWebDict = webList.Dic_ConvertToDictionary(m => m.Id);
                            var oldWebInDiskDict = webListForDisk.Dic_ConvertToDictionary(m => m.Id);

                            var deleteWebInDiskForInsert = new List<DbModel.ArcWebDisk>(deleteCount);
                            var deleteWebInDiskForUpdate = new List<DbModel.ArcWebDisk>(deleteCount);
                            // Deletes are handled first and only mark disk rows with IsDeleted
                            // true. A web that also appears in the update or add list is then
                            // reset to false by the later call on the same disk instance.
                            if (deleteCount > 0)
                            {

                                foreach (var item in deleteWebs)
                                {
                                    CheckWebUpdateOrDeleteInDisk(oldWebInDiskDict, item, true, deleteWebInDiskForInsert, deleteWebInDiskForUpdate);
                                }
                            }


                            var addWebsForDb = new List<DbModel.ArcWeb>(addCount);
                            var updateWebsForDb = new List<DbModel.ArcWeb>(needInDbCount);
                            // Updates and adds pass through the same classifier. An update whose
                            // Id is not stored becomes an insert, and an add whose Id is already
                            // stored becomes an update keyed by the stored row.
                            if (updateCount > 0)
                            {
                                foreach (var item in updateArcWebs)
                                {
                                    CheckWebUpdateOrInsert(oldWebDict, item.NewData, addWebsForDb, updateWebsForDb);

                                    // Each web kept in the database gets its disk row marked as
                                    // not deleted, with its current PID.
                                    CheckWebUpdateOrDeleteInDisk(oldWebInDiskDict, item.NewData, false, deleteWebInDiskForInsert, deleteWebInDiskForUpdate);
                                }
                            }
                            if (addCount > 0)
                            {
                                foreach (var item in addArcWebs)
                                {
                                    CheckWebUpdateOrInsert(oldWebDict, item, addWebsForDb, updateWebsForDb);

                                    CheckWebUpdateOrDeleteInDisk(oldWebInDiskDict, item, false, deleteWebInDiskForInsert, deleteWebInDiskForUpdate);
                                }
                            }

                            // Web-table updates are written before inserts, then disk-table
                            // updates, then disk-table inserts.
                            if (updateWebsForDb.Count > 0) DbUtil.TableInformationForSqlite.BatchUpdate(c.Context.Database, DbUtil.SharePointTableInformation.ArcWebTableName, DbUtil.SharePointTableInformation.DbName, updateWebsForDb);
                            if (addWebsForDb.Count > 0) DbUtil.TableInformationForSqlite.BatchInsert(c.Context.Database, DbUtil.SharePointTableInformation.ArcWebTableName, DbUtil.SharePointTableInformation.DbName, addWebsForDb);

                            if (deleteWebInDiskForUpdate.Count > 0) DbUtil.TableInformationForSqlite.BatchUpdate(c.Context.Database, DbUtil.SharePointTableInformation.ArcWebDiskTableName, DbUtil.SharePointTableInformation.DbName, deleteWebInDiskForUpdate);
                            if (deleteWebInDiskForInsert.Count > 0)
                            {
                                // Before insertion, each new disk row whose Id is also among the
                                // webs being written takes that web's PID. A row for a web that
                                // was only deleted keeps the PID from the deleted entry.
                                SetWebDiskPid(updateWebsForDb, addWebsForDb, deleteWebInDiskForInsert);
                                DbUtil.TableInformationForSqlite.BatchInsert(c.Context.Database, DbUtil.SharePointTableInformation.ArcWebDiskTableName, DbUtil.SharePointTableInformation.DbName, deleteWebInDiskForInsert);
                            }
                        }

                        if (isFull)
                        {
                            // A full run inserts the site row and, when present, the property and
                            // group rows, each as a one-element batch passed false as the extra
                            // argument.
                            DbUtil.TableInformationForSqlite.BatchInsert(c.Context.Database, DbUtil.SharePointTableInformation.ArcSiteInfoTableName, DbUtil.SharePointTableInformation.DbName, new List<Db.DbModel.Site.ArcSiteInfo>(1) { site }, false);//veryimportant, after web api;
                            if (siteProps != null) DbUtil.TableInformationForSqlite.BatchInsert(c.Context.Database, DbUtil.SharePointTableInformation.ArcSitePropsTableName, DbUtil.SharePointTableInformation.DbName, new List<Db.DbModel.Site.ArcSiteProperties>(1) { siteProps }, false);
                            if (arcGroupInfo != null) DbUtil.TableInformationForSqlite.BatchInsert(c.Context.Database, DbUtil.SharePointTableInformation.ArcO365GroupInfoTableName, DbUtil.SharePointTableInformation.DbName, new List<Db.DbModel.Site.ArcO365GroupInfo>(1) { arcGroupInfo }, false);
                        }
                        else
                        {
                            // An incremental run writes site data only when the token has changed.
                            // The caller's site object is given the new token before the update,
                            // so the caller sees it afterwards. Properties and group info are not
                            // updated when the token is unchanged.
                            if (site.ChangeToken != newChangeToken)
                            {
                                site.ChangeToken = newChangeToken;

                                DbUtil.TableInformationForSqlite.BatchUpdate(c.Context.Database, DbUtil.SharePointTableInformation.ArcSiteInfoTableName, DbUtil.SharePointTableInformation.DbName, new List<Db.DbModel.Site.ArcSiteInfo>(1) { site });
                                if (siteProps != null) DbUtil.TableInformationForSqlite.BatchUpdate(c.Context.Database, DbUtil.SharePointTableInformation.ArcSitePropsTableName, DbUtil.SharePointTableInformation.DbName, new List<Db.DbModel.Site.ArcSiteProperties>(1) { siteProps });
                                if (arcGroupInfo != null) DbUtil.TableInformationForSqlite.BatchUpdate(c.Context.Database, DbUtil.SharePointTableInformation.ArcO365GroupInfoTableName, DbUtil.SharePointTableInformation.DbName, new List<Db.DbModel.Site.ArcO365GroupInfo>(1) { arcGroupInfo });
                            }
                        }


                        // When _need2Continue is zero, every stored incomplete-web row is removed.
                        // Otherwise earlier rows stay and this run's failures are added to them.
                        // The delete must come before the insert below, or this run's failures
                        // would be removed too.
                        if (_need2Continue == 0)
                        {
                            DbUtil.TableInformationForSqlite.DeleteAll(c.Context.Database, DbUtil.SharePointTableInformation.ArcWebIncompleteTableName, DbUtil.SharePointTableInformation.DbName, typeof(DbModel.ArcWebIncomplete));
                        }

                        // A null or empty failure list writes nothing, so after a zero
                        // _need2Continue the incomplete-web table is left empty.
                        if (failedWebsCurrent != null && failedWebsCurrent.Count > 0)
                        {
                            DbUtil.TableInformationForSqlite.BatchInsert(c.Context.Database, DbUtil.SharePointTableInformation.ArcWebIncompleteTableName, DbUtil.SharePointTableInformation.DbName, failedWebsCurrent, false);
                        }
                    }, transaction);
                }
            }

            /// <summary>
            /// Builds one lookup by Id from the updated webs, then adds the inserted webs to it,
            /// and copies the matching web's PID onto each pending disk row. Disk rows with no
            /// matching web keep their PID. The two counts computed at the start are not used in
            /// the lookup.
            /// </summary>
            private void SetWebDiskPid(List<DbModel.ArcWeb> updateWebsForDb, List<DbModel.ArcWeb> addWebsForDb, List<DbModel.ArcWebDisk> webInDiskForInsert)
            {
                var updateCount = updateWebsForDb == null ? 0 : updateWebsForDb.Count();
                var addCount = addWebsForDb == null ? 0 : addWebsForDb.Count();
                var webDict = updateWebsForDb.Dic_ConvertToDictionary(m => m.Id);
                addWebsForDb.Dic_AddCollectionToDictionary(webDict, m => m.Id);
                foreach (var item in webInDiskForInsert)
                {
                    DbModel.ArcWeb web;
                    if (webDict.TryGetValue(item.Id, out web))
                    {
                        item.PID = web.PID;
                    }
                }
            }
            #endregion

            #region Helper for base
            /// <summary>
            /// List counterpart of CheckWebUpdateOrDeleteInDisk. A missing disk row is created with
            /// the current local time, the list's PID and the flag, and queued for insert. An
            /// existing row is modified in place and queued for update, so repeated calls for one
            /// Id leave the last flag.
            /// </summary>
            private void CheckListUpdateOrDeleteInDisk(Dictionary<Guid, DbModel.ArcListDisk> dict, DbModel.ArcList list, bool isDelete, List<DbModel.ArcListDisk> listInDiskForInsert, List<DbModel.ArcListDisk> listInDiskForUpdate)
            {
                DbModel.ArcListDisk arcListDisk = null;
                if (!dict.TryGetValue(list.Id, out arcListDisk))
                {
                    arcListDisk = new DbModel.ArcListDisk()
                    {
                        Id = list.Id,
                        IsDeleted = isDelete,
                        ModifiedTime = DateTime.Now,
                        PID = list.PID,
                    };
                    listInDiskForInsert.Add(arcListDisk);
                }
                else
                {
                    arcListDisk.ModifiedTime = DateTime.Now;
                    arcListDisk.PID = list.PID;
                    arcListDisk.IsDeleted = isDelete;
                    listInDiskForUpdate.Add(arcListDisk);
                }

            }

            /// <summary>
            /// List counterpart of CheckWebUpdateOrInsert. A stored Id gets the old row's database
            /// key through SetDbKeyByOldObj and goes to the update list; any other list goes to the
            /// insert list.
            /// </summary>
            private void CheckListUpdateOrInsert(Dictionary<Guid, DbModel.ArcList> listDict, DbModel.ArcList list, List<DbModel.ArcList> addListsForDb, List<DbModel.ArcList> updateListsForDb)
            {
                DbModel.ArcList oldList;
                if (listDict.TryGetValue(list.Id, out oldList))
                {
                    list.SetDbKeyByOldObj(oldList);
                    updateListsForDb.Add(list);
                }
                else
                {
                    addListsForDb.Add(list);
                }
            }
            #endregion
        }
    }
}
