/*
 * Saves one batch of changed SharePoint list items into the backup database: the items and their
 * disk records, item data, folders and attachments. Each step loads the keys already stored, sorts
 * the incoming rows into insert and update lists, and writes them with batch calls. DllListItem
 * also builds a download result per item in fileDownloadingResult and records in listItemIsAdd
 * whether each item was inserted or updated. The attachment step and the
 * AddToFileDownloadingResult helpers read both maps and throw when an item is missing, so
 * DllListItem must run first for the same items. Deleted items only change disk records here.
 */
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    public partial class DataAccessForBackupChange
    {
        #region dll
        /// <summary>
        /// Writes attachment rows and their disk rows for the batch. Attachments of each package
        /// are sorted against the stored attachment keys. Disk rows are sorted both for packages
        /// and for deleted item ids. After the writes, every non-deleted disk row is added to the
        /// item's download result.
        /// </summary>
        private void DllListItemAttachment(ArcSharePointDbContextBase c, Dictionary<int, IArcListFileCollections> fileDownloadingResult, HashSet<int> allDeleteItem, List<ListItemPackage> totalListItemPackages, Dictionary<int, bool> listItemIsAdd, int totalUpdateCount)
        {
            List<ArcListItemAttachmentDisk> attachmentInDiskForBatchInsert = new List<ArcListItemAttachmentDisk>(totalUpdateCount);
            List<ArcListItemAttachmentDisk> attachmentInDiskForBatchUpdate = new List<ArcListItemAttachmentDisk>(totalUpdateCount);

            // Both stay null when totalUpdateCount is zero, because the disk table is then not
            // queried, and that null dictionary is what the Check helpers below receive.
            IEnumerable<ArcListItemAttachmentDisk> attachmentInDisks = null;
            Dictionary<int, Dictionary<string, ArcListItemAttachmentDisk>> attachmentDiskDic = null;
            // Collects the attachments written in this call so that
            // DefaultFileCollection.NewAttachment can use them when building download results at
            // the end.
            ListAttachmentInfos attachmengInfos = new ListAttachmentInfos(totalUpdateCount);
            if (totalUpdateCount > 0)
            {
                attachmentInDisks = c.Context.Database.Query<ArcListItemAttachmentDisk>(SharePointTableInformation.ArcListItemAttachmentDiskTableName,
                SharePointTableInformation.DbName, null,
                SelectFields: ArcListItemAttachmentDisk.GetSelectFields());

                // Two-level lookup of stored disk rows, by list item id and then by file name:
                // item 7 with "a.txt" and "b.txt" gives one outer entry holding two inner entries.
                attachmentDiskDic = attachmentInDisks.ConvertToDictionaryDic(q => q.ListItemId, q => q.FileName);
            }



            // Uses the package count for capacity, because a package may carry any number of
            // attachments.
            if (totalListItemPackages.Count() > 0)
            {
                List<ArcAttachment> attachmentForUpdate = new List<ArcAttachment>(totalListItemPackages.Count());
                List<ArcAttachment> attachmentForInsert = new List<ArcAttachment>(totalListItemPackages.Count());

                var listItemAttachments = c.Context.Database.Query<ArcAttachment>(SharePointTableInformation.ArcAttachmentTableName,
                   SharePointTableInformation.DbName, null,
                   SelectFields: new List<string>() { "ListItemId", "FileName" });

                // Only ListItemId and FileName are loaded, so the key from GetKeyHashCodeOfDb must
                // depend on those two fields alone for stored rows to match incoming ones.
                Dictionary<long, ArcAttachment> listItemAttachmentsD = listItemAttachments.ConvertToDictionary(q => q.GetKeyHashCodeOfDb());

                foreach (var totalListItemPackage in totalListItemPackages)
                {
                    if (totalListItemPackage.ListItemAttachments != null && totalListItemPackage.ListItemAttachments.Count() > 0)
                    {
                        foreach (var packageAttachment in totalListItemPackage.ListItemAttachments)
                        {
                            // Puts each attachment in the insert list or the update list,
                            // depending on whether its key is already stored.
                            CheckListItemAttachmentUpdateOrInsert(listItemAttachmentsD, packageAttachment, attachmentForInsert, attachmentForUpdate);
                        }


                        // Compares this item's attachments with its stored disk rows keyed by file
                        // name. The results land in the disk insert and update lists written
                        // further down.
                        CheckListItemAttachmentUpdateOrDeleteInDisk(attachmentDiskDic, totalListItemPackage.ListItemAttachments, totalListItemPackage.ListItem.Id, attachmentInDiskForBatchInsert, attachmentInDiskForBatchUpdate);
                    }
                }

                if (attachmentForInsert.Count > 0)
                {
                    c.Context.Database.BatchInsert<ArcAttachment>(SharePointTableInformation.ArcAttachmentTableName,
                   SharePointTableInformation.DbName, attachmentForInsert);
                    // Must run before the AddToFileDownloadingResult calls below, which pass
                    // attachmengInfos on to NewAttachment.
                    attachmengInfos.AddAttachments(attachmentForInsert);
                }

                if (attachmentForUpdate.Count > 0)
                {
                    c.Context.Database.BatchUpdate<ArcAttachment>(SharePointTableInformation.ArcAttachmentTableName,
                   SharePointTableInformation.DbName, attachmentForUpdate);
                    // Updated attachments are recorded too, so disk rows for changed files also
                    // find their attachment information.
                    attachmengInfos.AddAttachments(attachmentForUpdate);
                }


            }


            // Deleted items produce only disk-row updates, never inserts, since this overload
            // takes only the update list.
            if (allDeleteItem.Count > 0)
            {
                foreach (var itemId in allDeleteItem)
                {
                    CheckListItemAttachmentUpdateOrDeleteInDisk(attachmentDiskDic, itemId, attachmentInDiskForBatchUpdate);

                }
            }

            if (attachmentInDiskForBatchInsert.Count > 0)
            {
                c.Context.Database.BatchInsert<ArcListItemAttachmentDisk>(SharePointTableInformation.ArcListItemAttachmentDiskTableName,
                SharePointTableInformation.DbName, attachmentInDiskForBatchInsert);

                // Throws if any non-deleted row belongs to an item that has no entry in
                // listItemIsAdd or fileDownloadingResult, which DllListItem fills.
                AddToFileDownloadingResult(fileDownloadingResult, attachmentInDiskForBatchInsert, listItemIsAdd, attachmengInfos);
            }


            if (attachmentInDiskForBatchUpdate.Count > 0)
            {
                // GetUpdateFields limits which disk columns the update writes.
                c.Context.Database.BatchUpdate<ArcListItemAttachmentDisk>(SharePointTableInformation.ArcListItemAttachmentDiskTableName,
                SharePointTableInformation.DbName, attachmentInDiskForBatchUpdate, ArcListItemAttachmentDisk.GetUpdateFields());
                AddToFileDownloadingResult(fileDownloadingResult, attachmentInDiskForBatchUpdate, listItemIsAdd, attachmengInfos);
            }

        }


        /// <summary>
        /// Inserts or updates the folder row carried by each package. Packages without a folder are
        /// skipped. Stored rows are matched by ListItemId only.
        /// </summary>
        private void DllListItemFolder(ArcSharePointDbContextBase c, List<ListItemPackage> totalListItemPackages)
        {
            if (totalListItemPackages.Count() > 0)
            {
                List<ArcListItemFolder> listItemForUpdate = new List<ArcListItemFolder>(totalListItemPackages.Count());
                List<ArcListItemFolder> listItemForInsert = new List<ArcListItemFolder>(totalListItemPackages.Count());

                var ListItemFolders = c.Context.Database.Query<ArcListItemFolder>(SharePointTableInformation.ArcListItemFolderTableName,
                   SharePointTableInformation.DbName, null,
                   SelectFields: new List<string>() { "ListItemId" });

                Dictionary<int, ArcListItemFolder> listItemFoldersD = ListItemFolders.ConvertToDictionary(q => q.ListItemId);

                foreach (var totalListItemPackage in totalListItemPackages)
                {
                    if (totalListItemPackage.listItemFolder != null)
                    {
                        CheckListItemFolderUpdateOrInsert(listItemFoldersD, totalListItemPackage.listItemFolder, listItemForInsert, listItemForUpdate);
                    }
                }
                // Dropping these references lets the loaded rows be collected before the batch
                // writes run.
                ListItemFolders = null;
                listItemFoldersD = null;
                if (listItemForInsert.Count > 0)
                {
                    c.Context.Database.BatchInsert<ArcListItemFolder>(SharePointTableInformation.ArcListItemFolderTableName,
                   SharePointTableInformation.DbName, listItemForInsert);
                }

                listItemForInsert = null;

                if (listItemForUpdate.Count > 0)
                {
                    c.Context.Database.BatchUpdate<ArcListItemFolder>(SharePointTableInformation.ArcListItemFolderTableName,
                   SharePointTableInformation.DbName, listItemForUpdate);
                }
                listItemForUpdate = null;

            }


        }
        /// <summary>
        /// Inserts or updates item data rows matched by ListItemId. addCount only sizes the insert
        /// list; the list still grows if more rows are new.
        /// </summary>
        private void DllListItemData(int addCount, ArcSharePointDbContextBase c, List<ListItemPackage> totalListItemPackages)
        {
            if (totalListItemPackages.Count() > 0)
            {

                List<ArcListItemData> listItemForUpdate = new List<ArcListItemData>(totalListItemPackages.Count);
                List<ArcListItemData> listItemForInsert = new List<ArcListItemData>(addCount);

                // Only primary key columns are loaded, which is enough to tell existing rows from
                // new ones.
                var ListItemDatas = c.Context.Database.Query<ArcListItemData>(SharePointTableInformation.ArcListItemDataTableName,
                   SharePointTableInformation.DbName, null,
                   SelectFields: ArcListItemData.GetPrimaryKey());

                Dictionary<int, ArcListItemData> listItemDatasD = ListItemDatas.ConvertToDictionary(q => q.ListItemId);

                foreach (var totalListItemPackage in totalListItemPackages)
                {
                    if (totalListItemPackage.ListItemData != null)
                    {
                        CheckListItemDataUpdateOrInsert(listItemDatasD, totalListItemPackage.ListItemData, listItemForInsert, listItemForUpdate);
                    }
                }
                if (listItemForInsert.Count > 0)
                {
                    c.Context.Database.BatchInsert<ArcListItemData>(SharePointTableInformation.ArcListItemDataTableName,
                   SharePointTableInformation.DbName, listItemForInsert);

                }

                if (listItemForUpdate.Count > 0)
                {
                    c.Context.Database.BatchUpdate<ArcListItemData>(SharePointTableInformation.ArcListItemDataTableName,
                   SharePointTableInformation.DbName, listItemForUpdate);
                }
            }
        }

        /// <summary>
        /// Writes the list item rows and their disk rows, and creates the download result entries
        /// that the attachment and file steps later read. Any exception is logged and rethrown
        /// unchanged.
        /// </summary>
        private void DllListItem(int addCount, IEnumerable<ArcListItem> deleteListItems, ArcSharePointDbContextBase c, int count, Dictionary<int, IArcListFileCollections> fileDownloadingResult, List<ListItemPackage> totalListItemPackages, Dictionary<string, Guid> folderUrl2FolderId, Dictionary<int, bool> listItemIsAdd)
        {
            try
            {
                // A null deleteListItems counts as no deletions, so the loop below is skipped.
                int deleteCount = deleteListItems == null ? 0 : deleteListItems.Count();
                // The disk lists are sized from the deletion count but grow to hold the package
                // rows as well.
                List<ArcListItemDisk> listItemInDiskForInsert = new List<ArcListItemDisk>(deleteCount);
                List<ArcListItemDisk> listItemInDiskForUpdate = new List<ArcListItemDisk>(deleteCount);

                var allListItemDisk = c.Context.Database.Query<ArcListItemDisk>(SharePointTableInformation.ArcListItemDiskTableName,
                    SharePointTableInformation.DbName, null,
                    SelectFields: new List<string>() { "ListItemId" });

                Dictionary<int, ArcListItemDisk> listItemDiskD = allListItemDisk.ConvertToDictionary(q => q.ListItemId);

                // Deleted items are marked first, with the flag true; packages follow with the
                // flag false.
                if (deleteCount > 0)
                {
                    foreach (var deleteListItem in deleteListItems)
                    {
                        CheckListItemUpdateOrDeleteInDisk(listItemDiskD, deleteListItem, true, listItemInDiskForInsert, listItemInDiskForUpdate);
                    }
                }

                if (totalListItemPackages.Count() > 0)
                {
                    List<ArcListItem> listItemForUpdate = new List<ArcListItem>(count);
                    List<ArcListItem> listItemForInsert = new List<ArcListItem>(addCount);

                    var listItems = c.Context.Database.Query<ArcListItem>(SharePointTableInformation.ArcListItemTableName,
                       SharePointTableInformation.DbName, null,
                       SelectFields: new List<string>() { "Id" });

                    Dictionary<int, ArcListItem> listItemsD = listItems.ConvertToDictionary(q => q.Id);

                    foreach (var totalListItemPackage in totalListItemPackages)
                    {
                        Guid folderId;
                        // Resolves the parent folder from the item's directory URL. An unknown URL
                        // sets Guid.Empty, so the item is stored without a parent folder.
                        if (folderUrl2FolderId.TryGetValue(totalListItemPackage.ListItem.DirUrl, out folderId))
                            totalListItemPackage.ListItem.ParentFolderId = folderId;
                        else
                            totalListItemPackage.ListItem.ParentFolderId = Guid.Empty;

                        CheckListItemUpdateOrInsert(listItemsD, totalListItemPackage.ListItem, listItemForInsert, listItemForUpdate);
                        CheckListItemUpdateOrDeleteInDisk(listItemDiskD, totalListItemPackage.ListItem, false, listItemInDiskForInsert, listItemInDiskForUpdate);
                        // Creates a new entry for the item, replacing any earlier one. The version
                        // count is 0 whenever there is no file: no file gives 0, a file with null
                        // versions gives 0, and a file with 3 versions gives 3.
                        NewFileDownloadResult(fileDownloadingResult, totalListItemPackage.ListItem.Id, totalListItemPackage.ListItem.DisplayName,
                            totalListItemPackage.ListItemAttachments == null ? 0 : totalListItemPackage.ListItemAttachments.Count(), totalListItemPackage.ListItemFile != null,
                            totalListItemPackage.ListItemFile == null ? 0 : totalListItemPackage.ListItemFileVersions == null ? 0 : totalListItemPackage.ListItemFileVersions.Count());
                    }

                    if (listItemForInsert.Count > 0)
                    {
                        c.Context.Database.BatchInsert<ArcListItem>(SharePointTableInformation.ArcListItemTableName,
                       SharePointTableInformation.DbName, listItemForInsert);

                        // Marks each inserted item as added in both maps. The attachment step
                        // relies on this status being present for every item it touches.
                        foreach (var item in listItemForInsert)
                        {
                            listItemIsAdd[item.Id] = true;
                            SetFileDownloadResultChangeStatus(fileDownloadingResult, item.Id, true);
                        }
                    }

                    if (listItemForUpdate.Count > 0)
                    {
                        c.Context.Database.BatchUpdate<ArcListItem>(SharePointTableInformation.ArcListItemTableName,
                       SharePointTableInformation.DbName, listItemForUpdate);

                        // Updated items get false, so listItemIsAdd holds one status for every
                        // package item written.
                        foreach (var item in listItemForUpdate)
                        {
                            listItemIsAdd[item.Id] = false;
                            SetFileDownloadResultChangeStatus(fileDownloadingResult, item.Id, false);
                        }
                    }


                }

                if (listItemInDiskForInsert.Count > 0)
                {
                    c.Context.Database.BatchInsert<ArcListItemDisk>(SharePointTableInformation.ArcListItemDiskTableName,
                    SharePointTableInformation.DbName, listItemInDiskForInsert);
                }
                else
                {
                    // An empty list is only logged; no insert is attempted.
                    LogFactory.LogInstance.WriteLog(LogLevel.WARN, string.Format("listItemInDiskForUpdate.Count is 0 for BatchInsert"));
                }

                if (listItemInDiskForUpdate.Count > 0)
                {
                    c.Context.Database.BatchUpdate<ArcListItemDisk>(SharePointTableInformation.ArcListItemDiskTableName,
                    SharePointTableInformation.DbName, listItemInDiskForUpdate);
                }
                else
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.WARN, string.Format("listItemInDiskForUpdate.Count is 0 for BatchUpdate"));
                }
            }
            catch (Exception ex)
            {
                // The warning carries message and stack, and throw; rethrows the original
                // exception with its stack intact.
                LogFactory.LogInstance.WriteLog(LogLevel.WARN, string.Format("Metadata error occured: {0}, Stack: {1}", ex.Message, ex.StackTrace));
                throw;
            }
        }
        #endregion

        #region Save File Downloading Result
        /// <summary>
        /// Stamps the result with local time, and the indexer overwrites an existing entry for the
        /// same id.
        /// </summary>
        private void NewFileDownloadResult(Dictionary<int, IArcListFileCollections> fileReuslt, int listItemId, string listItemDisplayName, int attachmentCount, bool hasFile, int fileVersionCount)
        {
            fileReuslt[listItemId] = new DefaultFileCollection(DateTime.Now, listItemDisplayName, attachmentCount, hasFile, fileVersionCount);
        }

        /// <summary>
        /// The indexer throws KeyNotFoundException if NewFileDownloadResult has not created the
        /// entry for this id.
        /// </summary>
        private void SetFileDownloadResultChangeStatus(Dictionary<int, IArcListFileCollections> fileReuslt, int listItemId, bool isAdd)
        {
            fileReuslt[listItemId].SetChangeResult(isAdd);
        }


        /// <summary>
        /// Adds each non-deleted attachment disk row to its item's download result. A row whose
        /// item lacks a status in listItemIsAdd or an entry in fileDownloadingResult stops the
        /// whole call with an exception.
        /// </summary>
        private void AddToFileDownloadingResult(Dictionary<int, IArcListFileCollections> fileDownloadingResult, List<ArcListItemAttachmentDisk> attachmentDisks, Dictionary<int, bool> listItemIsAdd, ListAttachmentInfos attachmengInfos)
        {
            foreach (var attachmentDisk in attachmentDisks)
            {
                // Deleted disk rows have nothing to download and are skipped.
                if (!attachmentDisk.IsDeleted)
                {
                    IArcListFileCollections r;
                    bool isChange;
                    if (!listItemIsAdd.TryGetValue(attachmentDisk.ListItemId, out isChange))
                    {
                        throw new Exception(string.Format("The data is not right. can't find the list item {0} status. the attachment is {1}.", attachmentDisk.ListItemId, attachmentDisk.FileName));
                    }
                    if (!fileDownloadingResult.TryGetValue(attachmentDisk.ListItemId, out r))
                    {
                        throw new Exception(string.Format("The data is not right. can't find the list item {0} status.", attachmentDisk.ListItemId));
                    }
                    // Builds the attachment from the disk row together with attachment information
                    // gathered during the same write.
                    r.AddAttachment(DefaultFileCollection.NewAttachment(attachmentDisk, attachmengInfos));
                }

            }

        }
        /// <summary>
        /// Same checks as the attachment overload, but for file disk rows. Each row becomes either
        /// the item's latest file or one of its versions.
        /// </summary>
        private void AddToFileDownloadingResult(Dictionary<int, IArcListFileCollections> fileDownloadingResult, List<ArcListItemFileDisk> fileDisks, Dictionary<int, bool> listItemIsAdd, ListFileInfos fileInfos)
        {
            foreach (var fileDisk in fileDisks)
            {
                if (!fileDisk.IsDeleted)
                {
                    IArcListFileCollections r;
                    bool isChange;
                    if (!listItemIsAdd.TryGetValue(fileDisk.ListItemId, out isChange))
                    {
                        throw new Exception(string.Format("The data is not right. can't find the list item {0} status. the file is {1}.", fileDisk.ListItemId, fileDisk.LocalPath));
                    }
                    if (!fileDownloadingResult.TryGetValue(fileDisk.ListItemId, out r))
                    {
                        throw new Exception(string.Format("The data is not right. can't find the list item {0} status. can find file.", fileDisk.ListItemId));
                    }

                    // Id 0 marks the current file: a row with Id 0 goes to SetLatestFile, while a
                    // row with Id 5 goes to AddFileVersion.
                    if (fileDisk.Id == 0)
                        r.SetLatestFile(DefaultFileCollection.NewFile(fileDisk, fileInfos));
                    else
                        r.AddFileVersion(DefaultFileCollection.NewFileVersion(fileDisk, fileInfos));
                }
            }
        }
        #endregion
    }
}
