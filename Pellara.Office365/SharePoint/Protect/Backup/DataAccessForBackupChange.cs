/*
 * Reads and rewrites the stored records of one SharePoint site collection. The site-level database
 * is chosen by the root site id, and each web's database by that web's Id. Every read or write
 * goes through Query or Execute, which open a transaction only when the caller passes none, so a
 * caller can chain several calls into one commit by handing its own transaction down. The Ddl
 * methods load the rows already stored for a web and pass old and new rows to UpdateAddDelete.
 * UpdateAddDelete matches them by server key and rewrites the table. Web parent links and
 * increment PID counters are fixed up by separate calls that open their own transactions.
 */
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Db.DbModel;
using Pellara.Office365.SharePoint.Db.DbModel.Site;
using Pellara.Office365.SharePoint.DbModel;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;


namespace Pellara.Office365.SharePoint.Protect.Backup
{
    public partial class DataAccessForBackupChange
    {
        private string _rootFolder;
        /// <summary>
        /// Key passed to the context pool to pick the site-level database; the per-web methods use
        /// the web's own Id instead.
        /// </summary>
        private Guid _rootSiteId;
        public int _need2Continue = 0;

        public DataAccessForBackupChange(string rootFolder, Guid rootSiteId)
        {
            _rootSiteId = rootSiteId;
            _rootFolder = rootFolder;
        }

        /// <summary>
        /// Runs doFunc inside a transaction. When none is given, one is opened on the context and
        /// marked IsSuccess only after doFunc returns, so an exception leaves it unmarked when the
        /// using block disposes it. When one is given, doFunc just joins it, and committing is left
        /// to whoever owns it.
        /// </summary>
        private T Query<T>(ArcSharePointDbContextBase context, Func<ArcSharePointDbContextBase, IDisposalUtil, T> doFunc, IDisposalUtil transaction = null)
        {
            if (transaction == null)
            {
                using (transaction = context.UsingTransaction())
                {
                    try
                    {
                        var ret = doFunc(context, transaction);
                        transaction.IsSuccess = true;
                        return ret;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            else
            {
                return doFunc(context, transaction);
            }

        }

        /// <summary>
        /// Same transaction handling as Query, for work that returns no value.
        /// </summary>
        private void Execute(ArcSharePointDbContextBase context, Action<ArcSharePointDbContextBase, IDisposalUtil> action, IDisposalUtil transaction = null)
        {
            if (transaction == null)
            {
                using (transaction = context.UsingTransaction())
                {
                    try
                    {
                        action(context, transaction);
                        transaction.IsSuccess = true;
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
            else
            {
                action(context, transaction);
            }
        }

        /// <summary>
        /// 获取Site总体信息
        /// </summary>
        /// <returns></returns>
        internal ArcSiteInfo QuerySite(IDisposalUtil transaction = null)
        {
            // FirstOrDefault yields null when the site table holds no row; the loaded entity is
            // returned after the context has been disposed.
            using (var c = SharePointDbContextPool.Instance.GetDbContextForSite(_rootSiteId))
            {
                return Query(c, (context, t) =>
                {
                    return context.SiteContext.ArcSites.Select(m => m).FirstOrDefault();
                }, transaction);
            }
        }

        /// <summary>
        /// 获取Site的额外属性
        /// </summary>
        /// <returns></returns>
        internal ArcSiteProperties QuerySiteProperties(IDisposalUtil transaction = null)
        {
            using (var c = SharePointDbContextPool.Instance.GetDbContextForSite(_rootSiteId))
            {
                return Query(c, (context, t) =>
                {
                    return context.SiteContext.ArcSiteProps.Select(m => m).FirstOrDefault();
                }, transaction);
            }
        }

        /// <summary>
        /// 查询所有web的内容
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<ArcWeb> QueryAllWebs(IDisposalUtil transaction = null)
        {
            using (var c = SharePointDbContextPool.Instance.GetDbContextForSite(_rootSiteId))
            {
                return Query(c, (context, t) =>
                {
                    // Excludes every web whose PID is flagged IsDeleted = 1 in the web disk table,
                    // so webs marked deleted there are not returned.
                    return context.Context.Database.Query<ArcWeb>(SharePointTableInformation.ArcWebTableName, SharePointTableInformation.DbName, null, null, null, $" PID not in (select PID from {SharePointTableInformation.ArcWebDiskTableName} where IsDeleted = 1 ) ");
                }, transaction);
            }


        }

        internal IEnumerable<ArcWebIncomplete> QueryWebIncompleted(IDisposalUtil transaction = null)
        {
            using (var c = SharePointDbContextPool.Instance.GetDbContextForSite(_rootSiteId))
            {
                return Query(c, (context, t) =>
                {
                    // ToList reads the rows while the context is still open, before the using
                    // block disposes it.
                    return context.SiteContext.ArcWebFailed.Select(m => m).ToList();
                }, transaction);
            }
        }

        /// <summary>
        /// Matches newObjects against oldObjects by server key hash to split them into updates,
        /// additions and leftovers. It then writes the result in one transaction, either by
        /// rebuilding the whole table or by deleting, updating and inserting only what changed.
        /// </summary>
        private void UpdateAddDelete(ArcSharePointDbContextBase context, IEnumerable<IKeyOper> oldObjects, IEnumerable<IKeyOper> newObjects, string tableName, string dbName, Type dbType, IDisposalUtil transaction = null, bool isDeleteAllTable = true, Action<IEnumerable<IKeyOper>> beforeDeleteAction = null)
        {
            List<IKeyOper> addObjects = new List<IKeyOper>(newObjects.Count());
            List<IKeyOper> updateObjects = new List<IKeyOper>(newObjects.Count());
            // Old rows keyed by server key hash; entries still present after the loop are rows
            // with no counterpart in the new set.
            Dictionary<long, IKeyOper> dicOld = oldObjects.Dic_ConvertToDictionary(m => m.GetKeyHashCodeOfServer());

            foreach (var item in newObjects)
            {
                long code = item.GetKeyHashCodeOfServer();
                // Example: old keys A and B, new keys B and C. B is matched and goes to updates, C
                // goes to additions, and A stays in dicOld as a row to remove.
                if (dicOld.TryGetValue(code, out var oldObj))
                {
                    // The new item takes the matched old row's database key, so the written row
                    // keeps the identity it had before.
                    item.SetDbKeyByOldObj(oldObj);
                    updateObjects.Add(item);
                    // Removing the key means a second new item with the same key finds no match
                    // and is added rather than updated.
                    dicOld.Remove(code);
                }
                else
                {
                    addObjects.Add(item);
                }
            }

            Execute(context, (c, t) =>
            {
                // Default path: beforeDeleteAction receives null rather than the removed rows, and
                // the whole table is emptied. Both lists are then inserted, so update items are
                // written as inserts carrying the keys copied from old rows.
                if (isDeleteAllTable)
                {
                    if (beforeDeleteAction != null) beforeDeleteAction(null);
                    c.Context.Database.DeleteAll(tableName, dbName, dbType);
                    context.Context.Database.BatchInsert(tableName, dbName, updateObjects, true);
                    context.Context.Database.BatchInsert(tableName, dbName, addObjects, true);
                }
                else
                {
                    // Only old rows with no counterpart in the new set are deleted, and
                    // beforeDeleteAction is handed exactly those rows first.
                    if (dicOld.Count > 0)
                    {
                        beforeDeleteAction(dicOld.Values);
                        c.Context.Database.BatchDelete(tableName, dbName, dicOld.Values);
                    }

                    context.Context.Database.BatchUpdate(tableName, dbName, updateObjects);
                    context.Context.Database.BatchInsert(tableName, dbName, addObjects, true);
                }

            }, transaction);
        }


        internal void UpdateWebParentId()
        {
            using (var context = SharePointDbContextPool.Instance.GetDbContextForSite(_rootSiteId))
            {
                using (var transaction = context.UsingTransaction())
                {
                    // For each web whose ParentWebPId is 0 or null, finds the row whose Id equals
                    // its ParentWebId and stores that row's PID, or 0 when no web has that Id.
                    // Example: web X has ParentWebId equal to web Y's Id, and Y has PID 5, so X
                    // gets ParentWebPId 5.
                    string sql = "update ArcWeb set ParentWebPId = ( case when ArcWeb.ParentWebId not in (select tt.Id from ArcWeb tt ) Then 0 ELSE (select t.PID from ArcWeb t where ArcWeb.ParentWebId = t.Id) end) where ParentWebPId == 0 or ParentWebPId is null ";
                    context.SiteContext.Database.ExecuteSqlCommand(sql);
                    transaction.IsSuccess = true;
                }
            }              
            // Called after the transaction block has been disposed, outside it.
            TableInformationForSqlite.ResetIncrementPID();
        }



        internal void UpdateIncrementPid()
        {
            using (var context = SharePointDbContextPool.Instance.GetDbContextForSite(_rootSiteId))
            {
                // Both lambdas capture context, which is disposed when this using block ends, so
                // they can only be used during this call.
                TableInformationForSqlite.UpdateIncrementPID(
                    () =>
                    {
                        return context.SiteContext.ArcIncrementPid.Select(m => m).ToList();
                    },
                    (newItems, updateItems) =>
                    {
                        foreach (var item in newItems)
                        {
                            // Only DbName and DbIncrementStringValue are copied into each new
                            // entity, and all added entities are saved with one SaveChanges.
                            var aa = new ArcIncrementPid { DbName = item.DbName, DbIncrementStringValue = item.DbIncrementStringValue };
                            context.SiteContext.ArcIncrementPid.Add(aa);
                        }
                        context.SiteContext.SaveChanges();
                    }
                    );
            }
        }

        /// <summary>
        /// Replaces the stored fields of the web identified by clientObject.Id with the given set.
        /// The read of existing rows and the rewrite share one transaction.
        /// </summary>
        internal void DdlWebTotalFields(ArcWeb clientObject, IEnumerable<ArcField> fields, IDisposalUtil transaction = null)
        {

            using (var context = SharePointDbContextPool.Instance.GetDbContextForWeb(clientObject.Id))
            {
                Execute(context, (c, t) =>
                {
                    // Passing t makes this read join the surrounding transaction instead of
                    // opening a new one.
                    var oldFields = Query(c, (cc, tt) =>
                    {
                        return cc.WebContext.ArcFields.Select(m => m).ToList();
                    }, t);
                    // isDeleteAllTable keeps its default of true, so the field table is emptied
                    // and rewritten with the new set.
                    UpdateAddDelete(c, oldFields, fields, SharePointTableInformation.ArcFieldTableName, SharePointTableInformation.DbName, typeof(ArcField), t);
                    oldFields = null;
                }, transaction);
            }
        }

        /// <summary>
        /// Same read-then-rewrite as DdlWebTotalFields, writing to the web's available-field
        /// collection table.
        /// </summary>
        internal void DdlWebAvailableFields(ArcWeb clientObject, IEnumerable<ArcWebAvailableFieldCollection> fields, IDisposalUtil transaction = null)
        {
            using (var context = SharePointDbContextPool.Instance.GetDbContextForWeb(clientObject.Id))
            {
                Execute(context, (c, t) =>
                {
                    var oldFields = Query(c, (cc, tt) =>
                    {
                        return cc.WebContext.ArcWebAvailableContentTypes.Select(m => m).ToList();
                    }, t);
                    UpdateAddDelete(c, oldFields, fields, SharePointTableInformation.ArcWebAvailableFieldCollectionTableName, SharePointTableInformation.DbName, typeof(ArcWebAvailableFieldCollection), t);
                }, transaction);

            }

        }


        /// <summary>
        /// Same read-then-rewrite as DdlWebTotalFields, for the web's field collection table.
        /// </summary>
        internal void DdlWebFields(ArcWeb clientObject, IEnumerable<ArcWebFieldsCollection> fields, IDisposalUtil transaction = null)
        {

            using (var context = SharePointDbContextPool.Instance.GetDbContextForWeb(clientObject.Id))
            {
                Execute(context, (c, t) =>
                {
                    var oldFields = Query(c, (cc, tt) =>
                    {
                        return cc.WebContext.ArcWebFields.Select(m => m).ToList();
                    }, t);
                    UpdateAddDelete(c, oldFields,fields, SharePointTableInformation.ArcWebFieldsCollectionTableName, SharePointTableInformation.DbName, typeof(ArcWebFieldsCollection), t);
                }, transaction);
            }
        }

        /// <summary>
        /// Same read-then-rewrite as DdlWebTotalFields, for the web's content type table. The whole
        /// table is rebuilt from contentTypes.
        /// </summary>
        internal void DdlWebContentTypes(ArcWeb clientObject, IEnumerable<ArcContentType> contentTypes, IDisposalUtil transaction = null)
        {

            using (var context = SharePointDbContextPool.Instance.GetDbContextForWeb(clientObject.Id))
            {
                Execute(context, (c, t) =>
                {
                    var oldTypes = Query(c, (cc, tt) =>
                    {
                        return cc.WebContext.ArcContentTypes.Select(m => m).ToList();
                    }, t);
                    UpdateAddDelete(c, oldTypes,contentTypes, SharePointTableInformation.ArcContentTypeTableName, SharePointTableInformation.DbName, typeof(ArcContentType), t);
                }, transaction);
            }

        }
    }
}
