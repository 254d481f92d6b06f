/*
 * Wraps CatalogAccess so that folder, item and mailbox calls run inside
 * FolderIdConvertForPublicFolder.DoAction scopes. Folders passed in get a scope opened with both
 * flags true, and that scope spans the base call. Returned collections are materialized first,
 * then handed to a scope with both flags false. The one exception is the item list from the
 * id-based lookup, which uses true. Each scope is disposed before the method returns, so callers
 * receive the objects after both entry to and exit from every scope, while the remaining overrides
 * forward to the base class unchanged.
 */
using Pellara.Office365.Exchange.Data.Com;
using Pellara.Office365.Exchange.Data.Increment;
using Pellara.Office365.Exchange.Data.Query;
using Pellara.Office365.Exchange.Progress;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.Restore
{
    public class CatalogAccessForPublic : CatalogAccess
    {
        /// <summary>
        /// The internal constructor takes only the catalog folder, while the public one also
        /// supplies a work folder; both hand their values straight to CatalogAccess.
        /// </summary>
        internal CatalogAccessForPublic(string catalogFolder)
            : base(catalogFolder)
        {
        }

        public CatalogAccessForPublic(string catalogFolder, string workFolder)
            : base(catalogFolder, workFolder)
        {
        }

        public override IEnumerable<IItemDataSync> GetFolderItemsFromCatalog(IFolderDataSync folder, IEnumerable<long> itemIds) 
        {
            using (FolderIdConvertForPublicFolder.DoAction(folder, true, true))
            {
                // ToList runs the base query once so the scope below acts on the same instances
                // that are returned; a deferred sequence enumerated again by the caller is not
                // guaranteed to yield those objects.
                var itemList = base.GetFolderItemsFromCatalog(folder, itemIds).ToList();

                // The cast binds the sequence overload of DoAction. Unlike the other result lists,
                // these items are scoped with both flags true. This inner scope is disposed before
                // the outer folder scope.
                using (FolderIdConvertForPublicFolder.DoAction((IEnumerable<IItemDataSync>)itemList, true, true))
                {
                    return itemList;
                }
            }
        }

        public override QueryResult<IFolderDataSync> GetFoldersForCom(long id, QueryCondition queryCondition, QueryPage queryPage, bool isOnlyGetCount = false)
        {
            // The same QueryResult object, paging data included, is returned; only its Items pass
            // through DoAction.
            var folderList = base.GetFoldersForCom(id, queryCondition, queryPage, isOnlyGetCount);

            using (FolderIdConvertForPublicFolder.DoAction(folderList.Items, false, false))
            {
                return folderList;
            }
        }

        public override IEnumerable<IFolderDataSync> GetFoldersFromCatalog(IMailboxDataSync mailboxInfo) 
        {
            var folders = base.GetFoldersFromCatalog(mailboxInfo).ToList();

            using (FolderIdConvertForPublicFolder.DoAction((IEnumerable<IFolderDataSync>)folders, false, false))
            {
                return folders;
            }
        }

        public override QueryResult<IItemDataSync> GetItemsForCom(long id, QueryCondition queryCondition, QueryPage queryPage, bool isOnlyGetCount = false)
        {
            var itemList = base.GetItemsForCom(id, queryCondition, queryPage, isOnlyGetCount);

            using (FolderIdConvertForPublicFolder.DoAction(itemList.Items, false, false))
            {
                return itemList;
            }
        }

        
        public override void UpdateFolderChildCountFromCatalog(IFolderDataSync folder)
        {
            // Only the folder is scoped, since the base method returns nothing to convert.
            using (FolderIdConvertForPublicFolder.DoAction(folder, true, true))
            {
                base.UpdateFolderChildCountFromCatalog(folder);
            }
        }

        protected internal override IEnumerable<EF.Data.ItemSyncModel> GetFolderItems(IFolderDataSync folder, int offset, int pageCount)
        {
            using (FolderIdConvertForPublicFolder.DoAction(folder, true, true))
            {
                var itemList = base.GetFolderItems(folder, offset, pageCount).ToList();

                // The EF ItemSyncModel rows are viewed as IItemDataSync for DoAction, but the list
                // keeps its EF element type for the caller.
                using (FolderIdConvertForPublicFolder.DoAction((IEnumerable<IItemDataSync>)itemList, false, false))
                {
                    return itemList;
                }
            }
        }

        /// <summary>
        /// Forwards both accessors to the base token without change.
        /// </summary>
        public override CancellationToken CancelToken
        {
            get
            {
                return base.CancelToken;
            }
            set
            {
                base.CancelToken = value;
            }
        }

        public override IEnumerable<IMailboxDataSync> GetAllMailboxFromCatalog()
        {
            var mailboxes=  base.GetAllMailboxFromCatalog().ToList();

            using (FolderIdConvertForPublicFolder.DoAction((IEnumerable<IMailboxDataSync>)mailboxes, false, false))
            {
                return mailboxes;
            }
        }

        public override Pellara.Office365.Exchange.DataProtect.Interface.Restore.ItemList GetFolderItemsFromCatalog(IFolderDataSync folder, int offset, int pageCount)
        {
            using (FolderIdConvertForPublicFolder.DoAction(folder, true, true))
            {
                var items =  base.GetFolderItemsFromCatalog(folder, offset, pageCount);

                // The outer folder scope stays open while the page's Items are scoped, so the two
                // scopes nest as in the id-based lookup.
                using (FolderIdConvertForPublicFolder.DoAction(items.Items, false, false))
                {
                    return items;
                }
            }
        }

        public override QueryResult<IMailboxDataSync> GetMailboxesForCom(QueryCondition queryCondition, QueryPage queryPage, bool isOnlyGetCount = false)
        {
            var mboxList = base.GetMailboxesForCom(queryCondition, queryPage, isOnlyGetCount);

            // The empty body opens and disposes the scope at once. This matches returning from
            // inside the scope, as the other methods do, because disposal also happens before the
            // return there.
            using (FolderIdConvertForPublicFolder.DoAction(mboxList.Items, false, false))
            {
            }
            return mboxList;
        }

        public override IEnumerable<IMailboxDataSync> GetMailboxsByIds(IEnumerable<Guid> mailboxIds)
        {
            var mboxList = base.GetMailboxsByIds(mailboxIds).ToList();

            using (FolderIdConvertForPublicFolder.DoAction((IEnumerable<IMailboxDataSync>)mboxList, false, false))
            {
            }
            return mboxList;
        }

        /// <summary>
        /// From here on, overrides call the base member directly and apply no conversion.
        /// </summary>
        public override void ImportItemError(Pellara.Office365.Exchange.Data.Increment.EwsImportResponseException ewsResponseError, int index)
        {
            base.ImportItemError(ewsResponseError, index);
        }

        public override void InitTaskSyncContext(ITaskSyncContext<IJobProgress> mainContext) 
        {
            base.InitTaskSyncContext(mainContext);
        }

        /// <summary>
        /// Reads and writes go straight to the base Progress.
        /// </summary>
        public override IJobProgress Progress
        {
            get
            {
                return base.Progress;
            }
            set
            {
                base.Progress = value;
            }
        }

        public override int QueryCountForCom(long id, QueryCondition queryCondition)
        {
            return base.QueryCountForCom(id, queryCondition);
        }

        /// <summary>
        /// Reads with the caller's buffer, offset and length unchanged and returns the base count
        /// as is.
        /// </summary>
        public override int ReadDataFromStorage(IImportItem importItem, byte[] buffer, int offset, int length)
        {
            return base.ReadDataFromStorage(importItem, buffer, offset, length);
        }

        /// <summary>
        /// Forwards both accessors to the base scheduler.
        /// </summary>
        public override TaskScheduler Scheduler
        {
            get
            {
                return base.Scheduler;
            }
            set
            {
                base.Scheduler = value;
            }
        }
    }
}
