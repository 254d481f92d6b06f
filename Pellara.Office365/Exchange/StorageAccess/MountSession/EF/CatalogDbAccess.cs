/*
 * Keeps a per-mailbox SQLite catalog of folders and items in step with what a mailbox sync
 * reports, along with a matching directory tree under a data folder. Each operation opens a pooled
 * context from CatalogContextPool for the mailbox id held in a thread-static field. A thread must
 * therefore first name its mailbox through GetFoldersFromLatestCatalog, UpdateMailbox or
 * UpdateFolderHierarchy before item and folder calls reach the right database. Writes run inside a
 * transaction that is marked successful only after all its steps finish, and folder changes also
 * create or remove directories. Mailbox-level records go through PublicMailboxesCatalogAccess, and
 * most catalog methods return early or empty when the test flag that disables database access is
 * set.
 */
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.DataProtect.Interface.Backup;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Exchange.EwsApi.Interface;
using Pellara.Office365.Exchange.Progress;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data;
using Pellara.Office365.Exchange.StorageAccess.MountSession.EF.SqLite;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Pellara.Office365.Exchange.Ex;
using Pellara.Office365.Exchange.Resource;
using Pellara.Office365.Exchange.Data.Mail;
using System.Threading;
using System.Threading.Tasks;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.EF
{
    /// <summary>
    /// Serves catalog reads and writes and the task sync context; the streaming export members of
    /// IExportItemsOper throw NotSupportedException instead of writing anything.
    /// </summary>
    internal class CatalogDbAccess : ICatalogAccess<IJobProgress>, ITaskSyncContext<IJobProgress>, IExportItemsOper, IDisposable
    {
        /// <summary>
        /// Turns incoming item data into ItemSyncModel rows for batch insert; only the constructor
        /// that takes a data folder creates it.
        /// </summary>
        private DataConvert _dataConvert;
        /// <summary>
        /// Root directory under which mailbox, folder and item file paths are resolved by the path
        /// helpers.
        /// </summary>
        private string _dataFolder;
        /// <summary>
        /// Mailbox id that the item and folder calls act on. Being static and thread-static, it is
        /// shared by every instance on one thread, and each thread has its own copy. A thread that
        /// never assigns it sees null, because the constructors set it only on the thread that runs
        /// them.
        /// </summary>
        [ThreadStatic]
        private static string _MailboxId;
        private object _lock = new object();

        /// <summary>
        /// Sets only the current thread's mailbox id to empty; the data folder and the converter
        /// stay null.
        /// </summary>
        protected internal CatalogDbAccess()
        {
            _MailboxId = string.Empty;
        }

        /// <summary>
        /// Also clears the constructing thread's mailbox id, so an id set earlier on this thread by
        /// another instance is reset here.
        /// </summary>
        public CatalogDbAccess(string dataFolder)
        {
            _MailboxId = string.Empty;
            _dataFolder = dataFolder;
            _dataConvert = new DataConvert();
        }

        public ICatalogAccess<IJobProgress> NewPublicInstance(ICatalogAccess<IJobProgress> catalogAccess)
        { throw new NotSupportedException(); }

        /// <summary>
        /// Sets aside, discards or restores both a mailbox's catalog database file and its data
        /// directory. Backup renames the database to "&lt;path&gt;.bak" and the directory to
        /// "&lt;folder&gt;_bak". Delete removes those copies, and Revert removes the current file
        /// and directory and moves the copies back. For a database at data\m1.db the backup is
        /// data\m1.db.bak. Each step checks for existence first, so a missing file or directory is
        /// skipped rather than raising.
        /// </summary>
        public virtual void BackupOrDeleteAllDataForFolderDuplicateError(Pellara.Office365.Exchange.Data.Increment.IMailboxDataSync mailboxInfo, BackupDeleteRevert operation)
        {
            var oldDbPath = SqLite.CatalogContextPool.Instance.GetCatalogFilePath(mailboxInfo.Id);
            var backupDbPath = string.Format("{0}.bak", oldDbPath);
            var oldMailboxFolder = MailboxDataSyncExtension.GetMailboxFolder(_dataFolder, mailboxInfo.MailAddress);
            var backupMaiboxFolder = string.Format("{0}_bak", oldMailboxFolder);
            switch (operation)
            {
                case BackupDeleteRevert.Backup:
                    // Forcing a collection and waiting for finalizers lets unreferenced objects
                    // that may still hold the database file open release it before the file is
                    // moved.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    if (IOEx.FileExist(oldDbPath))
                    {
                        IOEx.FileMove(oldDbPath, backupDbPath, true);
                    }

                    if (IOEx.DirectoryExist(oldMailboxFolder))
                    {
                        IOEx.DirectoryMove(oldMailboxFolder, backupMaiboxFolder);
                    }
                    break;
                case BackupDeleteRevert.Delete:
                    if (IOEx.FileExist(backupDbPath))
                    {
                        IOEx.FileDelete(backupDbPath);
                    }
                    if (IOEx.DirectoryExist(backupMaiboxFolder))
                    {
                        IOEx.DirectoryDelete(backupMaiboxFolder);
                    }
                    break;
                case BackupDeleteRevert.Revert:
                    // Same collection step as Backup, because the current database file is deleted
                    // and replaced below.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    // The current copies are removed before the backups are moved back, so the
                    // moves land on free paths.
                    if (IOEx.FileExist(oldDbPath))
                    {
                        IOEx.FileDelete(oldDbPath);
                    }
                    if (IOEx.FileExist(backupDbPath))
                    {
                        IOEx.FileMove(backupDbPath, oldDbPath, false);
                    }
                    if (IOEx.DirectoryExist(oldMailboxFolder))
                    {
                        IOEx.DirectoryDelete(oldMailboxFolder);
                    }
                    if (IOEx.DirectoryExist(backupMaiboxFolder))
                    {
                        IOEx.DirectoryMove(backupMaiboxFolder, oldMailboxFolder);
                    }
                    break;
                // Any value other than the three operations throws.
                default:
                    throw new NotSupportedException();
            }
        }
        public virtual CancellationToken CancelToken
        {
            get;
            set;
        }

        public virtual IJobProgress Progress
        {
            get;
            set;
        }

        public virtual TaskScheduler Scheduler
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the folder rows of the mailbox catalog. It returns an empty list when database
        /// access is disabled or the pool reports a full backup, so in that case no folder appears
        /// to exist yet.
        /// </summary>
        public virtual IEnumerable<IFolderDataSync> GetFoldersFromLatestCatalog( IMailboxDataSync mailboxData)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return new List<IFolderDataSync>(0);
            }

            if (SqLite.CatalogContextPool.Instance.IsFullBackup())
            {
                return new List<IFolderDataSync>(0);
            }

            // Records the mailbox for this thread before opening it; later item and folder calls
            // on the same thread use this mailbox's database.
            _MailboxId = mailboxData.Id;

            using (var context = SqLite.CatalogContextPool.Instance.GetContext(mailboxData.Id, false))
            {
                return context.MailboxContext.Database.Query<FolderSyncModel>(ExchangeTableInformation.FolderTableName, ExchangeTableInformation.DbName);
            }
        }
        /// <summary>
        /// Copies the main task's sync context onto this instance through the extension helper.
        /// </summary>
        public virtual void InitTaskSyncContext(ITaskSyncContext<IJobProgress> mainContext)
        {
            TaskSyncContextExtension.CloneSyncContext(this, mainContext);
        }
        public virtual void Dispose()
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return;
            }
        }
        /// <summary>
        /// Converts the items to rows and inserts them in one batch, within one transaction, into
        /// the database of this thread's current mailbox.
        /// </summary>
        public virtual void AddItemsToCatalog(IEnumerable<IItemDataSync> items)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return;
            }

            using (var context = SqLite.CatalogContextPool.Instance.GetContext(_MailboxId, false))
            {
                using (var transaction = context.StartTransaction())
                {
                    List<ItemSyncModel> itemModels = _dataConvert.ConvertToItemModel(items);
                    context.MailboxContext.Database.BatchInsert(ExchangeTableInformation.MailItemTableName, ExchangeTableInformation.DbName, itemModels, true);
                    // Reached only when both the conversion and the insert return without
                    // throwing.
                    transaction.SetSuccess(true);
                }
            }
        }

        /// <summary>
        /// Creates the directory for a folder under the data folder and returns a log line saying
        /// whether it was created or already existed. The context and the add flag are not read.
        /// </summary>
        internal protected virtual string AddFolderToSession(CatalogDbContextBase _updateContext, FolderSyncModel folder, bool isAddToDb)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return "";
            }

            var folderPath = folder.GetAbsoluteFolderPath(_dataFolder);
            if (!IOEx.DirectoryExist(folderPath))
            {
                try
                {
                    IOEx.CreateDirectory(folderPath);
                    return string.Format("Create Folder {0} path {1} successfully.", folder.Id, folderPath);
                }
                catch (Exception ex)
                {
                    // On failure the path is logged and the error is rethrown as a plain Exception
                    // with the same message, keeping the original as the inner exception.
                    LogFactory.LogInstance.WriteLog(LogLevel.ERROR, string.Format("path is:{0}",folderPath));
                    throw new Exception(ex.Message, ex);
                }
            }
            else
            {
                return string.Format("Create Folder {0} path {1} skip.", folder.Id, folderPath);
            }
        }

        public virtual void AddItemToCatalog(IItemDataSync item)
        { }
        /// <summary>
        /// Looks up the requested items in the current mailbox catalog. All item rows are read and
        /// keyed by ItemId, then each requested id is picked in the given order, and ids not in the
        /// catalog are left out. For ids [a, b, c] with only a and c stored, the result is [a, c].
        /// Disabled access or a full backup gives an empty list.
        /// </summary>
        public virtual IEnumerable<IItemDataSync> GetItemsFromLatestCatalog(IEnumerable<string> itemIds, string parentFolderId)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return new List<IItemDataSync>(0);
            }
            if (SqLite.CatalogContextPool.Instance.IsFullBackup())
            {
                return new List<IItemDataSync>(0);
            }
            using (var context = SqLite.CatalogContextPool.Instance.GetContext(_MailboxId, false))
            {
                Dictionary<string, ItemSyncModel> itemsGroup = CollectionUtil.Dic_ConvertToDictionary<string, ItemSyncModel>(context.MailboxContext.Items.AsNoTracking().Select(item => item), i => i.ItemId, null, null);
                List<IItemDataSync> items = new List<IItemDataSync>(itemIds.Count());
                foreach (var itemId in itemIds)
                {
                    if (itemsGroup.TryGetValue(itemId, out var item))
                    {
                        items.Add(item);
                    }
                }

                return items;
            }
        }
        /// <summary>
        /// Get items by parent folder id
        /// </summary>
        /// <param name="parentFolderId"></param>
        /// <returns></returns>
        public virtual IEnumerable<IItemDataSync> GetItemsByParentFolderIdFromCatalog(string parentFolderId)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return new List<IItemDataSync>(0);
            }
            if (SqLite.CatalogContextPool.Instance.IsFullBackup())
            {
                return new List<IItemDataSync>(0);
            }
            using (var context = SqLite.CatalogContextPool.Instance.GetContext(_MailboxId, false))
            {
                // ToList runs the query while the context is still open; returning the deferred
                // query would enumerate it only after the context has been disposed.
                return context.MailboxContext.Items.AsNoTracking().Where(item => item.ParentFolderId == parentFolderId).ToList();
            }
        }
        /// <summary>
        /// The mailbox list comes from the shared mailbox catalog rather than the per-mailbox
        /// database. It is empty when database access is disabled or on a full backup.
        /// </summary>
        public virtual IEnumerable<IMailboxDataSync> GetMailboxesFromLatestCatalog()
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return new List<IMailboxDataSync>(0);
            }
            if (SqLite.CatalogContextPool.Instance.IsFullBackup())
            {
                return new List<IMailboxDataSync>(0);
            }
            
            {
                return PublicMailboxesCatalogAccess.Instance.GetMailboxesFromLatestCatalog();
            }
        }
        /// <summary>
        /// Sets this thread's mailbox before delegating, so it also selects the database that later
        /// item calls on this thread use.
        /// </summary>
        public virtual void UpdateMailbox(IMailboxDataSync mailbox)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return;
            }

            _MailboxId = mailbox.Id;

            PublicMailboxesCatalogAccess.Instance.UpdateMailbox(mailbox);
        }
        /// <summary>
        /// For each mailbox, removes its record and, when isDeleteData is set, deletes its data
        /// directory, logging how many minutes the delete took.
        /// </summary>
        public virtual void DeleteMailboxToCatalog( ICollection<IMailboxDataSync> mailboxes, bool isDeleteData)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return;
            }

            foreach(var mailbox in mailboxes)
            {
                PublicMailboxesCatalogAccess.Instance.DeleteMailbox(mailbox);
                if (isDeleteData)
                {
                    var mailboxFolder = MailboxDataSyncExtension.GetMailboxFolder(_dataFolder, mailbox.MailAddress);
                    try
                    {
                        if (IOEx.DirectoryExist(mailboxFolder))
                        {
                            var pc = PerformanceCounter.Start();
                            IOEx.DirectoryDelete(mailboxFolder);
                            LogFactory.LogInstance.WriteLog(LogLevel.INFO, string.Format("Delete mailbox folder [{0}] cost [{1}] minutes.", mailboxFolder, pc.EndByMinute()));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed directory delete is wrapped with RetryStatus.None and ends the
                        // loop. Mailboxes earlier in the collection stay deleted, and later ones
                        // are not reached.
                        throw Office365Exception.ThrowOffice365Exception(()=> { return new Office365Exception(string.Format("Delete {0} mailbox fails", mailbox.MailAddress), ex); }, RetryStatus.None);
                    }
                }
            }
        }
        /// <summary>
        /// Item content is not streamed through this type; this and the following write and export
        /// members always throw.
        /// </summary>
        public virtual void WriteBufferToStorage(IItemDataSync item, byte[] buffer, int length)
        {
            throw new NotSupportedException();
        }

        public virtual int WriteString(IItemDataSync item, string str)
        {
            throw new NotSupportedException();
        }

        public virtual void WriteComplete(IItemDataSync item)
        {
            throw new NotSupportedException();
        }

        public virtual void WriteStart(IItemDataSync item)
        {
            throw new NotSupportedException();
        }

        public virtual string ExportItemError(EwsResponseException ewsResponseError, bool isWriteToLog)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deletes catalog rows, and optionally files, for items of one folder in the current
        /// mailbox. Only rows whose ParentFolderId matches are read, keyed by their Id property,
        /// and each requested id is matched against that key. Misses are logged as warnings and
        /// skipped. With no ids, the batch delete still runs on an empty list.
        /// </summary>
        public virtual void DeleteItemsToCatalog( IEnumerable<string> itemIds, string parentFolderId, bool isDeleteData)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return;
            }
            List<ItemSyncModel> items = new List<ItemSyncModel>();
            using (var context = SqLite.CatalogContextPool.Instance.GetContext(_MailboxId, false))
            {
                using (var transaction = context.StartTransaction())
                {
                    if (itemIds.Count() > 0)
                    {
                        var itemsGroup = CollectionUtil.Dic_ConvertToDictionary<string, ItemSyncModel>(context.MailboxContext.Items.AsNoTracking().Where(m => m.ParentFolderId == parentFolderId).ToList(), i => i.Id, null, null);
                        foreach (var itemId in itemIds)
                        {
                            if (itemsGroup.TryGetValue(itemId, out var item))
                            {
                                items.Add(item);
                            }
                            else
                            {
                                LogFactory.LogInstance.WriteLog(LogLevel.WARN, string.Format("        Delete item [{0}] can not find in catalog.", itemId));
                            }
                        }
                    }
                    var pc = PerformanceCounter.Start();
                    foreach (var item in items)
                    {
                        LogFactory.LogInstance.WriteLog(LogLevel.DEBUG, string.Format("        Will delete {0} item [{1}][{2}].", item.Id, item.DisplayName, item.ItemId));
                        if (isDeleteData)
                        {
                            // Files are deleted on disk as the loop runs, apart from the database
                            // transaction that covers the batch delete below.
                            IOEx.FileDelete(item.GetFilePath(_dataFolder));
                        }
                    }
                    context.MailboxContext.Database.BatchDelete(ExchangeTableInformation.MailItemTableName, ExchangeTableInformation.DbName, items);
                    LogFactory.LogInstance.WriteLog(LogLevel.INFO, string.Format("        delete items cost [{0}] seconds.", pc.EndBySecond()));
                    transaction.SetSuccess(true);
                }
            }
        }
        /// <summary>
        /// update folder
        /// </summary>
        /// <param name="newFolder">record in db</param>
        /// <param name="oldFolder">the new folder information get from source</param>
        /// <returns>log info of operation</returns>
        internal protected virtual string UpdateFolderDirectory(FolderSyncModel newFolder, IFolderDataSync oldFolder)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return "";
            }
            //1.ChildItemCount /ChildFolderCount need update in next step
            //2.move folder
            //  1 drag a folder ,change location & parent folder
            //  2 delete a folder, no change location,change parent folder
            //  3 add a folder, change location, no change parent folder
            if (newFolder.Location != oldFolder.Location || newFolder.ParentFolderId != oldFolder.ParentFolderId)
            {
                // The destination directory comes from the first argument and is created if
                // absent; the second argument's path appears only in the returned text and the
                // error message. Any difference in Location or ParentFolderId takes this branch,
                // so a folder whose parent changed while its Location stayed the same still has
                // its directory ensured.
                var sourceFolderPath = oldFolder.GetAbsoluteFolderPath(_dataFolder);
                var desFolderPath = newFolder.GetAbsoluteFolderPath(_dataFolder);
                try
                {
                    if (!IOEx.DirectoryExist(desFolderPath))
                    {
                        IOEx.CreateDirectory(desFolderPath);
                    }
                    return string.Format("    create for update folder {0} from {1} to {2} successfully.", newFolder.Id, sourceFolderPath, desFolderPath);
                }
                catch (Exception ex)
                {
                    // Directory creation errors are wrapped with RetryStatus.None and carry both
                    // paths in the message.
                    throw Office365Exception.ThrowOffice365Exception(()=> {

                        return new Office365Exception(string.Format("move folder [{0}] [{1}] to [{2}] fails", newFolder.DisplayName, sourceFolderPath, desFolderPath), ex); 
                    
                    }, RetryStatus.None);
                }
            }
            else
            {
                // With equal location and parent, nothing on disk changes.
                return string.Format("    update folder {0} skip.", newFolder.Id);
            }
        }
        /// <summary>
        /// delete folder
        /// </summary>
        /// <param name="updateContext"></param>
        /// <param name="folderData"></param>
        /// <returns>log info of operation</returns>
        internal protected virtual string DeleteFolderFromSession(CatalogDbContextBase updateContext, FolderSyncModel folderData, bool isDeleteData)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return "";
            }

            // The returned text describes only the directory step and stays empty when data
            // deletion is off. The folder's item rows are removed on the passed context in either
            // case.
            var logInfo = "";
            if (isDeleteData)
            {
                var folderPath = folderData.GetAbsoluteFolderPath(_dataFolder);
                try
                {
                    if (IOEx.DirectoryExist(folderPath))
                    {
                        var pc = PerformanceCounter.Start();
                        IOEx.DirectoryDelete(folderPath);
                        logInfo = string.Format("    Delete folder [{0}] cost [{1}] seconds.", folderPath, pc.EndBySecond());
                    }
                    else
                    {
                        logInfo = string.Format("    Delete folder [{0}] path [{1}] skip", folderData.Id, folderPath);
                    }
                }
                catch (Exception ex)
                {
                    // Delete failures are wrapped with RetryStatus.None, and the item rows are
                    // then not removed, because the throw skips that step.
                    throw Office365Exception.ThrowOffice365Exception(()=> { return new Office365Exception(string.Format("Delete folder [{0}] [{1}] fails", folderData.DisplayName, folderPath), ex); },RetryStatus.None);
                }
            }

            //delete item relate folder in db
            RemoveItemByParentFolderInDb(updateContext, folderData);
            return logInfo;
        }
        /// <summary>
        /// delete item by parent folder id
        /// </summary>
        /// <param name="updateContext"></param>
        /// <param name="folderData"></param>
        internal protected virtual void RemoveItemByParentFolderInDb(CatalogDbContextBase updateContext, FolderSyncModel folderData)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return;
            }

            // Removes only item rows whose ParentFolderId equals this folder's FolderId; items
            // held in its subfolders are not touched.
            updateContext.Database.Delete(ExchangeTableInformation.MailItemTableName, ExchangeTableInformation.DbName, new Dictionary<string, object> { { "ParentFolderId", folderData.FolderId } },typeof(ItemSyncModel));
        }
        /// <summary>
        /// update folder
        /// </summary>
        /// <param name="folder"></param>
        public virtual void UpdateFolderToCatalog( IFolderDataSync folder)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return;
            }

            // Reloads the stored row, recomputes its counts, ensures its directory, then writes
            // the merged row back, all in one transaction on the current mailbox.
            FolderSyncModel folderData = null;
            using (var context = SqLite.CatalogContextPool.Instance.GetContext(_MailboxId, false))
            {
                using (var transaction = context.StartTransaction())
                {
                    var folders = context.MailboxContext.Database.Query<FolderSyncModel>(ExchangeTableInformation.FolderTableName, ExchangeTableInformation.DbName, new Dictionary<string, object> { { "FolderId", folder.FolderId } });
                    // Exactly one stored row must match the FolderId. None or several throw
                    // ArgumentException before the transaction is marked successful.
                    if (folders == null || folders.Count() != 1)
                    {
                        throw new ArgumentException("folder is not in catalog.");
                    }
                    folderData = folders.ElementAt(0);

                    // Counts are recomputed from the catalog and written onto the caller's folder
                    // object, so the stored row gets current counts rather than the ones reported
                    // by the source.
                    var itemCount = GetItemCount(context.MailboxContext, folder);
                    folder.ChildItemCount = itemCount;

                    var childFolderCount = GetChildFolderCount(context.MailboxContext, folder);
                    folder.ChildFolderCount = childFolderCount;

                    // Directory handling runs before Clone, while folderData still holds the
                    // stored Location and ParentFolderId. After Clone the two would match and the
                    // directory step would always skip.
                    var logInfo = UpdateFolderDirectory(folderData, folder);
                    folderData.Clone(folder, false);

                    context.MailboxContext.Database.BatchUpdate(ExchangeTableInformation.FolderTableName, ExchangeTableInformation.DbName, new List<FolderSyncModel> { folderData });

                    transaction.SetSuccess(true);
                }
            }
        }
        /// <summary>
        /// delete folder
        /// </summary>
        /// <param name="folder"></param>
        public virtual void DeleteFolderToCatalog( IFolderDataSync folder)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return;
            }

            // Looks up the stored row by FolderId. If none exists, nothing is deleted, but the
            // transaction is still marked successful.
            FolderSyncModel folderData = null;
            using (var context = SqLite.CatalogContextPool.Instance.GetContext(_MailboxId, false))
            {
                using (var transaction = context.StartTransaction())
                {
                    folderData = context.MailboxContext.Folders.AsNoTracking().Where(m => m.FolderId == folder.FolderId).FirstOrDefault();

                    // The row deleted is given by the argument cast to FolderSyncModel, while the
                    // directory and item rows below use the stored row.
                    if (folderData != null)
                    {
                        (context.MailboxContext.Database.Connection as SQLiteConnection).BatchDelete(ExchangeTableInformation.FolderTableName, ExchangeTableInformation.DbName, new List<FolderSyncModel> { folder as FolderSyncModel});
                    }

                    if (folderData != null)
                    {
                        // Always deletes data, so the folder's directory and its item rows go with
                        // the row.
                        DeleteFolderFromSession(context.MailboxContext, folderData,true);
                    }
                    transaction.SetSuccess(true);
                }
            }
        }
        /// <summary>
        /// Number of item rows directly in the folder, or 0 when database access is disabled.
        /// </summary>
        internal protected virtual int GetItemCount(CatalogDbContextBase updateContext, IFolderDataSync folder)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return 0;
            }
            return updateContext.Database.QueryCount(ExchangeTableInformation.MailItemTableName, ExchangeTableInformation.DbName, new Dictionary<string, object> { { "ParentFolderId", folder.FolderId } }, typeof(ItemSyncModel));
        }
        /// <summary>
        /// Number of folder rows whose parent is this folder, so deeper descendants are not
        /// counted.
        /// </summary>
        internal protected virtual int GetChildFolderCount(CatalogDbContextBase updateContext, IFolderDataSync folder)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return 0;
            }

            return updateContext.Database.QueryCount(ExchangeTableInformation.FolderTableName, ExchangeTableInformation.DbName, new Dictionary<string, object> { { "ParentFolderId", folder.FolderId } }, typeof(FolderSyncModel));
        }
        /// <summary>
        /// Updates stored items in the current mailbox. All rows are loaded and keyed by ItemId,
        /// and each incoming item is copied onto its stored row. Unknown items are logged as
        /// warnings with the mailbox id and left out, so only matched rows reach the batch update.
        /// </summary>
        public virtual void UpdateItemsToCatalog(IEnumerable<IItemDataSync> items)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return;
            }

            List<ItemSyncModel> itemsTmp = new List<ItemSyncModel>();
            using (var context = SqLite.CatalogContextPool.Instance.GetContext(_MailboxId, false))
            {
                using (var transaction = context.StartTransaction())
                {
                    var dbItems = CollectionUtil.Dic_ConvertToDictionary<string, ItemSyncModel>(context.MailboxContext.Items.AsNoTracking().Select(i=>i), i => i.ItemId, null, null);
                    foreach (var item in items)
                    {
                        if (dbItems.TryGetValue(item.ItemId, out var itemDb))
                        {
                            itemDb.Clone(item, false);
                            itemsTmp.Add(itemDb);
                        }
                        else
                        {
                            LogFactory.LogInstance.WriteWarning(string.Format("        error, can't find item [{0}][{1}] in [{2}].", item.Id, item.DisplayName, _MailboxId));
                        }
                    }
                    context.MailboxContext.Database.BatchUpdate(ExchangeTableInformation.MailItemTableName, ExchangeTableInformation.DbName, itemsTmp);
                    transaction.SetSuccess(true);
                }
            }
        }
        /// <summary>
        /// Returns the stored item with the given ItemId. It returns null when no row matches, when
        /// database access is disabled or on a full backup, so null alone does not tell which case
        /// occurred.
        /// </summary>
        public virtual IItemDataSync GetItemFromLastCatalog( string itemId)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return null;
            }

            if (SqLite.CatalogContextPool.Instance.IsFullBackup())
            {
                return null;
            }

            using (var context = SqLite.CatalogContextPool.Instance.GetContext(_MailboxId, false))
            {
                return context.MailboxContext.Items.AsNoTracking().Where(item => item.ItemId == itemId).FirstOrDefault();
            }
        }
        /// <summary>
        /// mail box contain all mail. Mail contain all folder
        /// </summary>
        /// <param name="mailbox"></param>
        /// <param name="foldersInCatalog"></param>
        /// <param name="addFolders"></param>
        /// <param name="updateFolders"></param>
        /// <param name="deleteFolders"></param>
        public virtual void UpdateFolderHierarchy( IMailboxDataSync mailbox, Dictionary<string, IFolderDataSync> foldersInCatalog, IList<IFolderDataSync> addFolders, IList<IFolderDataSync> updateFolders, IList<IFolderDataSync> deleteFolders)
        {
            if (CloudConfig.Instance.TestDisableDbAccess)
            {
                return;
            }
            // Applies one sync round's folder changes to the mailbox catalog, its directories and
            // the shared mailbox record, and selects this mailbox for the current thread first.
            _MailboxId = mailbox.Id;

            // Null lists become empty local lists; the caller's references are left as they were.
            if (addFolders == null)
            {
                addFolders = new List<IFolderDataSync>(0);
            }

            if (updateFolders == null)
            {
                updateFolders = new List<IFolderDataSync>(0);
            }

            if (deleteFolders == null)
            {
                deleteFolders = new List<IFolderDataSync>(0);
            }

            IList<IFolderDataSync> changedFolders;
            // When CheckFolders finds no added, deleted or differing folder, the database is not
            // opened and only an info line is logged.
            if (CheckFolders(addFolders, updateFolders, deleteFolders, foldersInCatalog, out changedFolders))
            {
                var addFolderDataValid = FolderSyncModel.NewFolderModels(addFolders, true);
                var deleteFolderValid = FolderSyncModel.NewFolderModels(deleteFolders, true);
                using (var context = SqLite.CatalogContextPool.Instance.GetContext(_MailboxId, false, "UpdateFolderHierarchyForFolder"))
                {
                    using (var transaction = context.StartTransaction())
                    {
                        // Deletes run before inserts, so a folder present in both lists is removed
                        // and then inserted again, with its directory deleted and recreated.
                        if(deleteFolderValid.Count() > 0)
                        {
                            //folders
                            (context.MailboxContext.Database.Connection as SQLiteConnection).BatchDelete(ExchangeTableInformation.FolderTableName, ExchangeTableInformation.DbName, deleteFolderValid);
                            foreach (var folder in deleteFolderValid)
                            {
                                    // Each deleted folder loses its directory and the item rows it
                                    // held.
                                    DeleteFolderFromSession(context.MailboxContext, folder, true);
                            }
                        }

                        //folders
                        if (addFolderDataValid.Count() > 0)
                        {
                            //folders
                            (context.MailboxContext.Database.Connection as SQLiteConnection).BatchInsert(ExchangeTableInformation.FolderTableName, ExchangeTableInformation.DbName, addFolderDataValid, true);
                            foreach (var folder in addFolderDataValid)
                            {
                                // Each inserted folder gets its directory under the data folder.
                                AddFolderToSession(context.MailboxContext, folder, true);
                            }

                            // The caller's add list is replaced by the models just inserted. The
                            // cast requires a List<IFolderDataSync>, and any other IList
                            // implementation throws InvalidCastException here.
                            addFolders.Clear();
                            ((List<IFolderDataSync>)addFolders).AddRange(addFolderDataValid);
                        }

                        //update
                        if (changedFolders != null)
                        {
                            // changedFolders can be non-null yet empty when update entries existed
                            // but none differed; the batch update then runs on an empty list.
                            var changedFolderValid = FolderSyncModel.NewFolderModels(changedFolders, true);
                            //folders
                            (context.MailboxContext.Database.Connection as SQLiteConnection).BatchUpdate(ExchangeTableInformation.FolderTableName, ExchangeTableInformation.DbName, changedFolderValid);

                            foreach (var folder in changedFolderValid)
                            {
                                // The stored version is looked up by FolderId and passed as the
                                // second argument, so the directory ensured is the one for the new
                                // model's path.
                                if (foldersInCatalog.TryGetValue(folder.FolderId, out var srcFolder))
                                {
                                    UpdateFolderDirectory(folder, srcFolder);
                                }
                            }
                        }
                        // The update list is replaced by models of every entry, not just the
                        // changed ones, under the same List cast.
                        if (updateFolders != null && updateFolders.Count > 0)
                        {
                            var updateFolderDataValid = FolderSyncModel.NewFolderModels(updateFolders, true);

                            updateFolders.Clear();
                            ((List<IFolderDataSync>)updateFolders).AddRange(updateFolderDataValid);

                        }
                        transaction.SetSuccess(true);
                    }
                }

                // After the transaction, rebuilds foldersInCatalog in place so the caller's
                // dictionary reflects this round's adds, updates and deletes.
                NewAllFoldersDic(foldersInCatalog, addFolders, updateFolders, deleteFolders);

                // Sorting the UniqueIds gives the mailbox record a folder list that does not
                // depend on dictionary order.
                var folderIds = foldersInCatalog.Select(m => { return m.Value.UniqueId; }).ToList();
                folderIds.Sort();
                PublicMailboxesCatalogAccess.Instance.UpdateMailbox(mailbox, folderIds);
            }
            else
            {
                LogFactory.LogInstance.WriteInfo("Not folder update. No db update.");
            }
        }
        /// <summary>
        /// Merges the folder dictionary with this round's changes. Added folders go in first, then
        /// updated ones, then existing entries whose key is not yet taken, and finally deleted Ids
        /// are removed. Because Dictionary.Add throws on a repeated key, an Id that appears in both
        /// the add and update lists, or twice in either, raises ArgumentException. Example: a
        /// catalog of {A, B} with add {C}, update {B'} and delete {A} collects C and B', keeps A,
        /// skips B, then removes A, leaving {C, B'}.
        /// </summary>
        protected void NewAllFoldersDic(Dictionary<string, IFolderDataSync> newDic, IList<IFolderDataSync> addFolderDataValid, IList<IFolderDataSync> updateFolderValid, IList<IFolderDataSync> deleteFolders)
        {
            //update
            Dictionary<string, IFolderDataSync> dic = new Dictionary<string, IFolderDataSync>(newDic.Count);
            foreach (var folder in addFolderDataValid)
            {
                var newFolder = FolderSyncModel.NewFolderModel(folder, true);
                dic.Add(newFolder.Id, newFolder);
            }

            foreach (var folder in updateFolderValid)
            {
                var newFolder = FolderSyncModel.NewFolderModel(folder, true);
                dic.Add(newFolder.Id, newFolder);
            }

            foreach (var folder in newDic)
            {
                if (!dic.ContainsKey(folder.Key))
                {
                    var newFolder = FolderSyncModel.NewFolderModel(folder.Value, true);
                    dic.Add(newFolder.Id, newFolder);
                }
            }

            foreach (var folder in deleteFolders)
            {
                if (dic.ContainsKey(folder.Id))
                {
                    dic.Remove(folder.Id);
                }
            }

            // Clearing and refilling instead of assigning a new dictionary keeps the caller's
            // reference pointing at the result.
            newDic.Clear();
            foreach (var folder in dic)
            {
                newDic.Add(folder.Key, folder.Value);
            }
        }
        /// <summary>
        /// 1.copy
        /// 2.compare use for collection assign
        /// </summary>
        /// <param name="addFolders"></param>
        /// <param name="updateFolders"></param>
        /// <param name="deleteFolders"></param>
        /// <param name="foldersInCatalog"></param>
        /// <param name="changedFolders">update folders(record differently in compare)</param>
        /// <returns></returns>
        private bool CheckFolders(IList<IFolderDataSync> addFolders, IList<IFolderDataSync> updateFolders, IList<IFolderDataSync> deleteFolders, Dictionary<string, IFolderDataSync> foldersInCatalog, out IList<IFolderDataSync> changedFolders)
        {
            // changedFolders collects update entries that are found in the catalog by FolderId and
            // that IsFolderEquals reports as different; entries missing from the catalog are
            // ignored. With three updates of which one differs, the list holds that one.
            changedFolders = null;
            if (updateFolders != null && updateFolders.Count > 0)
            {
                changedFolders = new List<IFolderDataSync>(updateFolders.Count);
                foreach (var newFolder in updateFolders)
                {
                    if (foldersInCatalog.TryGetValue(newFolder.FolderId, out var oldFolder))
                    {
                        if (!newFolder.IsFolderEquals(oldFolder))
                        {
                            changedFolders.Add(newFolder);
                        }
                    }
                }
            }

            // Returns true as soon as any folder changed, was added or was deleted, and false only
            // when all three are empty.
            if(changedFolders != null && changedFolders.Count > 0)
            {
                return true;
            }

            if (addFolders != null && addFolders.Count > 0)
            {
                return true;
            }

            if (deleteFolders != null && deleteFolders.Count > 0)
            {
                return true;
            }

            return false;
        }
    }
}
