/*
 * Keeps each list's SQLite backup database and the backup folder under _rootFolder in step for
 * list items and their files, file versions and attachments. Every entry point opens its own
 * context for the list from SharePointDbContextPool and works inside a transaction whose IsSuccess
 * flag is set only after all steps have run. Deletion reads the item's file, version and
 * attachment rows first, removes the matching disk files, then deletes child rows and finally the
 * list item row. Version and attachment sync narrows existing rows to the list items being
 * refreshed and hands them to UpdateAddDelete with a callback that removes disk files. A
 * breadth-first walk over folder UniqueIds gathers a folder with everything beneath it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using System.Data.SQLite;

using Pellara.Office365.Log;
using Pellara.Office365.SharePoint;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Db.DbModel;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.Network.Utils.File;
using DbModel = Pellara.Office365.SharePoint.DbModel;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    public partial class DataAccessForBackupChange
    {
        /// <summary>
        /// Returns each given folder plus every item below it, walking breadth-first from folder
        /// UniqueId to the items whose ParentFolderId equals it. For example, folder Id 5 (UniqueId
        /// G1) holding file Id 7 and folder Id 8 (UniqueId G2), with item Id 9 under G2, yields 5,
        /// 7, 8 and 9. Both tables are read whole into memory, so the walk issues no query per
        /// folder.
        /// </summary>
        private IEnumerable<ArcListItem> GetAllDescendListItemsOfFolderWithSelf(IEnumerable<ArcListItem> parentFolders, ArcSharePointDbContextBase context)
        {
            // Maps a list item Id to its folder row; the folder's UniqueId is the value that
            // children carry as ParentFolderId.
            var listItemFolders = context.ListContext.ArcListItemFolders
                .Select(m => m).ConvertToDictionary(m => m.ListItemId);

            // Groups every list item by ParentFolderId so a folder's children are found with one
            // lookup.
            var childListItemDic = new Dictionary<Guid, List<ArcListItem>>();
            foreach (var listItem in context.ListContext.ArcListItems.Select(m => m))
            {
                List<ArcListItem> children;
                if (!childListItemDic.TryGetValue(listItem.ParentFolderId, out children))
                {
                    children = new List<ArcListItem>();
                    childListItemDic.Add(listItem.ParentFolderId, children);
                }
                children.Add(listItem);
            }

            // Keyed by list item Id, so an item reached from two starting folders is returned
            // once.
            var result = new Dictionary<int, ArcListItem>();

            // Shared across all starting folders: a folder UniqueId already dequeued is not queued
            // again, so overlapping subtrees are walked once.
            HashSet<Guid> processesFolder = new HashSet<Guid>();
            Queue<Guid> queue = new Queue<Guid>();

            foreach (var parentFolder in parentFolders)
            {
                // The starting folder is included even when it has no folder row and so
                // contributes no children.
                result[parentFolder.Id] = parentFolder;

                if (listItemFolders.TryGetValue(parentFolder.Id, out ArcListItemFolder parentFolderInfo))
                    if (false == processesFolder.Contains(parentFolderInfo.UniqueId))
                    {
                        queue.Enqueue(parentFolderInfo.UniqueId);
                    }

                // The queue is drained for each starting folder before the next one is taken.
                while (0 < queue.Count)
                {
                    var top = queue.Dequeue();
                    processesFolder.Add(top);

                    List<ArcListItem> children;
                    if (childListItemDic.TryGetValue(top, out children))
                    {
                        foreach (var item in children)
                        {
                            result[item.Id] = item;
                            // Only folder-type items that also have a folder row are descended
                            // into; files and folders without a row end the branch.
                            if (item.FileSystemObjectType == (int)Network.Model.FileSystemType.Folder)
                            {
                                if (listItemFolders.TryGetValue(item.Id, out ArcListItemFolder itemFolderInfo))
                                {
                                    if (false == processesFolder.Contains(itemFolderInfo.UniqueId))
                                    {
                                        queue.Enqueue(itemFolderInfo.UniqueId);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            listItemFolders = null;
            // Empty when parentFolders is empty.
            return result.Values;
        }

         /// <summary>
         /// Removes one list item and its rows in the seven item-linked tables from the list's
         /// database, leaving disk files alone. Any exception is logged at info level and
         /// swallowed, so the caller cannot tell whether the rows were removed.
         /// </summary>
         internal void DeleteListInfo(int Id,Guid listId)
        {
            try
            {
                using (var itemKeyDbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
                {
                    using(var transaction = itemKeyDbContext.UsingTransaction())
                    {
                     // The child tables link to the item through a ListItemId column, so one
                     // parameter set serves all seven deletes.
                     var parameters = new Dictionary<string, object>() { { "ListItemId", Id } };

                        //Delete Row from Pellara.Office365.SharePoint.DbModel.ArcListItemData

                        //Delete Row from Pellara.Office365.SharePoint.DbModel.ArcFile

                        //Delete Row from Pellara.Office365.SharePoint.DbModel.ArcFileVersion

                        //Delete Row from Pellara.Office365.SharePoint.DbModel.ArcAttachment

                        //Delete Row from Pellara.Office365.SharePoint.DbModel.ArcListItemAttachmentDisk

                        //Delete Row from Pellara.Office365.SharePoint.DbModel.ArcListItemDisk

                        //Delete Row from Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk

                        TableInformationForSqlite.Delete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcListItemDataTableName, SharePointTableInformation.DbName, parameters, typeof(ArcListItemData));
                        TableInformationForSqlite.Delete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcFileTableName, SharePointTableInformation.DbName, parameters, typeof(ArcFile));
                        TableInformationForSqlite.Delete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcFileVersionTableName, SharePointTableInformation.DbName, parameters, typeof(ArcFileVersion));
                        TableInformationForSqlite.Delete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcAttachmentTableName, SharePointTableInformation.DbName, parameters, typeof(ArcAttachment));
                        TableInformationForSqlite.Delete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcListItemAttachmentDiskTableName, SharePointTableInformation.DbName, parameters, typeof(ArcListItemAttachmentDisk));
                        TableInformationForSqlite.Delete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcListItemDiskTableName, SharePointTableInformation.DbName, parameters, typeof(ArcListItemDisk));
                        TableInformationForSqlite.Delete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcListItemFileDiskTableName, SharePointTableInformation.DbName, parameters, typeof(ArcListItemFileDisk));


                        // The list item row matches on its own Id column and is deleted after the
                        // rows that point to it.
                        var parameter =
                            new Dictionary<string, object> () {
                                { "Id", Id }
                            };
                        TableInformationForSqlite.Delete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcListItemTableName, SharePointTableInformation.DbName, parameter, typeof(ArcListItem));

                        // Reached only when every delete above returned without throwing.
                        transaction.IsSuccess = true;
                    }
                }
            }
            catch(Exception ex)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("Exception DeleteInfo : {0}",ex.Message));
            }
        }
        /// <summary>
        /// Removes a list item's attachment, file and version files from disk, then its data, file,
        /// version and attachment rows, then the item row, all in one transaction on the list's
        /// database. Unlike DeleteListInfo it lets exceptions reach the caller.
        /// </summary>
        private void DeleteListItem(Guid listId,ArcListItem deleteListItem, bool isParentDelete = false)
        {
            using (var itemKeyDbContext = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                using (var transaction = itemKeyDbContext.UsingTransaction())
                {
                    var parameters = new Dictionary<string, object>() { { "ListItemId", deleteListItem.Id } };

                    // The rows are read before any delete because the disk paths are built from
                    // their URLs, names and relative paths.
                    var attachments = TableInformationForSqlite.Query<ArcAttachment>(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcAttachmentTableName, SharePointTableInformation.DbName, parameters, null);
                    var files = TableInformationForSqlite.Query<ArcFile>(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcFileTableName, SharePointTableInformation.DbName, parameters, null);
                    var fileVersions = TableInformationForSqlite.Query<ArcFileVersion>(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcFileVersionTableName, SharePointTableInformation.DbName, parameters, null);

                    //Delete Disk File
                    foreach (var attachment in attachments)
                    {
                        string absolutionPath = FileUploadAndDownloadService.GetAttachmentAbsolutionPath(_rootFolder, attachment.ServerRelativeUrl, attachment.FileName);
                        // A missing file is skipped, so a disk file already gone does not stop the
                        // rows from being deleted.
                        if (IOEx.FileExist(absolutionPath)) IOEx.FileDelete(absolutionPath);
                    }
                    foreach (var file in files)
                    {
                        // Current files are located by server URL, version label and name, not by
                        // a stored path.
                        string absolutionPath = FileUploadAndDownloadService.GetFileAbsolutionPath(_rootFolder, file.ServerRelativeUrl, file.UIVersionLabel, file.Name);
                        if (IOEx.FileExist(absolutionPath)) IOEx.FileDelete(absolutionPath);
                    }
                    foreach (var fileVersion in fileVersions)
                    {
                        // Version rows keep a path relative to _rootFolder, combined here into an
                        // absolute one.
                        string absolutionPath = IOEx.PathCombine(_rootFolder, fileVersion.DiskRelativePath);
                        if (IOEx.FileExist(absolutionPath)) IOEx.FileDelete(absolutionPath);
                    }


                    //Delete Row from Pellara.Office365.SharePoint.DbModel.ArcListItemData

                    //Delete Row from Pellara.Office365.SharePoint.DbModel.ArcFile

                    //Delete Row from Pellara.Office365.SharePoint.DbModel.ArcFileVersion

                    //Delete Row from Pellara.Office365.SharePoint.DbModel.ArcAttachment

                    TableInformationForSqlite.Delete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcListItemDataTableName, SharePointTableInformation.DbName, parameters, typeof(ArcListItemData));
                    TableInformationForSqlite.Delete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcFileTableName, SharePointTableInformation.DbName, parameters, typeof(ArcFile));
                    TableInformationForSqlite.Delete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcFileVersionTableName, SharePointTableInformation.DbName, parameters, typeof(ArcFileVersion));
                    TableInformationForSqlite.Delete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcAttachmentTableName, SharePointTableInformation.DbName, parameters, typeof(ArcAttachment));


                    // The item row is removed by model rather than by a parameter dictionary,
                    // after its child rows.
                    TableInformationForSqlite.BatchDelete(itemKeyDbContext.Context.Database, SharePointTableInformation.ArcListItemTableName, SharePointTableInformation.DbName, new List<ArcListItem>(1) { deleteListItem });                    
                    transaction.IsSuccess = true;
                }
            }
        }
        /// <summary>
        /// Syncs stored version rows with newly read ones, only for list items present in
        /// newFileVersions. For example, new versions for items 3 and 4 with stored rows for items
        /// 3, 4 and 6 compare just items 3 and 4; item 6 rows are left as they are.
        /// </summary>
        private void DdlListFileVersions(List<ArcFileVersion> fileVersionKeys, List<ArcFileVersion> newFileVersions, ArcSharePointDbContextBase context, IDisposalUtil transaction=null)
        {
            var listItemIds = newFileVersions.Select(m => m.ListItemId).ConvertToHash();
            // Lazy filter; it runs when UpdateAddDelete enumerates it, against the hash built
            // above.
            var oldLibraryFileVersions = fileVersionKeys.Where(m => listItemIds.Contains(m.ListItemId));

            // DeleteFileVersionFiles is passed as the callback so version rows that
            // UpdateAddDelete hands to it also lose their disk files.
            UpdateAddDelete(context, oldLibraryFileVersions, newFileVersions,
                SharePointTableInformation.ArcFileVersionTableName, SharePointTableInformation.DbName, typeof(ArcFileVersion), transaction, false, DeleteFileVersionFiles);
        }
        /// <summary>
        /// Deletes the disk file for each version row passed in; a failed file delete is logged and
        /// the loop goes on, while an element that is not an ArcFileVersion throws
        /// NotSupportedException and stops the remaining deletes.
        /// </summary>
        private void DeleteFileVersionFiles(IEnumerable<IKeyOper> fileVersionItems)
        {
            foreach (var item in fileVersionItems)
            {
                ArcFileVersion asDbModel = item as ArcFileVersion;
                if (null != asDbModel)
                {
                    try
                    {
                        DeleteFileVersionFile(asDbModel);
                    }
                    catch (Exception ex)
                    {
                        LogFactory.LogInstance.WriteError(string.Format("Delete file [{0}] failed [{1}].", asDbModel.DiskRelativePath, ex.Message));
                    }
                }
                else throw new NotSupportedException("Code error, version is null");
            }
        }
        private void DeleteFileVersionFile(ArcFileVersion fileVersion)
        {
			// The path is the stored DiskRelativePath under _rootFolder; nothing is deleted when
			// the file does not exist.
			string absolutionPath = IOEx.PathCombine(_rootFolder, fileVersion.DiskRelativePath);
			if (IOEx.FileExist(absolutionPath)) IOEx.FileDelete(absolutionPath);
		}
        /// <summary>
        /// Same narrowing as DdlListFileVersions, applied to attachment rows: only list items
        /// present in newAttachments have their stored attachments compared, added, updated or
        /// removed.
        /// </summary>
        private void DdlListItemAttachments(List<ArcAttachment> attachmentsKeys, List<ArcAttachment> newAttachments, ArcSharePointDbContextBase context, IDisposalUtil transaction=null)
        {
            var listItemIds = newAttachments.Select(m => m.ListItemId).ConvertToHash();
            var oldListItemAttachments = attachmentsKeys.Where(m => listItemIds.Contains(m.ListItemId));

            // DeleteAttachmentFiles is the callback through which removed attachment rows lose
            // their disk files.
            UpdateAddDelete(context, oldListItemAttachments, newAttachments,
                SharePointTableInformation.ArcAttachmentTableName, SharePointTableInformation.DbName, typeof(ArcAttachment), transaction, false, DeleteAttachmentFiles);
        }
        /// <summary>
        /// Deletes the disk file for each attachment row passed in; a failed delete is logged with
        /// its URL and file name and the loop continues, while a non-ArcAttachment element throws
        /// and ends the loop.
        /// </summary>
        private void DeleteAttachmentFiles(IEnumerable<IKeyOper> attachments)
        {
            foreach (var attachment in attachments)
            {
                ArcAttachment asDbModel = attachment as ArcAttachment;
                if (null != asDbModel)
                {
                    try
                    {
                        DeleteAttachmentFile(asDbModel);
                    }
                    catch (Exception ex)
                    {
                        LogFactory.LogInstance.WriteError(string.Format("Delete attachment [{0}][{1}] failed [{2}].", asDbModel.ServerRelativeUrl, asDbModel.FileName, ex.Message));
                    }
                }
                else throw new NotSupportedException("Code error, attatchment is null");
            }
        }
        private void DeleteAttachmentFile(ArcAttachment attachment)
        {
			// Attachments have no stored disk path; the location is rebuilt from _rootFolder, the
			// server URL and the file name.
			string absolutionPath = FileUploadAndDownloadService.GetAttachmentAbsolutionPath(_rootFolder, attachment.ServerRelativeUrl, attachment.FileName);
			if (IOEx.FileExist(absolutionPath)) IOEx.FileDelete(absolutionPath);
		}
        /// <summary>
        /// Loads every file version row of the list's database, not just one item's, for use as
        /// fileVersionKeys in DdlListFileVersions.
        /// </summary>
        private List<ArcFileVersion> QueryFileVersionKeys(Guid listId, IDisposalUtil transaction=null)
        {
            using (var context = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                // ToList runs inside the using block, so the rows are in memory before the context
                // is disposed.
                return Query(context, (c, t) => { return c.ListContext.ArcFileVersions.Select(m => m).ToList(); }, transaction);
            }
        }
        /// <summary>
        /// Loads every attachment row of the list's database, the source of attachmentsKeys for
        /// DdlListItemAttachments.
        /// </summary>
        private List<ArcAttachment> QueryListAttachmentKeys(Guid listId, IDisposalUtil transaction=null)
        {
            using (var context = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                return Query(context, (c, t) => { return c.ListContext.ArcAttachments.Select(m => m).ToList(); }, transaction);
            }
        }

        /// <summary>
        /// Writes one incomplete-item record for a list item, inserting or updating depending on
        /// whether a row with its ListItemId already exists.
        /// </summary>
        internal void UpdateListItemIncompleted(Guid listId, ArcListItemIncomplete arcListItemIncomplete, IDisposalUtil transaction=null)
        {
            using (var context = SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                Execute(context, (c, t) =>
                {
                    // The existence check reads the ArcListItemFailed set on the context, matched
                    // by ListItemId.
                    int count = c.ListContext.ArcListItemFailed.Where(m => m.ListItemId == arcListItemIncomplete.ListItemId).Count();

                    // No matching row gives an insert into the incomplete table; one or more gives
                    // an update of the record there.
                    if(count == 0)
                        TableInformationForSqlite.BatchInsert(c.Context.Database, SharePointTableInformation.ArcListItemIncompleteTableName, SharePointTableInformation.DbName, new List<ArcListItemIncomplete>(1) { arcListItemIncomplete }, true);
                    else
                        TableInformationForSqlite.BatchUpdate(c.Context.Database, SharePointTableInformation.ArcListItemIncompleteTableName, SharePointTableInformation.DbName, new List<ArcListItemIncomplete>(1) { arcListItemIncomplete });
                }, transaction);
            }
        }
    }
}
