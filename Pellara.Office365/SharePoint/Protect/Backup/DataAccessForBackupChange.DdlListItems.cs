/*
 * Writes one batch of SharePoint list-item changes for a single list into that list's SQLite
 * database and reports which stored file-disk rows changed. DdlListItems merges added items and
 * the new state of updated items into one package list and resolves folder URLs to folder unique
 * IDs. It then runs the item, item-data, folder, attachment and file steps in that order, inside
 * one Execute call on a per-list context, using the caller's transaction when one is given. The
 * file step records current files, then file versions, then compares the expected disk entries
 * with stored ones and adds inserted or updated rows to the shared result. Last, it saves the list
 * change token and rewrites the incomplete-item table.
 */
using Pellara.Office365.Exchange.DbUtil;
using Pellara.Office365.SharePoint.Model;
using System.Data.SQLite;
using System.Linq;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    public partial class DataAccessForBackupChange
    {
        #region [List]
        /// <summary>
        /// Applies adds, updates and deletes for one list and returns the dictionary that the
        /// attachment and file steps fill, once the database context has been disposed. A null
        /// collection is treated as empty. Updates contribute only their NewData, so their old
        /// state is never written here.
        /// </summary>
        internal System.Collections.Generic.Dictionary<int, IArcListFileCollections> DdlListItems(System.Guid listId,
            System.Collections.Generic.IEnumerable<ListItemPackage> addListItemPackages,
            System.Collections.Generic.IEnumerable<UpdateObj<ListItemPackage>> updateListItemPackages,
            System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcListItem> deleteListItems
            , System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcListItemIncomplete> failedListItemsCurrent

            , bool isNew
            , Pellara.Office365.SharePoint.DbModel.ArcListChangeToken listChangeToken
            , string newChangeToken
            , Pellara.Office365.SharePoint.Db.IDisposalUtil transaction = null)
        {
            // Each Count call enumerates the sequence once, which fixes the sizes used below; a
            // null sequence gives 0.
            int addCount = (addListItemPackages == null) ? 0 : System.Linq.Enumerable.Count(addListItemPackages);
            int updateCount = (updateListItemPackages == null) ? 0 : System.Linq.Enumerable.Count(updateListItemPackages);
            int deleteCount = (deleteListItems == null) ? 0 : System.Linq.Enumerable.Count(deleteListItems);

            // Deleted items carry no package, so they are left out of this capacity for the merged
            // package list and the add flags.
            int count = addCount + updateCount;

            // Created outside Execute so that the entries added by DllListItemAttachment and
            // DllAllListItemFiles outlive the context and can be returned.
            System.Collections.Generic.Dictionary<int, IArcListFileCollections> fileDownloadingResult = new System.Collections.Generic.Dictionary<int, IArcListFileCollections>();


            // The context is chosen by listId, so every read and write below touches only this
            // list's database, and it is disposed when the block ends.
            using (Pellara.Office365.SharePoint.Db.ArcSharePointListDbContext dbContext = Pellara.Office365.SharePoint.Db.SharePointDbContextPool.Instance.GetDbContextForList(listId))
            {
                // All steps run inside this one delegate, so with a caller-supplied transaction
                // they are applied as a single unit of work.
                Execute(dbContext, (c, t) =>
                {
                    #region [Get All Delete]
                    // Starts as an empty set rather than null, so the later Contains and Count
                    // calls need no null checks when there are no deletes.
                    System.Collections.Generic.HashSet<int> allDeleteItem = new System.Collections.Generic.HashSet<int>();
                    if (deleteCount > 0)
                    {
                        // Only item Ids are kept; for example, deletes with Ids 4 and 9 give the
                        // set {4, 9}.
                        allDeleteItem = Pellara.Office365.CollectionUtil.Hash_ConvertToHash(deleteListItems, m => m.Id);
                    }
                    #endregion

                    #region [Get txtototalListItemPackages]
                    // Adds come first and update NewData follows, so each later step sees every
                    // item that must exist after this batch in a single list.
                    System.Collections.Generic.List<ListItemPackage> totalListItemPackages = new System.Collections.Generic.List<ListItemPackage>(count);

                    if (addCount > 0) totalListItemPackages.AddRange(addListItemPackages);
                    if (updateCount > 0) totalListItemPackages.AddRange(updateListItemPackages.Select(m => m.NewData));
                    #endregion



                    #region [DllListItem]
                    System.Collections.Generic.Dictionary<string, System.Guid> folderUrl2FolderId = null;
                    // When no packages exist the helper returns the argument unchanged, so the map
                    // stays null in that case.
                    folderUrl2FolderId = GetFolderUrl2FolderId(addListItemPackages, updateListItemPackages, c, allDeleteItem, totalListItemPackages, folderUrl2FolderId);

                    System.Collections.Generic.Dictionary<int, bool> listItemIsAdd = new System.Collections.Generic.Dictionary<int, bool>(count);


                    // Gets the folder map, the add count and the empty listItemIsAdd dictionary
                    // that the attachment and file steps read later.
                    DllListItem(addCount, deleteListItems, c, count, fileDownloadingResult, totalListItemPackages, folderUrl2FolderId, listItemIsAdd);
                    // Dropping the reference after DllListItem releases the map, which no later
                    // step receives.
                    folderUrl2FolderId = null;
                    DllListItemData(addCount, c, totalListItemPackages);
                    #endregion

                    #region [DllListItemFolder]
                    DllListItemFolder(c, totalListItemPackages);
                    #endregion

                    // Example: 2 deletes, 3 adds and 1 update give 6; this sizes the working lists
                    // of the attachment and file steps, and at 0 the file step skips loading
                    // stored disk rows.
                    int totalUpdateCount = allDeleteItem.Count + System.Linq.Enumerable.Count(totalListItemPackages);
                    #region [DllListItemAttachment]
                    DllListItemAttachment(c, fileDownloadingResult, allDeleteItem, totalListItemPackages, listItemIsAdd, totalUpdateCount);
                    #endregion

                    #region [DllAllListItemFiles]
                    DllAllListItemFiles(c, fileDownloadingResult, allDeleteItem, totalListItemPackages, listItemIsAdd, totalUpdateCount);
                    #endregion

                    #region [list Change Token]
                    // For a new list the table is checked for an existing row of the same ListPId,
                    // loading only that column, and the token is updated or inserted so only one
                    // row per list is kept.
                    if (isNew)
                    {
                        var localListChangeTokens = Pellara.Office365.Exchange.DbUtil.TableInformationForSqlite.Query<Pellara.Office365.SharePoint.DbModel.ArcListChangeToken>(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcListChangeTokenTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, null, null, new System.Collections.Generic.List<string>(2) { "ListPId" }, null);
                        var localListChangeTokenDic = Pellara.Office365.CollectionUtil.Dic_ConvertToDictionary(localListChangeTokens, m => m.ListPId);

                        if (localListChangeTokenDic.ContainsKey(listChangeToken.ListPId))
                        {
                            TableInformationForSqlite.BatchUpdate(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcListChangeTokenTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, new System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListChangeToken>(1) { listChangeToken });
                        }
                        else
                            TableInformationForSqlite.BatchInsert(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcListChangeTokenTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, new System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListChangeToken>(1) { listChangeToken });
                    }
                    else
                    {
                        // For a known list the token is written only when its string changed, and
                        // the passed token object itself is changed before the update.
                        if (listChangeToken.StringValue != newChangeToken)
                        {
                            listChangeToken.StringValue = newChangeToken;
                            TableInformationForSqlite.BatchUpdate(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcListChangeTokenTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, new System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListChangeToken>(1) { listChangeToken });
                        }
                    }

                    // A local function may be called before its declaration; it runs last so the
                    // incomplete records reflect this batch after all other writes.
                    DdlListItemDeleteFailed();

                    #region [DdlListItemDeleteFailed]
                    void DdlListItemDeleteFailed()
                    {
                        // Count enumerates the failed items once to test for any entries.
                        if (failedListItemsCurrent != null && System.Linq.Enumerable.Count(failedListItemsCurrent) > 0)
                        {
                            // When _need2Continue is 0 the whole incomplete-item table is cleared
                            // before the current failures are stored; any other value keeps older
                            // rows and appends.
                            if (_need2Continue == 0)
                            {
                                TableInformationForSqlite.DeleteAll(c.Context.Database, SharePointTableInformation.ArcListItemIncompleteTableName, SharePointTableInformation.DbName, typeof(Pellara.Office365.SharePoint.DbModel.ArcListItemIncomplete));
                            }

                            // Stores the failed items of this run so they can be found again
                            // later.
                            TableInformationForSqlite.BatchInsert(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcListItemIncompleteTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, failedListItemsCurrent, false);
                        }
                        else
                        {
                            // With no current failures the table is cleared only when
                            // _need2Continue is 0; otherwise the existing rows are kept.
                            if (_need2Continue == 0)
                            {
                                TableInformationForSqlite.DeleteAll(c.Context.Database, SharePointTableInformation.ArcListItemIncompleteTableName, SharePointTableInformation.DbName, typeof(Pellara.Office365.SharePoint.DbModel.ArcListItemIncomplete));
                            }
                        }
                    }
                    #endregion
                    #endregion
                }, transaction);
            }
            // Holds the entries added during Execute; it is empty when no attachment or file row
            // was inserted or updated.
            return fileDownloadingResult;
        }
        /// <summary>
        /// Builds a map from folder server-relative URL to folder unique ID that reflects this
        /// batch. Example: the database holds item 5 at "/a" with ID G1, an update gives item 5 at
        /// "/a" with G2, giving "/a" to G2; if item 5 is also deleted, "/a" is left out.
        /// </summary>
        static System.Collections.Generic.Dictionary<string, System.Guid> GetFolderUrl2FolderId(System.Collections.Generic.IEnumerable<ListItemPackage> addListItemPackages, System.Collections.Generic.IEnumerable<UpdateObj<ListItemPackage>> updateListItemPackages, Pellara.Office365.SharePoint.Db.ArcSharePointDbContextBase c, System.Collections.Generic.HashSet<int> allDeleteItem, System.Collections.Generic.List<ListItemPackage> totalListItemPackages, System.Collections.Generic.Dictionary<string, System.Guid> folderUrl2FolderId)
        {
            // With no packages nothing is loaded and the incoming value is returned as it is.
            if (totalListItemPackages.Count > 0)
            {
                // Loads every stored folder row of the list, then keys it by list item Id so the
                // packages below can replace entries.
                var resultfromDB1 = System.Linq.Enumerable.ToList(c.ListContext.ArcListItemFolders);
                var oldListItemFolderInfo = Pellara.Office365.CollectionUtil.Dic_ConvertToDictionary(resultfromDB1, m => m.ListItemId);

                if (addListItemPackages != null)
                {
                    // Folder data from added items replaces stored rows with the same list item
                    // Id.
                    foreach (var listItem in addListItemPackages.Where(m => m.listItemFolder != null).Select(m => m.listItemFolder))
                    {
                        oldListItemFolderInfo[listItem.ListItemId] = listItem;
                    }
                }

                if (updateListItemPackages != null)
                {
                    // Applied after the adds, so an update for the same list item Id wins over an
                    // add.
                    foreach (var listItem in updateListItemPackages.Where(m => m.NewData.listItemFolder != null).Select(m => m.NewData.listItemFolder))
                    {
                        oldListItemFolderInfo[listItem.ListItemId] = listItem;
                    }
                }


                // Sized to the merged folder count, since each folder adds at most one URL.
                folderUrl2FolderId = new System.Collections.Generic.Dictionary<string, System.Guid>(oldListItemFolderInfo.Count);
                foreach (var listItemFolder in oldListItemFolderInfo.Values)
                {
                    // Folders of deleted items are skipped so their URLs do not resolve to a
                    // removed folder.
                    if (!allDeleteItem.Contains(listItemFolder.ListItemId))
                    {
                        // A null URL cannot be a dictionary key, so such folders are left out.
                        if (listItemFolder.ServerRelativeUrl == null) continue;

                        if (folderUrl2FolderId.ContainsKey(listItemFolder.ServerRelativeUrl) == false)
                        {
                            folderUrl2FolderId.Add(listItemFolder.ServerRelativeUrl, listItemFolder.UniqueId);
                        }
                        else
                        {
                            // Two folders with the same URL are logged, and the later one in the
                            // enumeration keeps the URL.
                            Pellara.Office365.Log.LogFactory.LogInstance.WriteError(string.Format("Updating the unique ID for folder.ServerRelativeUrl:{0}", listItemFolder.ServerRelativeUrl));
                            folderUrl2FolderId[listItemFolder.ServerRelativeUrl] = listItemFolder.UniqueId;
                        }
                    }
                }
            }

            return folderUrl2FolderId;
        }

        #endregion




        //1.2 基础信息 Files
        //此方法必须在listitem 之后
        #region [DllAllListItemFiles]
        void DllAllListItemFiles(Pellara.Office365.SharePoint.Db.ArcSharePointDbContextBase c, System.Collections.Generic.Dictionary<int, IArcListFileCollections> fileDownloadingResult, System.Collections.Generic.HashSet<int> allDeleteItem, System.Collections.Generic.List<ListItemPackage> totalListItemPackages, System.Collections.Generic.Dictionary<int, bool> listItemIsAdd, int totalUpdateCount)
        {
            // Disk rows to update, sized by totalUpdateCount; deleted items and changed versions
            // both add to it.
            System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk> updateFileDisks = new System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk>(totalUpdateCount);
            // Disk rows not yet stored, filled by the compare step inside DllListItemFileVersion.
            System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk> newFileDisks = new System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk>(totalUpdateCount);

            System.Collections.Generic.IEnumerable<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk> fileDisksfromDB = null;
            System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk>> oldFileDics = null;
            // Collects file and version rows written by the two file steps, so the result entries
            // below can be built from them.
            ListFileInfos listFileInfos = new ListFileInfos(totalUpdateCount);


            // At 0 there are no packages and no deletes, so stored disk rows are not loaded.
            if (totalUpdateCount > 0)
            {
                fileDisksfromDB = Pellara.Office365.Exchange.DbUtil.TableInformationForSqlite.Query<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk>(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcListItemFileDiskTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, null, null, Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk.GetSelectFields(), null);
                // Two-level map: list item Id, then disk row Id, to the stored row; for example
                // item 7 with rows 0 and 512 gives {7: {0, 512}}.
                oldFileDics = Pellara.Office365.CollectionUtil.Dic_ConvertToDictionaryDic(fileDisksfromDB, m => m.ListItemId, n => n.Id);
            }
            else
            {
                // An empty map stands in when nothing was loaded, so the compare calls below can
                // look items up without null checks.
                oldFileDics = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk>>(0);
            }

            // Expected disk entries per list item; DllListItemFile must run before
            // DllListItemFileVersion because the version step compares this whole map, including
            // the current-file entries, against the stored rows.
            System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk>> currentFileDiskDic = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk>>(totalUpdateCount);


            //2.4.1
            DllListItemFile(c, totalListItemPackages, listFileInfos, currentFileDiskDic);
            //2.4.2 
            DllListItemFileVersion(c, totalListItemPackages, updateFileDisks, newFileDisks, oldFileDics, listFileInfos, currentFileDiskDic);


            #region [CheckListItemFileUpdateOrDeleteInDisk]
            // Each deleted item's stored disk rows are checked, and any affected row goes to
            // updateFileDisks.
            if (allDeleteItem.Count > 0)
            {
                foreach (var deleteId in allDeleteItem)
                {
                    CheckListItemFileUpdateOrDeleteInDisk(oldFileDics, deleteId, updateFileDisks);
                }
            }
            #endregion

            // Inserted disk rows are added to the result using the file infos that both earlier
            // steps recorded.
            if (newFileDisks.Count > 0)
            {
                TableInformationForSqlite.BatchInsert(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcListItemFileDiskTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, newFileDisks, true);
                AddToFileDownloadingResult(fileDownloadingResult, newFileDisks, listItemIsAdd, listFileInfos);
            }
            if (updateFileDisks.Count > 0)
            {
                // Only the fields from GetUpdateFields are written, then the updated rows are
                // added to the result as well.
                TableInformationForSqlite.BatchUpdate(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcListItemFileDiskTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, updateFileDisks, Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk.GetUpdateFields());
                AddToFileDownloadingResult(fileDownloadingResult, updateFileDisks, listItemIsAdd, listFileInfos);
            }
        }
        #region [DllListItemFileVersion]
        //newVersionFile : 新的version
        void DllListItemFileVersion(Pellara.Office365.SharePoint.Db.ArcSharePointDbContextBase c, System.Collections.Generic.List<ListItemPackage> totalListItemPackages, System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk> updateFileDisks, System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk> newFileDisks, System.Collections.Generic.Dictionary<int, System.Collections.Generic.Dictionary<int, Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk>> oldFileDics, ListFileInfos listFileInfos, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk>> currentFileDiskDic)
        {
            // Nothing is read or written when there are no packages, so the disk compare step is
            // skipped too.
            if (System.Linq.Enumerable.Count(totalListItemPackages) > 0)
            {
                System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcFileVersion> updateFileVersion = new System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcFileVersion>(System.Linq.Enumerable.Count(totalListItemPackages));
                System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcFileVersion> newVersionFile = new System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcFileVersion>(System.Linq.Enumerable.Count(totalListItemPackages));

                // Only the ListItemId and ID columns are loaded, enough to build the key that
                // tells whether a version is already stored.
                var resultfromDB2 = Pellara.Office365.Exchange.DbUtil.TableInformationForSqlite.Query<Pellara.Office365.SharePoint.DbModel.ArcFileVersion>(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcFileVersionTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, null, null, new System.Collections.Generic.List<string>(2) { "ListItemId", "ID" }, null);
                // Stored versions are keyed by GetKeyHashCodeOfDb, so each incoming version is
                // matched to its stored row by that key.
                var oldListItemFileInfo = Pellara.Office365.CollectionUtil.Dic_ConvertToDictionary(resultfromDB2, m => m.GetKeyHashCodeOfDb());
                foreach (var listItem in totalListItemPackages)
                {
                    // Items without versions add no version disk entries, but a current-file entry
                    // from DllListItemFile may already exist for them.
                    if (listItem.ListItemFileVersions != null && System.Linq.Enumerable.Count(listItem.ListItemFileVersions) > 0)
                    {
                        foreach (var newListVersionFile in listItem.ListItemFileVersions)
                        {
                            // Sorts each version into the insert or update list by comparing it
                            // with the stored versions.
                            CheckListItemFileVersionUpdateOrInsert(oldListItemFileInfo, newListVersionFile, newVersionFile, updateFileVersion);

                            System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk> currentDiskJnfo;
                            // Reuses the list that DllListItemFile may have made for this item, so
                            // the file and its versions share one entry list.
                            if (!currentFileDiskDic.TryGetValue(listItem.ListItem.Id, out currentDiskJnfo))
                            {
                                currentDiskJnfo = new System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk>(4);
                                currentFileDiskDic.Add(listItem.ListItem.Id, currentDiskJnfo);
                            }

                            // The disk Id is the version ID and the path uses the current file's
                            // URL and name with the version label; example: item 7 with versions
                            // 512 and 1024 gives entries 512 and 1024 beside the current file's 0.
                            // ListItemFile is read without a null check, so a package with
                            // versions must carry one.
                            currentDiskJnfo.Add(
                                                         new Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk()
                                                         {
                                                             Id = newListVersionFile.ID,
                                                             ListItemId = listItem.ListItem.Id,
                                                             FileVersionLable = newListVersionFile.VersionLabel,
                                                             LocalPath = ArcListItemFileUtil.GetFileRelativePath(listItem.ListItemFile.ServerRelativeUrl, newListVersionFile.VersionLabel, listItem.ListItemFile.Name),
                                                         });
                        }
                    }
                }

                #region [CheckListItemFileUpdateOrDeleteInDisk]
                // Runs once after every item is processed, so new and changed disk rows are found
                // over the full expected map.
                CheckListItemFileUpdateOrDeleteInDisk(oldFileDics, currentFileDiskDic, newFileDisks, updateFileDisks);
                #endregion

                if (newVersionFile.Count > 0)
                {
                    TableInformationForSqlite.BatchInsert(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcFileVersionTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, newVersionFile, true);

                    // New versions are recorded in listFileInfos so the result entries built later
                    // include them.
                    listFileInfos.AddFileInfos(newVersionFile);
                }

                if (updateFileVersion.Count > 0)
                {
                    // Changed versions are updated and recorded the same way as new ones.
                    TableInformationForSqlite.BatchUpdate(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcFileVersionTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, updateFileVersion);

                    listFileInfos.AddFileInfos(updateFileVersion);
                }
            }


        }
        #endregion

        #region [DllListItemFile]
        //newFile : 新的File
        void DllListItemFile(Pellara.Office365.SharePoint.Db.ArcSharePointDbContextBase c, System.Collections.Generic.List<ListItemPackage> totalListItemPackages, ListFileInfos listFileInfos, System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk>> currentFileDisks)
        {
            // With no packages nothing is read or written, and no current-file entries are added.
            if (System.Linq.Enumerable.Count(totalListItemPackages) > 0)
            {
                System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcFile> updateFile = new System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcFile>(System.Linq.Enumerable.Count(totalListItemPackages));
                System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcFile> newFile = new System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcFile>(System.Linq.Enumerable.Count(totalListItemPackages));

                // Only ListItemId is loaded, and the rows are keyed by it, one stored file per
                // list item.
                var resultfromDB1 = Pellara.Office365.Exchange.DbUtil.TableInformationForSqlite.Query<Pellara.Office365.SharePoint.DbModel.ArcFile>(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcFileTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, null, null, new System.Collections.Generic.List<string>(2) { "ListItemId" }, null);
                var oldListItemFileInfo = Pellara.Office365.CollectionUtil.Dic_ConvertToDictionary(resultfromDB1, m => m.ListItemId);
                foreach (var listItem in totalListItemPackages)
                {
                    // Items without a file add no file row and no current-file disk entry.
                    if (listItem.ListItemFile != null)
                    {
                        // Sorts the file into the insert or update list by whether a stored row
                        // exists for this list item Id.
                        CheckListItemFileUpdateOrInsert(oldListItemFileInfo, listItem.ListItemFile, newFile, updateFile);


                        System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk> currentDiskJnfo;
                        // Creates the item's entry list on first use, and DllListItemFileVersion
                        // later appends that item's versions to it.
                        if (!currentFileDisks.TryGetValue(listItem.ListItem.Id, out currentDiskJnfo))
                        {
                            currentDiskJnfo = new System.Collections.Generic.List<Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk>(4);
                            currentFileDisks.Add(listItem.ListItem.Id, currentDiskJnfo);
                        }

                        // Id 0 marks the current file, apart from version entries that carry
                        // version IDs, and its path uses UIVersionLabel.
                        currentDiskJnfo.Add(
                                                     new Pellara.Office365.SharePoint.DbModel.ArcListItemFileDisk()
                                                     {
                                                         Id = 0,
                                                         ListItemId = listItem.ListItem.Id,
                                                         FileVersionLable = listItem.ListItemFile.UIVersionLabel,
                                                         LocalPath = ArcListItemFileUtil.GetFileRelativePath(listItem.ListItemFile.ServerRelativeUrl, listItem.ListItemFile.UIVersionLabel, listItem.ListItemFile.Name),
                                                     });
                    }
                }

                // New files are stored, then recorded in listFileInfos for the result entries
                // built later.
                if (newFile.Count > 0)
                {
                    TableInformationForSqlite.BatchInsert(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcFileTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, newFile, true);

                    listFileInfos.AddFileInfos(newFile);
                }
                // Existing files are updated and recorded the same way, so both groups can be
                // matched to their disk rows.
                if (updateFile.Count > 0)
                {
                    TableInformationForSqlite.BatchUpdate(c.Context.Database, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.ArcFileTableName, Pellara.Office365.Exchange.DbUtil.SharePointTableInformation.DbName, updateFile);

                    listFileInfos.AddFileInfos(updateFile);
                }
            }
        }
        #endregion
        #endregion
    }


}
