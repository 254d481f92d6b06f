using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Data.Query;
using Pellara.Office365.Exchange.DataProtect.Interface.Restore;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.SqLite;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.Restore
{
    /// <summary>
    /// Reads an Exchange backup session for a restore and for the restore browse: the mailboxes of its public catalog
    /// file (CatalogEx.sqlite), each mailbox's folders and items (&lt;mailbox id&gt;.sqlite) and the items' data in the work
    /// folder (the session's data folder). NewCatalogAccess gives the public-folder variant, CatalogAccessForPublic, when
    /// the catalog holds a public folder mailbox.
    /// </summary>
    public class CatalogAccess : ICatalogAccessForRestore<IJobProgress>, IDisposable
    {
        protected readonly string CatalogFolder;
        protected readonly string WorkFolder;

        /// <summary>For the browse: the catalog only.</summary>
        internal CatalogAccess(string catalogFolder)
            : this(catalogFolder, null)
        {
        }

        public CatalogAccess(string catalogFolder, string workFolder)
        {
            CatalogFolder = catalogFolder;
            WorkFolder = workFolder;
        }

        /// <param name="catalogFolder">the catalog files to read (for a restore, the temp copy of the session's catalog).</param>
        /// <param name="sessionCatalogFolder">the session's catalog folder, for the messages.</param>
        /// <param name="dataFolder">the session's data folder.</param>
        public static CatalogAccess NewCatalogAccess(string catalogFolder, string sessionCatalogFolder, string dataFolder)
        {
            string publicFile = IOEx.PathCombine(catalogFolder, CatalogContextPool.MailboxIdForDbPublic + CatalogContextPool.DbSuffix);
            if (!IOEx.FileExist(publicFile))
            {
                throw Office365Exception.ThrowOffice365Exception(() => new Office365Exception(string.Format("The folder [{0}] holds no Exchange catalog ({1}{2}).",
                    sessionCatalogFolder, CatalogContextPool.MailboxIdForDbPublic, CatalogContextPool.DbSuffix)), RetryStatus.No);
            }
            var catalogAccess = new CatalogAccess(catalogFolder, dataFolder);
            if (catalogAccess.GetAllMailboxFromCatalog().Any(m => m.Type == Office365MailboxType.PublicFolder))
            {
                LogFactory.LogInstance.WriteLog(LogLevel.INFO, string.Format("The catalog [{0}] holds public folder mailboxes.", sessionCatalogFolder));
                return new CatalogAccessForPublic(catalogFolder, dataFolder);
            }
            return catalogAccess;
        }

        public virtual IJobProgress Progress { get; set; }

        public virtual CancellationToken CancelToken { get; set; }

        public virtual TaskScheduler Scheduler { get; set; }

        public virtual void InitTaskSyncContext(ITaskSyncContext<IJobProgress> mainContext)
        {
            this.CloneSyncContext(mainContext);
        }

        #region restore

        public virtual IEnumerable<IMailboxDataSync> GetAllMailboxFromCatalog()
        {
            using (var context = new PublicCatalogDbContext(GetCatalogFile(CatalogContextPool.MailboxIdForDbPublic)))
            {
                return context.Mailboxes.AsNoTracking().OrderBy(m => m.UniqueId).ToList();
            }
        }

        public virtual IEnumerable<IMailboxDataSync> GetMailboxsByIds(IEnumerable<Guid> mailboxIds)
        {
            var ids = new HashSet<Guid>(mailboxIds);
            Guid id;
            return GetAllMailboxFromCatalog().Where(m => Guid.TryParse(m.Id, out id) && ids.Contains(id)).ToList();
        }

        public virtual IEnumerable<IFolderDataSync> GetFoldersFromCatalog(IMailboxDataSync mailboxInfo)
        {
            using (var context = NewMailboxContext(mailboxInfo.Id))
            {
                return context.Folders.AsNoTracking().OrderBy(m => m.UniqueId).ToList();
            }
        }

        protected internal virtual IEnumerable<ItemSyncModel> GetFolderItems(IFolderDataSync folder, int offset, int pageCount)
        {
            string folderId = folder.FolderId;
            using (var context = NewMailboxContext(GetMailboxId(folder)))
            {
                return context.Items.AsNoTracking().Where(m => m.ParentFolderId == folderId).OrderBy(m => m.UniqueId).Skip(offset).Take(pageCount).ToList();
            }
        }

        public virtual ItemList GetFolderItemsFromCatalog(IFolderDataSync folder, int offset, int pageCount)
        {
            var items = GetFolderItems(folder, offset, pageCount).ToList();
            int total = CountFolderItems(folder);
            return new ItemList
            {
                Items = items,
                MoreAvailable = offset + items.Count < total,
                NextOffset = offset + items.Count,
                TotalCount = total,
            };
        }

        public virtual IEnumerable<IItemDataSync> GetFolderItemsFromCatalog(IFolderDataSync folder, IEnumerable<long> itemIds)
        {
            string folderId = folder.FolderId;
            var ids = itemIds.ToList();
            using (var context = NewMailboxContext(GetMailboxId(folder)))
            {
                return context.Items.AsNoTracking().Where(m => m.ParentFolderId == folderId && ids.Contains(m.UniqueId)).OrderBy(m => m.UniqueId).ToList();
            }
        }

        public virtual int ReadDataFromStorage(IImportItem importItem, byte[] buffer, int offset, int length)
        {
            string file = importItem.GetLocation(WorkFolder);
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                stream.Position = offset;
                int read = 0;
                int count;
                while (read < length && (count = stream.Read(buffer, read, length - read)) > 0)
                {
                    read += count;
                }
                return read;
            }
        }

        public virtual void ImportItemError(EwsImportResponseException ewsResponseError, int index)
        {
            IImportItem item = ewsResponseError.Item == null ? null : ewsResponseError.Item.ImportItem;
            LogFactory.LogInstance.WriteLog(LogLevel.ERR, string.Format("Import of item [{0}] [{1}] (#{2}) failed: [{3}] {4}.",
                item == null ? string.Empty : item.DisplayName, item == null ? string.Empty : item.ItemId, index, ewsResponseError.ResponseCode, ewsResponseError.Message));
        }

        #endregion

        #region browse

        public virtual QueryResult<IMailboxDataSync> GetMailboxesForCom(QueryCondition queryCondition, QueryPage queryPage, bool isOnlyGetCount = false)
        {
            return NewQueryResult(GetAllMailboxFromCatalog(), 0, queryCondition, queryPage, isOnlyGetCount);
        }

        /// <summary>The folders under a mailbox (id: its UniqueId) or under a folder (id: the folder's UniqueId).</summary>
        public virtual QueryResult<IFolderDataSync> GetFoldersForCom(long id, QueryCondition queryCondition, QueryPage queryPage, bool isOnlyGetCount = false)
        {
            var mailboxes = GetAllMailboxFromCatalog().ToList();
            var mailbox = mailboxes.FirstOrDefault(m => m.UniqueId == id) ?? FindMailboxOfFolder(mailboxes, id);
            var children = new List<IFolderDataSync>();
            if (mailbox != null)
            {
                var folders = GetFoldersFromCatalog(mailbox).ToList();
                var parent = folders.FirstOrDefault(m => m.UniqueId == id);
                var folderIds = new HashSet<string>(folders.Select(m => m.FolderId));
                children = folders.Where(m => parent == null ? !folderIds.Contains(m.ParentFolderId) : m.ParentFolderId == parent.FolderId).ToList();
            }
            return NewQueryResult(children, id, queryCondition, queryPage, isOnlyGetCount);
        }

        /// <summary>The items of a folder (id: its UniqueId).</summary>
        public virtual QueryResult<IItemDataSync> GetItemsForCom(long id, QueryCondition queryCondition, QueryPage queryPage, bool isOnlyGetCount = false)
        {
            var items = new List<IItemDataSync>();
            var mailbox = FindMailboxOfFolder(GetAllMailboxFromCatalog(), id);
            if (mailbox != null)
            {
                using (var context = NewMailboxContext(mailbox.Id))
                {
                    var folder = context.Folders.AsNoTracking().FirstOrDefault(m => m.UniqueId == id);
                    if (folder != null)
                    {
                        string folderId = folder.FolderId;
                        items.AddRange(context.Items.AsNoTracking().Where(m => m.ParentFolderId == folderId).OrderBy(m => m.UniqueId));
                    }
                }
            }
            return NewQueryResult(items, id, queryCondition, queryPage, isOnlyGetCount);
        }

        public virtual int QueryCountForCom(long id, QueryCondition queryCondition)
        {
            return GetItemsForCom(id, queryCondition, null, true).TotalCount;
        }

        /// <summary>Sets the folder's ChildItemCount and ChildFolderCount from the catalog.</summary>
        public virtual void UpdateFolderChildCountFromCatalog(IFolderDataSync folder)
        {
            string folderId = folder.FolderId;
            using (var context = NewMailboxContext(GetMailboxId(folder)))
            {
                folder.ChildItemCount = context.Items.Count(m => m.ParentFolderId == folderId);
                folder.ChildFolderCount = context.Folders.Count(m => m.ParentFolderId == folderId);
            }
        }

        #endregion

        public virtual void Dispose()
        {
            // release the files, so that the temp copy of the catalog can be deleted
            SQLiteConnection.ClearAllPools();
        }

        protected string GetCatalogFile(string mailboxId)
        {
            return IOEx.PathCombine(CatalogFolder, mailboxId + CatalogContextPool.DbSuffix);
        }

        private CatalogDbContextBase NewMailboxContext(string mailboxId)
        {
            string file = GetCatalogFile(mailboxId);
            if (!IOEx.FileExist(file))
            {
                throw new FileNotFoundException(string.Format("The catalog of mailbox [{0}] is missing.", mailboxId), file);
            }
            return new CatalogDbContextBase(file);
        }

        private string GetMailboxId(IFolderDataSync folder)
        {
            if (!string.IsNullOrEmpty(folder.MailboxId))
            {
                return folder.MailboxId;
            }
            var mailbox = GetAllMailboxFromCatalog().FirstOrDefault(m => string.Equals(m.MailAddress, folder.MailboxAddress, StringComparison.OrdinalIgnoreCase));
            if (mailbox == null)
            {
                throw new ArgumentException(string.Format("The mailbox [{0}] of folder [{1}] is not in the catalog.", folder.MailboxAddress, folder.FolderId));
            }
            return mailbox.Id;
        }

        private int CountFolderItems(IFolderDataSync folder)
        {
            string folderId = folder.FolderId;
            using (var context = NewMailboxContext(GetMailboxId(folder)))
            {
                return context.Items.Count(m => m.ParentFolderId == folderId);
            }
        }

        private static IMailboxDataSync FindMailboxOfFolder(IEnumerable<IMailboxDataSync> mailboxes, long folderUniqueId)
        {
            string id = folderUniqueId.ToString();
            return mailboxes.FirstOrDefault(m => (m.AllFolderUniqueIds ?? string.Empty).Split(',').Contains(id));
        }

        /// <summary>The objects that match the search (the named property holds the text, ignoring case), in the order asked, one page of them.</summary>
        private static QueryResult<T> NewQueryResult<T>(IEnumerable<T> objects, long parentId, QueryCondition queryCondition, QueryPage queryPage, bool isOnlyGetCount)
        {
            IEnumerable<T> result = objects;
            if (queryCondition != null && queryCondition.Search != null && !string.IsNullOrEmpty(queryCondition.Search.FieldName))
            {
                string text = queryCondition.Search.SearchValue ?? string.Empty;
                result = result.Where(m => (Convert.ToString(GetValue(m, queryCondition.Search.FieldName)) ?? string.Empty).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            if (queryCondition != null && queryCondition.Order != null)
            {
                string[] order = queryCondition.Order.GetOrderSql().Trim().Split(' ');
                result = order[1] == "desc" ? result.OrderByDescending(m => GetValue(m, order[0])) : result.OrderBy(m => GetValue(m, order[0]));
            }
            var list = result.ToList();
            var query = new QueryResult<T> { TotalCount = list.Count, PageInfo = queryPage, Condition = queryCondition, ParentId = parentId };
            if (isOnlyGetCount)
            {
                query.Items = new List<T>(0);
            }
            else if (queryPage != null && queryPage.PageCount > 0)
            {
                query.Items = list.Skip(Math.Max(0, queryPage.StartIndex)).Take(queryPage.PageCount);
            }
            else
            {
                query.Items = list;
            }
            return query;
        }

        private static object GetValue(object data, string propertyName)
        {
            PropertyInfo property = data.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return property == null ? null : property.GetValue(data);
        }
    }
}
