/*
 * Records one backup pass's list and list-item changes in a per-web SQLite database. DdlLists runs
 * inside a single Execute call on the web's pooled context. It reads the stored list and list-disk
 * rows, sorts the incoming deleted, updated and added lists into insert and update batches, and
 * writes them. It then saves the web change token and the incomplete-list records. The private
 * helpers each match incoming objects against a caller-built dictionary of stored rows and append
 * them to caller-owned "new" or "update" lists for later batch writes. The disk helpers emit
 * tracking rows stamped with DateTime.Now and an IsDeleted flag, and several of them change the
 * dictionaries passed in.
 */
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Db.DbModel;
using System;
using System.Collections.Generic;
using Pellara.Office365.Log;
using System.Linq;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    public partial class DataAccessForBackupChange
    {
        #region list and list item

        /// <summary>
        /// Writes one batch of list changes for a web. deleteLists, addArcLists and updateArcLists
        /// may each be null and then count as empty. webChange is read only when isNew is false.
        /// transaction is passed through to Execute, so a caller can group this write with other
        /// work.
        /// </summary>
        internal void DdlLists(ArcWeb web, IEnumerable<ArcList> addArcLists, IEnumerable<UpdateObj<ArcList>> updateArcLists, IEnumerable<ArcList> deleteLists, List<ArcListIncomplete> failedListsCurrent, string newChangeToken, ArcWebChangeToken webChange, bool isNew, IDisposalUtil transaction = null)
        {
            // The context is picked by web.Id and disposed when the block ends, after Execute has
            // returned.
            using (ArcSharePointWebDbContext dbContext = SharePointDbContextPool.Instance.GetDbContextForWeb(web.Id))
            {
                Execute(dbContext, (c, t) =>
                {
                    var deleteListsCount = deleteLists == null ? 0 : deleteLists.Count();
                    var addListsCount = addArcLists == null ? 0 : addArcLists.Count();
                    var updateListsCount = updateArcLists == null ? 0 : updateArcLists.Count();
                    // listAllCount gates all list and disk table work below.
                    // updateAndAddListsCount sizes updatedListsForDb because both the update loop
                    // and the add loop pass lists into it. For example, 2 deletes, 3 adds and 1
                    // update give 6 and 4.
                    var listAllCount = deleteListsCount + addListsCount + updateListsCount;
                    var updateAndAddListsCount = addListsCount + updateListsCount;
                    if (listAllCount > 0)
                    {
                        // Only the PID and Id columns of the list-disk table are read. The rows
                        // are keyed by Id so each incoming list can be matched to its stored disk
                        // row.
                        var old = TableInformationForSqlite.Query<ArcListDisk>(c.Context.Database, SharePointTableInformation.ArcListDiskTableName, SharePointTableInformation.DbName, null, null, new List<string>(2) { "PID", "Id" }, null);
                        var oldDic = old.Dic_ConvertToDictionary(m => m.Id);
                        // These collect list-disk rows from deletes, updates and adds alike. The
                        // first holds rows to insert, the second rows to update, whatever kind of
                        // change produced them.
                        var deleteListsForDbInsert = new List<ArcListDisk>(deleteListsCount);
                        var updateDeleteListsForDbUpdate = new List<ArcListDisk>(deleteListsCount);

                        if (deleteListsCount > 0)
                        {
                            foreach (var list in deleteLists)
                            {
                                // Deleted lists touch only the disk-tracking table, with isDelete
                                // true. They are never matched against the list table.
                                CheckListUpdateOrDeleteInDisk(oldDic, list, true, deleteListsForDbInsert, updateDeleteListsForDbUpdate);
                            }
                        }


                        // Stored list rows, again only PID and Id, keyed by Id to decide insert
                        // versus update for each updated or added list.
                        var oldContainers = TableInformationForSqlite.Query<ArcList>(c.Context.Database, SharePointTableInformation.ArcListTableName, SharePointTableInformation.DbName, null, null, new List<string>(2) { "PID", "Id" }, null);
                        var oldContainerDic = oldContainers.Dic_ConvertToDictionary(m => m.Id);
                        var addedListsForDb = new List<ArcList>(addListsCount);
                        var updatedListsForDb = new List<ArcList>(updateAndAddListsCount);
                        if (updateListsCount > 0)
                        {
                            foreach (var list in updateArcLists)
                            {
                                // For updates, NewData is the object that gets written. Both the
                                // list table and the disk table are checked with isDelete false.
                                CheckListUpdateOrInsert(oldContainerDic, list.NewData, addedListsForDb, updatedListsForDb);
                                CheckListUpdateOrDeleteInDisk(oldDic, list.NewData, false, deleteListsForDbInsert, updateDeleteListsForDbUpdate);
                            }
                        }

                        if (addListsCount > 0)
                        {
                            foreach (var list in addArcLists)
                            {
                                CheckListUpdateOrInsert(oldContainerDic, list, addedListsForDb, updatedListsForDb);
                                CheckListUpdateOrDeleteInDisk(oldDic, list, false, deleteListsForDbInsert, updateDeleteListsForDbUpdate);
                            }
                        }

                        // Write order matters. List rows are updated and inserted before any disk
                        // row is inserted, because SetListDiskPid takes the PID for new disk rows
                        // from these same list objects.
                        if (updatedListsForDb.Count > 0)
                            TableInformationForSqlite.BatchUpdate(c.Context.Database, SharePointTableInformation.ArcListTableName, SharePointTableInformation.DbName, updatedListsForDb);

                        if (addedListsForDb.Count > 0)
                            TableInformationForSqlite.BatchInsert(c.Context.Database, SharePointTableInformation.ArcListTableName, SharePointTableInformation.DbName, addedListsForDb, true);

                        if (updateDeleteListsForDbUpdate.Count > 0)
                            TableInformationForSqlite.BatchUpdate(c.Context.Database, SharePointTableInformation.ArcListDiskTableName, SharePointTableInformation.DbName, updateDeleteListsForDbUpdate);

                        if (deleteListsForDbInsert.Count > 0)
                        {
                            // Disk rows from deleted lists also sit in deleteListsForDbInsert. A
                            // row whose Id matches no updated or added list keeps its current PID
                            // and causes an error to be logged.
                            SetListDiskPid(updatedListsForDb, addedListsForDb, deleteListsForDbInsert);
                            TableInformationForSqlite.BatchInsert(c.Context.Database, SharePointTableInformation.ArcListDiskTableName, SharePointTableInformation.DbName, deleteListsForDbInsert, true);
                        }
                    }

                    // For a new web, the token saved is web.ChangeToken, not newChangeToken. An
                    // existing row with the same WebPId is updated; otherwise one row is inserted.
                    if (isNew)
                    {
                        var webChange2 = new ArcWebChangeToken() { StringValue = web.ChangeToken, WebId = web.Id, WebPId = web.PID };
                        // Only the WebPId column is read. The dictionary is used only to test
                        // whether this web already has a token row.
                        var all = TableInformationForSqlite.Query<ArcWebChangeToken>(c.Context.Database, SharePointTableInformation.ArcWebChangeTokenTableName, SharePointTableInformation.DbName, null, null, new List<string>(2) { "WebPId" }, null);
                        var dict = all.Dic_ConvertToDictionary(m => m.WebPId);

                        if (dict.ContainsKey(webChange2.WebPId))
                        {
                            TableInformationForSqlite.BatchUpdate(c.Context.Database, SharePointTableInformation.ArcWebChangeTokenTableName, SharePointTableInformation.DbName, new List<ArcWebChangeToken>(1) { webChange2 });
                        }
                        else
                        {
                            TableInformationForSqlite.BatchInsert(c.Context.Database, SharePointTableInformation.ArcWebChangeTokenTableName, SharePointTableInformation.DbName, new List<ArcWebChangeToken>(1) { webChange2 }, false);
                        }
                    }
                    else
                    {
                        // For a known web, the row is written only when the token differs.
                        // webChange is changed in memory as well, so the caller's object matches
                        // what was saved.
                        if (webChange.StringValue != newChangeToken)
                        {
                            webChange.StringValue = newChangeToken;
                            TableInformationForSqlite.BatchUpdate(c.Context.Database, SharePointTableInformation.ArcWebChangeTokenTableName, SharePointTableInformation.DbName, new List<ArcWebChangeToken>(1) { webChange });
                        }

                    }

                    // When _need2Continue is 0, the incomplete-list table is cleared first, so it
                    // ends up holding only this pass's failures. Otherwise those failures are
                    // appended to the rows already there.
                    if (_need2Continue == 0)
                    {
                        TableInformationForSqlite.DeleteAll(c.Context.Database, SharePointTableInformation.ArcListIncompleteTableName, SharePointTableInformation.DbName, typeof(ArcListIncomplete));
                    }

                    if (failedListsCurrent != null && failedListsCurrent.Count > 0)
                    {
                        TableInformationForSqlite.BatchInsert(c.Context.Database, SharePointTableInformation.ArcListIncompleteTableName, SharePointTableInformation.DbName, failedListsCurrent, false);
                    }

                }, transaction);
            }
        }

        /// <summary>
        /// Copies PID onto each disk row to insert from the updated or added list with the same Id.
        /// Updated lists seed the dictionary and added lists are merged in after. A row with no
        /// matching list keeps its PID and an error is logged.
        /// </summary>
        private void SetListDiskPid(List<ArcList> updateListsForDb, List<ArcList> addListsForDb, List<ArcListDisk> listInDiskForInsert)
        {
            var updateListsCount = updateListsForDb == null ? 0 : updateListsForDb.Count;
            var addListsCount = addListsForDb == null ? 0 : addListsForDb.Count;
            var changedLists = updateListsForDb.Dic_ConvertToDictionary(m => m.Id);
            addListsForDb.Dic_AddCollectionToDictionary(changedLists, m => m.Id);

            foreach (var x in listInDiskForInsert)
            {
                if (changedLists.ContainsKey(x.Id))
                {
                    x.PID = changedLists[x.Id].PID;
                }
                else
                {
                    LogFactory.LogInstance.WriteError($" 00615154 : Trying to retrieve PID of the list which doesn't exists in the updateListsForDb");
                }

            }

        }

        /// <summary>
        /// Matches by list item Id. A missing row becomes a new disk row in the insert list. A
        /// stored row is changed in place inside dict and queued for update, so the queued object
        /// is the dictionary's own. New rows are not put into dict, so an Id passed twice before a
        /// write yields two insert rows.
        /// </summary>
        private void CheckListItemUpdateOrDeleteInDisk(Dictionary<int, ArcListItemDisk> dict, ArcListItem listItem, bool isDelete, List<ArcListItemDisk> listItemInDiskForInsert, List<ArcListItemDisk> listItemInDiskForUpdate)
        {
            ArcListItemDisk diskObj = null;

            if (!dict.TryGetValue(listItem.Id, out diskObj))
            {
                diskObj = new ArcListItemDisk() { ListItemId = listItem.Id, IsDeleted = isDelete, ModifiedTime = System.DateTime.Now };
                listItemInDiskForInsert.Add(diskObj);
            }
            else
            {
                diskObj.ModifiedTime = System.DateTime.Now;
                diskObj.IsDeleted = isDelete;
                listItemInDiskForUpdate.Add(diskObj);
            }
        }

        /// <summary>
        /// Found by Id: SetDbKeyByOldObj is called with the stored row and the incoming object is
        /// queued as an update. Not found: the incoming object is queued as new.
        /// </summary>
        private void CheckListItemUpdateOrInsert(Dictionary<int, ArcListItem> listItemDict, ArcListItem listItem, List<ArcListItem> addedListItemsForDb, List<ArcListItem> updatedListItemsForDb)
        {
            ArcListItem dbListItem;
            if (listItemDict.TryGetValue(listItem.Id, out dbListItem))
            {
                listItem.SetDbKeyByOldObj(dbListItem);
                updatedListItemsForDb.Add(listItem);
            }
            else
            {
                addedListItemsForDb.Add(listItem);
            }
        }

        /// <summary>
        /// Matching uses GetKeyHashCodeOfDb, a long, not an Id. The dictionary must therefore be
        /// keyed by the same function applied to the stored attachments.
        /// </summary>
        private void CheckListItemAttachmentUpdateOrInsert(Dictionary<long, ArcAttachment> listItemAttachmentDict, ArcAttachment listItemAttachment, List<ArcAttachment> newAttachments, List<ArcAttachment> updateAttachments)
        {
            ArcAttachment dbAttachment;
            if (listItemAttachmentDict.TryGetValue(listItemAttachment.GetKeyHashCodeOfDb(), out dbAttachment))
            {
                listItemAttachment.SetDbKeyByOldObj(dbAttachment);
                updateAttachments.Add(listItemAttachment);
            }
            else
            {
                newAttachments.Add(listItemAttachment);
            }
        }

        /// <summary>
        /// Same scheme as attachments: the lookup is keyed by GetKeyHashCodeOfDb, and on a match
        /// SetDbKeyByOldObj is called before queuing the update.
        /// </summary>
        private void CheckListItemFileVersionUpdateOrInsert(Dictionary<long, ArcFileVersion> listItemFileVersionsDict, ArcFileVersion ver, List<ArcFileVersion> newFileVersions, List<ArcFileVersion> updateFileVersions)
        {
            ArcFileVersion dbFileVersion;
            if (listItemFileVersionsDict.TryGetValue(ver.GetKeyHashCodeOfDb(), out dbFileVersion))
            {
                ver.SetDbKeyByOldObj(dbFileVersion);
                updateFileVersions.Add(ver);
            }
            else
            {
                newFileVersions.Add(ver);
            }
        }

        /// <summary>
        /// Matches on ListItemId alone and never reads the stored object. Unlike the list item and
        /// attachment helpers, no db key is copied onto the incoming folder before it is queued as
        /// an update.
        /// </summary>
        private void CheckListItemFolderUpdateOrInsert(Dictionary<int, ArcListItemFolder> listItemFoldersDict, ArcListItemFolder listItemFolder, List<ArcListItemFolder> newFolders, List<ArcListItemFolder> updateListFolders)
        {
            ArcListItemFolder old;
            if (listItemFoldersDict.TryGetValue(listItemFolder.ListItemId, out old))
            {
                updateListFolders.Add(listItemFolder);
            }
            else
            {
                newFolders.Add(listItemFolder);
            }
        }

        /// <summary>
        /// Same rule as folders: file rows match on ListItemId, and the incoming object is queued
        /// unchanged.
        /// </summary>
        private void CheckListItemFileUpdateOrInsert(Dictionary<int, ArcFile> listItemFilesDict, ArcFile listItemFile, List<ArcFile> newListFiles, List<ArcFile> updateListFiles)
        {
            ArcFile old;
            if (listItemFilesDict.TryGetValue(listItemFile.ListItemId, out old))
            {
                updateListFiles.Add(listItemFile);
            }
            else
            {
                newListFiles.Add(listItemFile);
            }
        }


        /// <summary>
        /// Same rule as folders and files, applied to item data rows keyed by ListItemId.
        /// </summary>
        private void CheckListItemDataUpdateOrInsert(Dictionary<int, ArcListItemData> listItemDatasDict, ArcListItemData listItemData, List<ArcListItemData> newListItemDataObjects, List<ArcListItemData> updateListItemDatas)
        {
            ArcListItemData old;
            if (listItemDatasDict.TryGetValue(listItemData.ListItemId, out old))
            {
                updateListItemDatas.Add(listItemData);
            }
            else
            {
                newListItemDataObjects.Add(listItemData);
            }
        }

        /// <summary>
        /// Compares current file-disk rows with stored ones for each key of currentDiskDic,
        /// matching by Id within that key. Example: stored Ids {1,2,3} and current {2,4} give an
        /// update for 2 with IsDeleted false, a new row for 4, and updates with IsDeleted true for
        /// 1 and 3. Keys found only in oldDiskDic are left alone. Every queued row is a fresh copy
        /// stamped with DateTime.Now.
        /// </summary>
        private void CheckListItemFileUpdateOrDeleteInDisk(Dictionary<int, Dictionary<int, ArcListItemFileDisk>> oldDiskDic, Dictionary<int, List<ArcListItemFileDisk>> currentDiskDic, List<ArcListItemFileDisk> newFileDisks, List<ArcListItemFileDisk> updateFileDisks)
        {

            foreach (var x in currentDiskDic)
            {
                Dictionary<int, ArcListItemFileDisk> oldDisks;
                if (!oldDiskDic.TryGetValue(x.Key, out oldDisks))
                {
                    // A key with no stored rows gets an empty inner dictionary, which is also
                    // added to oldDiskDic. Every current row for that key then becomes new.
                    oldDisks = new Dictionary<int, ArcListItemFileDisk>(0);
                    oldDiskDic.Add(x.Key, oldDisks);
                }

                foreach (var y in x.Value)
                {
                    ArcListItemFileDisk oldDisk;
                    if (oldDisks.TryGetValue(y.Id, out oldDisk))
                    {
                        updateFileDisks.Add(new ArcListItemFileDisk()
                        {
                            Id = y.Id,
                            IsDeleted = false,
                            ListItemId = y.ListItemId,
                            FileVersionLable = y.FileVersionLable,
                            ModifiedTime = System.DateTime.Now,
                            LocalPath = y.LocalPath
                        });
                        // Removing the match leaves only unmatched stored rows for the delete loop
                        // below. This also empties the caller's inner dictionary of the matched
                        // entries.
                        oldDisks.Remove(y.Id);
                    }
                    else
                    {
                        newFileDisks.Add(new ArcListItemFileDisk()
                        {
                            Id = y.Id,
                            IsDeleted = false,
                            ListItemId = y.ListItemId,
                            ModifiedTime = System.DateTime.Now,
                            FileVersionLable = y.FileVersionLable,
                            LocalPath = y.LocalPath
                        });
                    }
                }
                //delete
                foreach (var deleteDisk in oldDisks.Values)
                {
                    // Rows marked deleted keep their stored LocalPath and FileVersionLable.
                    updateFileDisks.Add(new ArcListItemFileDisk()
                    {
                        Id = deleteDisk.Id,
                        IsDeleted = true,
                        ListItemId = deleteDisk.ListItemId,
                        FileVersionLable = deleteDisk.FileVersionLable,
                        ModifiedTime = System.DateTime.Now,
                        LocalPath = deleteDisk.LocalPath
                    });
                }
            }
        }

        /// <summary>
        /// Marks every stored file-disk row of one list item as deleted. Nothing happens if the
        /// item has no entry. LocalPath is not set on these rows, and the inner dictionary is left
        /// unchanged.
        /// </summary>
        private void CheckListItemFileUpdateOrDeleteInDisk(Dictionary<int, Dictionary<int, ArcListItemFileDisk>> listItemFileDiskDic, int listItemId, List<ArcListItemFileDisk> updateFileDisks)
        {
            Dictionary<int, ArcListItemFileDisk> oldDisks;
            if (listItemFileDiskDic.TryGetValue(listItemId, out oldDisks))
            {
                foreach (var y in oldDisks.Values)
                {
                    updateFileDisks.Add(new ArcListItemFileDisk()
                    {
                        Id = y.Id,
                        IsDeleted = true,
                        ListItemId = y.ListItemId,
                        ModifiedTime = System.DateTime.Now,
                        FileVersionLable = y.FileVersionLable
                    });
                }
            }
        }

        /// <summary>
        /// Marks every stored attachment-disk row of one list item as deleted, keyed by file name.
        /// Nothing happens if the item has no entry, and LocalPath is not set on these rows.
        /// </summary>
        private void CheckListItemAttachmentUpdateOrDeleteInDisk(Dictionary<int, Dictionary<string, ArcListItemAttachmentDisk>> listItemAttachmentDiskDic, int listItemId, List<ArcListItemAttachmentDisk> updateAttachmentDisks)
        {
            Dictionary<string, ArcListItemAttachmentDisk> oldDisks;
            if (listItemAttachmentDiskDic.TryGetValue(listItemId, out oldDisks))
            {
                foreach (var y in oldDisks.Values)
                {
                    updateAttachmentDisks.Add(new ArcListItemAttachmentDisk()
                    {
                        FileName = y.FileName,
                        IsDeleted = true,
                        ListItemId = y.ListItemId,
                        ModifiedTime = System.DateTime.Now
                    });
                }
            }
        }

        /// <summary>
        /// Matches one list item's current attachments to stored disk rows by FileName. Example:
        /// stored a.txt and b.txt with current b.txt and c.txt give an update for b, a new row for
        /// c, and a deleted row for a. listItemAttachments is enumerated, so null throws; an empty
        /// sequence marks every stored row deleted.
        /// </summary>
        private void CheckListItemAttachmentUpdateOrDeleteInDisk(Dictionary<int, Dictionary<string, ArcListItemAttachmentDisk>> listItemAttachmentDiskDic, IEnumerable<ArcAttachment> listItemAttachments, int listItemId, List<ArcListItemAttachmentDisk> newAttachmentDisks, List<ArcListItemAttachmentDisk> updateAttachmentDisks)
        {
            Dictionary<string, ArcListItemAttachmentDisk> oldDisks;
            if (!listItemAttachmentDiskDic.TryGetValue(listItemId, out oldDisks))
            {
                // With no stored entry, an empty dictionary is created and added to
                // listItemAttachmentDiskDic, so every current attachment becomes new.
                oldDisks = new Dictionary<string, ArcListItemAttachmentDisk>(0);
                listItemAttachmentDiskDic.Add(listItemId, oldDisks);
            }

            foreach (var y in listItemAttachments)
            {
                ArcListItemAttachmentDisk oldDisk;
                if (oldDisks.TryGetValue(y.FileName, out oldDisk))
                {
                    // A matched attachment keeps the stored LocalPath. Only new attachments get a
                    // path computed from their server-relative URL.
                    updateAttachmentDisks.Add(new ArcListItemAttachmentDisk()
                    {
                        FileName = y.FileName,
                        IsDeleted = false,
                        ListItemId = y.ListItemId,
                        ModifiedTime = System.DateTime.Now,
                        LocalPath = oldDisk.LocalPath
                    });
                    // Removing the matched name leaves only attachments no longer present for the
                    // delete loop below, and it changes the caller's dictionary.
                    oldDisks.Remove(y.FileName);
                }
                else
                {
                    newAttachmentDisks.Add(new ArcListItemAttachmentDisk()
                    {
                        FileName = y.FileName,
                        IsDeleted = false,
                        ListItemId = y.ListItemId,
                        ModifiedTime = System.DateTime.Now,
                        LocalPath = ArcListItemFileUtil.GetAttachmentRelativePath(y.ServerRelativeUrl, y.FileName)
                    });
                }
            }
            //delete
            foreach (var deleteDisk in oldDisks.Values)
            {
                updateAttachmentDisks.Add(new ArcListItemAttachmentDisk()
                {
                    FileName = deleteDisk.FileName,
                    IsDeleted = true,
                    ListItemId = deleteDisk.ListItemId,
                    ModifiedTime = System.DateTime.Now,
                    LocalPath = deleteDisk.LocalPath
                });
            }
        }

        #endregion
    }
}
