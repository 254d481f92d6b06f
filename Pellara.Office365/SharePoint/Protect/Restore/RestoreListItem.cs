/*
 * Restores one SharePoint list's items from a stored backup into a live list, which may be a new
 * list or one with a new root-folder name. InitAllListItemsInDb must run first: it loads the
 * stored items, folders, field-name map and server items, and builds the selection from the tree.
 * RestoreListItems then keys stored and server items by URLs relative to the list, creates missing
 * selected folders shortest path first, and adds the other selected items with their field values
 * and attachments. ListUriEx maps paths between the stored list and the server list, and Selects
 * decides which list-relative paths are restored. Subclasses can hook BeforeUpdateListItems and
 * UpdateExistItems.
 */
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Network.Model;
using Pellara.Office365.SharePoint.Network.Utils.File;
using Pellara.Office365.SharePoint.Protect.Browser;
using static Pellara.Office365.SharePoint.Protect.RestoreWorkFlow;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using Pellara.Office365.Exchange.Util;
using System.Linq;
using CompareUtil = Pellara.Office365.Util.CompareUtil;

namespace Pellara.Office365.SharePoint.Protect.Restore
{
    /// <summary>
    /// DbAccess, ListServiceNetWork, OldFieldInDb2CurrentFieldInServer,
    /// DbContentTypeId2NewContentType and either ParentListNode or ListFromTree must be set before
    /// InitAllListItemsInDb is called; FailedCount and SuccessCount only count items added through
    /// AddNewListItem.
    /// </summary>
    public class RestoreListItem
    {
        /// <summary>
        /// Holds the list's base paths under the web, both as stored and as on the server, so a
        /// path can be cut down to its list-relative part and rebuilt under the other base.
        /// </summary>
        protected internal class ListUriEx
        {
            public UriEx ParentWebUrl { get; set; }
            public UriEx ParentWebRelativeUrl { get; set; }
            public UriEx ListRelativeUrlInDb { get; set; }
            public UriEx SiteCollectionUrl { get; set; }
            public UriEx ListRelativeUrlInServer { get; set; }

            /// <summary>
            /// the full name of list folder
            /// </summary>
            public UriEx ListOldName { get; set; }
            public UriEx ListNewName { get; set; }

            public bool IsNewList { get; set; }

            /// <summary>
            /// The site collection URL is what UriEx.Sub leaves when it removes the web's
            /// server-relative part from the web's full URL; if Sub fails, the constructor throws
            /// and the restore cannot start.
            /// </summary>
            public ListUriEx(Web parentWeb, List parentList, ArcList parentListInDb, bool isNew)
            {
                this.ParentWebRelativeUrl = parentWeb.ServerRelativeUrl;
                this.IsNewList = IsNewList;
                this.ListNewName = parentList.RootFolder.Name;
                this.ListOldName = parentListInDb.RootFolderName;

                this.ParentWebUrl = parentWeb.Url;
                this.IsNewList = isNew;
                UriEx uriEx;
                if (UriEx.Sub(parentWeb.Url, parentWeb.ServerRelativeUrl,false,out uriEx))
                {
                    this.SiteCollectionUrl = uriEx;
                }
                else
                {
                    throw new NotSupportedException($"Need support the url [{parentWeb.Url}]");
                }

                // The first guess puts both bases under "Lists" below the web;
                // GetListItemRelativeUrlWithoutList falls back to bases directly below the web
                // when a path does not fit this guess.
                this.ListRelativeUrlInDb = UriEx.Combine(UriEx.Combine(parentWeb.ServerRelativeUrl, "Lists"), parentListInDb.RootFolderName);
                this.ListRelativeUrlInServer = UriEx.Combine(UriEx.Combine(parentWeb.ServerRelativeUrl, "Lists"), ListNewName);
            }

            /// <summary>
            /// Tries the current base first, then rewrites both bases to sit directly under the web
            /// and tries again. For example, with web /sites/a and root folder Docs,
            /// /sites/a/Docs/f.txt does not fit /sites/a/Lists/Docs but fits /sites/a/Docs. The
            /// rewrite persists, so later calls on either side use the new bases, and a path that
            /// fits neither throws NotSupportedException.
            /// </summary>
            public string GetListItemRelativeUrlWithoutList(string relativeUrl, bool isFromDb)
            {
                UriEx urlWithoutList;
                if (isFromDb)
                {
                    if (UriEx.Sub(relativeUrl, this.ListRelativeUrlInDb, true, out urlWithoutList))
                    {
                        return urlWithoutList;
                    }

                    // Both bases are switched together so that ConvertRelativeUrlFromDbToServer
                    // keeps pairing a stored base with the matching server base.
                    this.ListRelativeUrlInDb = UriEx.Combine(ParentWebRelativeUrl, this.ListOldName);
                    this.ListRelativeUrlInServer = UriEx.Combine(ParentWebRelativeUrl, this.ListNewName);

                    if (UriEx.Sub(relativeUrl, this.ListRelativeUrlInDb, true, out urlWithoutList))
                    {
                        return urlWithoutList;
                    }

                    throw new NotSupportedException($"Need support the url [{relativeUrl}]");
                }
                else
                {
                    if (UriEx.Sub(relativeUrl, this.ListRelativeUrlInServer, true, out urlWithoutList))
                    {
                        return urlWithoutList;
                    }
                    else
                    {
                        this.ListRelativeUrlInServer = UriEx.Combine(ParentWebRelativeUrl, this.ListNewName);
                        this.ListRelativeUrlInDb = UriEx.Combine(ParentWebRelativeUrl, this.ListOldName);

                        if (UriEx.Sub(relativeUrl, this.ListRelativeUrlInServer, true, out urlWithoutList))
                        {
                            return urlWithoutList;
                        }
                        else
                            throw new NotSupportedException($"Need support the url [{relativeUrl}]");
                    }
                }
            }

            /// <summary>
            /// Strips the stored list base and rebuilds the remainder under the server base, so a
            /// path under the old root folder name comes back under the new one.
            /// </summary>
            public string ConvertRelativeUrlFromDbToServer(string urlInDb)
            {
                string urlWithoutList = GetListItemRelativeUrlWithoutList(urlInDb,true);
                return UriEx.Combine(ListRelativeUrlInServer,urlWithoutList);                
            }

            /// <summary>
            /// Expects a list-relative path such as one from GetListItemRelativeUrlWithoutList and
            /// builds the server-side path from it.
            /// </summary>
            internal string GetListItemUrl(UriEx addFolderUrlWithoutList)
            {
                return UriEx.Combine(ListRelativeUrlInServer,addFolderUrlWithoutList);
            }
        }

        /// <summary>
        /// Selection keyed by list-relative URI; folders and other items are stored apart, but
        /// IsValid accepts a key from either.
        /// </summary>
        protected class Selects
        {
            /// <summary>
            /// Turns a stored item into its full stored URL; it relies on the folder map filled by
            /// InitAllListItemsInDb.
            /// </summary>
            private Func<ArcListItem, string> _FuncGetListItemFileUrl;
            protected Dictionary<UriEx, ArcListItem> _selectedFolders = new Dictionary<UriEx, ArcListItem>();
            protected Dictionary<UriEx, ArcListItem> _selectedListItems = new Dictionary<UriEx, ArcListItem>();
            /// <summary>
            /// When true, IsValid accepts every URI and the two dictionaries are ignored.
            /// </summary>
            public bool IsAllSelected = false;

            internal Selects(Func<ArcListItem,string> funcGetListItem)
            {
                this._FuncGetListItemFileUrl = funcGetListItem;
            }

            public ListUriEx _listUriEx { get; set; }

            public void AddListItemsToSelected(ArcListItem listItem)
            {
                // The key is the list-relative part of the item's stored URL, so it matches the
                // keys RestoreListItems builds for the same item.
                var uri = new UriEx(this._listUriEx.GetListItemRelativeUrlWithoutList(_FuncGetListItemFileUrl(listItem), true));
                // Dictionary.Add throws ArgumentException if the same item is selected twice.
                if (listItem.FileSystemObjectType == (int)Microsoft.SharePoint.Client.FileSystemObjectType.Folder)
                {
                    _selectedFolders.Add(uri, listItem);
                }
                else
                {
                    _selectedListItems.Add(uri, listItem);
                }
            }

            /// <summary>
            /// Lookup is by list-relative URI, the same form used for the keys in RestoreListItems.
            /// </summary>
            internal bool IsValid(UriEx uriEx)
            {
                if (IsAllSelected)
                    return true;

                if (_selectedFolders.ContainsKey(uriEx) || _selectedListItems.ContainsKey(uriEx))
                    return true;

                return false;
            }
        }

        #region Protect variables

        /// <summary>
        /// Every stored item of the list, folders included, as returned by DbAccess.GetListItems.
        /// </summary>
        protected IEnumerable<ArcListItem> _listItemsInDb;

        protected IEnumerable<ListItem> _listItemFoldersInServer;

        protected IEnumerable<ListItem> _listItemsInServer;
        /// <summary>
        /// Stored items grouped by the folder id that contains them, used to walk folder contents
        /// breadth first.
        /// </summary>
        protected Dictionary<Guid, List<ArcListItem>> _dirId2ListItems;

        protected IEnumerable<ArcListItem> _listItemFoldersInDb;
        /// <summary>
        /// Stored folders keyed by folder id, the map used to rebuild stored paths.
        /// </summary>
        private Dictionary<Guid, ArcListItemFolder> _folderId2Folder;

        // key :listItem id in db ,value : arclistItem
        protected Dictionary<int, ArcListItem> _dictListItemId2ListItemInDb;
        private Dictionary<string, string> _newFieldInternalName2OldFieldInternalName;
        private Dictionary<Guid, ArcListItemFolder> _dictFolderGuidToListItemFolder;
        private IEnumerable<ArcAttachment> _listAttachmentsInDb;
        /// <summary>
        /// Attachment disk records keyed first by list item id and then by attachment file name.
        /// </summary>
        private Dictionary<int, Dictionary<string, ArcListItemAttachmentDisk>> _listAttachmentDiskDicInDb;
        /// <summary>
        /// List-relative URIs of folders that AddFolders will create; AddListItems skips these so
        /// they are not added a second time.
        /// </summary>
        protected HashSet<UriEx> _CreatedFolders = new HashSet<UriEx>();
        /// <summary>
        /// Server folders keyed by server-relative URL, filled by InitFolders and extended as
        /// AddFolder creates folders.
        /// </summary>
        protected Dictionary<UriEx,Folder> _existFolders = new Dictionary<UriEx, Folder>();
        #endregion

        #region External variables

        public ISharePointDbAccessForRestore DbAccess { get; set; }

        /// <summary>
        /// Keys are stored field internal names and values are the matching fields in the server
        /// list.
        /// </summary>
        public Dictionary<string, Field> OldFieldInDb2CurrentFieldInServer { get; set; }

        public IListServiceNetWorkForRestore ListServiceNetWork { get; set; }

        public Web ParentWeb { get; private set; }

        public List ParentListInServer { get; private set; }

        public ArcList ParentListInDb { get; set; }

        /// <summary>
        /// Selection tree; ParentListNode is this list's node, and a child's Data.Pid is a stored
        /// list item id.
        /// </summary>
        public Tree<TreeData, string> SelectedTree { get; set; }

        public TreeNode<TreeData, string> ParentListNode { get; set; }

        public int FailedCount { get; set; }
        public int SuccessCount { get; set; }

        public RestoreListFromTree ListFromTree { get; set; }

        public bool IsNewList { get; set; }
        protected ListUriEx _listUriEx { get; private set; }

        /// <summary>
        /// Stored but not read by this class.
        /// </summary>
        public RestoreOption m_RestoreOption { get; set; }

        /// <summary>
        /// Base folder on disk that holds downloaded attachments; relative attachment paths are
        /// joined to it.
        /// </summary>
        public string m_LocalSessionRootFolder { get; set; }
        public Dictionary<string, ContentType> DbContentTypeId2NewContentType { get; set; }
        #endregion

        /// <summary>
        /// Builds the path mapper and the selection, which share the same ListUriEx so selection
        /// keys and restore keys use the same bases.
        /// </summary>
        public RestoreListItem(Web parentWeb, List parentList, ArcList parentListInDb, bool isNewList, RestoreOption restoreOption, string localSessionRootFolder)
        {
            this.ParentWeb = parentWeb;
            this.ParentListInServer = parentList;
            this.ParentListInDb = parentListInDb;          
            this._listUriEx = new ListUriEx(parentWeb, parentList, parentListInDb, isNewList);
            this.IsNewList = isNewList;
            this._SelectItems = new Selects(GetListItemFileUrl);
            this._SelectItems._listUriEx = this._listUriEx;

            this.m_LocalSessionRootFolder = localSessionRootFolder;
            this.m_RestoreOption = restoreOption;
        }

        /// <summary>
        /// Rebuilds an item's stored parent folder path by walking parent folder ids up to the list
        /// root. For example, an item in folder B whose parent is A, where A's parent is not in the
        /// map, gives root/A/B. Items whose ParentFolderId is not in the map resolve to the list
        /// root folder.
        /// </summary>
        protected string GetListItemDirUrl(ArcListItem listItemInDb)
        {
            ArcListItemFolder folder;
            if (this._dictFolderGuidToListItemFolder.TryGetValue(listItemInDb.ParentFolderId, out folder))
            {
                return string.Format("{0}/{1}", GetListItemFolderDirUrl(folder), folder.Name);                
            }
            else            
                return ParentListInDb.RootFolderServerRelativeUrl;
            
        }

        /// <summary>
        /// Returns the path of the folder that contains the given folder, not including the
        /// folder's own name.
        /// </summary>
        protected string GetListItemFolderDirUrl(ArcListItemFolder listItemFolderInDb)
        {
            ArcListItemFolder folder;
            if (this._dictFolderGuidToListItemFolder.TryGetValue(listItemFolderInDb.ParentFolderId, out folder))
            {
                return $"{GetListItemFolderDirUrl(folder)}/{folder.Name}";
            }
            else
                return ParentListInDb.RootFolderServerRelativeUrl;
        }

        /// <summary>
        /// For the item in root/A/B with FileName doc.docx, this gives root/A/B/doc.docx.
        /// </summary>
        protected string GetListItemFileUrl(ArcListItem listItemInDb)
        {
            var dir = GetListItemDirUrl(listItemInDb);
            return $"{dir}/{listItemInDb.FileName}";
        }

        /// <summary>
        /// Throws KeyNotFoundException when the file's ListItemId is not among the loaded stored
        /// items.
        /// </summary>
        protected string GetFileUrl(ArcFile file)
        {
            return GetListItemFileUrl(_dictListItemId2ListItemInDb[file.ListItemId]);
        }

        protected Selects _SelectItems { get; set; }

        /// <summary>
        /// Loads the stored and server state for the list and builds the selection. Call it once,
        /// before RestoreListItems.
        /// </summary>
        public void InitAllListItemsInDb()
        {            
            _listItemsInDb = DbAccess.GetListItems(ParentListInDb.Id);
            // Stored items keep FileSystemObjectType as an int, so it is compared with the cast
            // enum value.
            int folderType = (int)FileSystemObjectType.Folder;
            _listItemFoldersInDb = _listItemsInDb.Where(m => m.FileSystemObjectType == folderType);

            IEnumerable<ArcListItemFolder> listFolders = DbAccess.GetArcListItemFolder(this.ParentListInDb.Id);
            // The folder map has to exist before any selection is added, because Selects builds
            // its keys through GetListItemFileUrl.
            _dictFolderGuidToListItemFolder = CollectionUtil.Dic_ConvertToDictionary(listFolders, m => m.UniqueId);

            // Dictionary.Add throws if two stored fields map to the same current internal name.
            _newFieldInternalName2OldFieldInternalName = new Dictionary<string, string>(this.OldFieldInDb2CurrentFieldInServer.Count);
            foreach (var kp in this.OldFieldInDb2CurrentFieldInServer)
            {
                _newFieldInternalName2OldFieldInternalName.Add(kp.Value.InternalName, kp.Key);
            }

            // Server items are loaded once here and reused by RestoreListItems and InitFolders.
            _listItemsInServer = ListServiceNetWork.LoadListItems(ParentListInServer);
            _listItemFoldersInServer = _listItemsInServer.Where(m => m.FileSystemObjectType == FileSystemObjectType.Folder);
            _dirId2ListItems = ArcListItemEx.GetAllListItemsForFolder(this._listItemsInDb);
            _dictListItemId2ListItemInDb = CollectionUtil.Dic_ConvertToDictionary(this._listItemsInDb, l => l.Id);
            // SelectAll on the list node selects only the child nodes actually present in the
            // tree; SelectOnlyFolder or SelectOnlyListItems on the list node marks the whole list
            // as selected.
            if (ParentListNode != null)
            {
                if (ParentListNode.Data.SelectType == SelectType.SelectAll)
                {
                    foreach (var child in ParentListNode.Childrens)
                    {
                        InitAllListItemsInDb(child);
                    }
                }
                else if (ParentListNode.Data.SelectType == SelectType.SelectOnlyFolder
                || ParentListNode.Data.SelectType == SelectType.SelectOnlyListItems)
                {                    
                    _SelectItems.IsAllSelected = true;
                }
                else
                {
                    throw new NotSupportedException("Not support the select type.");
                }

            }
            else
            {
                // Without a list node, only a backup of all items is accepted; anything else
                // throws NotSupportedException.
                if(ListFromTree.IsBackupAllItems)
                _SelectItems.IsAllSelected = true;
                else throw new NotSupportedException("Program error.");
            }
        }       

        /// <summary>
        /// Adds the node's item to the selection, then either recurses into the node's children for
        /// SelectAll, or for SelectOnlyListItems and SelectOnlyFolder adds every stored descendant
        /// of a folder without reading its child nodes.
        /// </summary>
        private void InitAllListItemsInDb(TreeNode<TreeData, string> child)
        {
            TreeData data = child.Data;
            // Pid is cast to int and used as a stored item id; a missing id throws
            // KeyNotFoundException.
            ArcListItem listItemInDb = this._dictListItemId2ListItemInDb[(int)data.Data.Pid];
            this._SelectItems.AddListItemsToSelected(listItemInDb);

            if (data.SelectType == SelectType.SelectAll)
            {
                if (listItemInDb.FileSystemObjectType == (int)FileSystemObjectType.Folder)
                {
                    if (child.Childrens.Count > 0)
                    {
                        foreach (var grandChild in child.Childrens)
                            InitAllListItemsInDb(grandChild);
                    }
                }
            }
            else if (data.SelectType == SelectType.SelectOnlyListItems
                || data.SelectType == SelectType.SelectOnlyFolder)
            {
                if (listItemInDb.FileSystemObjectType == (int)FileSystemObjectType.Folder)
                {
                    // The folder itself was already added above, and GetAllDesendents does not
                    // return it, so the folder is not added twice.
                    var idsToRestore = GetAllDesendents(listItemInDb);                    
                    foreach (ArcListItem item in idsToRestore)
                    {
                        _SelectItems.AddListItemsToSelected(item);
                    }
                }
            }
            else
                throw new NotSupportedException();
        }

        /// <summary>
        /// Breadth-first walk from the folder's FolderId through _dirId2ListItems; a folder id with
        /// no entry simply adds nothing. The result holds files and subfolders at every depth but
        /// not the starting folder.
        /// </summary>
        private IEnumerable<ArcListItem> GetAllDesendents(ArcListItem listItemOfFolder)
        {
            if (listItemOfFolder.FileSystemObjectType != (int)FileSystemObjectType.Folder)
                throw new ArgumentException("Invalid argument");

            Guid folderId = listItemOfFolder.FolderId;
                        
            Queue<Guid> queueFolderIds = new Queue<Guid>();
            queueFolderIds.Enqueue(folderId);
            List<ArcListItem> listResult = new List<ArcListItem>();
            while (queueFolderIds.Count > 0)
            {
                Guid dirId = queueFolderIds.Dequeue();
                List<ArcListItem> list = null;
                if (this._dirId2ListItems.TryGetValue(dirId, out list))
                {                    
                    foreach (ArcListItem listItem in list)
                    {
                        listResult.Add(listItem);
                        if (listItem.FileSystemObjectType == (int)FileSystemObjectType.Folder)
                        {
                            // A subfolder's contents are found under its own FolderId, so it is
                            // queued for a later pass.
                            queueFolderIds.Enqueue(listItem.FolderId);
                        }
                    }
                }
            }
            return listResult;
        }

        /// <summary>
        /// Matches stored items to server items by list-relative URL, then adds the missing ones
        /// and hands the matched ones to UpdateExistItems.
        /// </summary>
        public virtual void RestoreListItems()
        {
            var listAttachmentsInServer = DbAccess.GetListItemAttachments(this.ParentListInDb.Id);

            // Server items are keyed by the list-relative part of FileRef, so they line up with
            // stored items even when the root folder name differs; a duplicate key or a path that
            // fits no base throws.
            var dictInServer = CollectionUtil.Dic_ConvertToDictionary(_listItemsInServer, l => new UriEx(_listUriEx.GetListItemRelativeUrlWithoutList(l.FieldValues["FileRef"].ToString(), false)));

            Dictionary<UriEx, ArcListItem> dictListItemUri2ListItemInDb = new Dictionary<UriEx, ArcListItem>();
            foreach (var listItemInDb in this._listItemsInDb)
            {

                bool bValid = true;

                string listItemFileUrl = GetListItemFileUrl(listItemInDb);

                if (bValid)
                {
                    UriEx uriRelativeToList = new UriEx(_listUriEx.GetListItemRelativeUrlWithoutList(listItemFileUrl, true));
                    dictListItemUri2ListItemInDb.Add(uriRelativeToList, listItemInDb);
                }
            }

            BeforeUpdateListItems();

            List<UriEx> existListItemUris, hasUpdatedListItemInServerUris, addListItemUris;
            // addListItemUris feeds AddListItems and existListItemUris feeds UpdateExistItems.
            CollectionUtil.Dic_CompareTwoDictionary(dictInServer, dictListItemUri2ListItemInDb.Keys, out existListItemUris, out addListItemUris, out hasUpdatedListItemInServerUris);
            
            // Adds to _existFolders, whose Add throws on a repeated URL, so this runs once per
            // instance.
            InitFolders();

            _listAttachmentsInDb = DbAccess.GetListItemAttachments(this.ParentListInDb.Id);
            var listAllDisks = DbAccess.GetAllAttachmentDisk(this.ParentListInDb.Id);
            // Attachment records are loaded here because AddNewListItem reads them through
            // AddListItemAttachments.
            this._listAttachmentDiskDicInDb = CollectionUtil.Dic_ConvertToDictionaryDic(listAllDisks, m => m.ListItemId, m=>m.FileName);

            AddListItems(addListItemUris, dictInServer, dictListItemUri2ListItemInDb);
            UpdateExistItems(existListItemUris, dictListItemUri2ListItemInDb, dictInServer);

        }

        /// <summary>
        /// Empty here, so matched items stay unchanged unless a subclass overrides this.
        /// </summary>
        protected virtual void UpdateExistItems(List<UriEx> existListItemUris, Dictionary<UriEx, ArcListItem> dictListItemUri2ListItemInDb,
            Dictionary<UriEx, ListItem> dictListitemUri2listItemInServer)
        {

        }

        /// <summary>
        /// Registers the list root folder and every server folder by server-relative URL so
        /// AddFolder reuses them rather than creating them.
        /// </summary>
        private void InitFolders()
        {
            _existFolders.Add(ParentListInServer.RootFolder.ServerRelativeUrl, ParentListInServer.RootFolder);
            foreach (var item in _listItemsInServer)
            {
                if (item.FileSystemObjectType == FileSystemObjectType.Folder)
                {
                    _existFolders.Add(item.Folder.ServerRelativeUrl, item.Folder);
                }
            }
        }

        /// <summary>
        /// Collects the selected stored folders that are missing on the server, then creates them
        /// in order of URI length.
        /// </summary>
        protected void AddFolders(List<UriEx> addListItemUris, Dictionary<UriEx, ListItem> dictListitemUri2listItemInServer, Dictionary<UriEx, ArcListItem> dictListItemUri2ListItemInDb)
        {
            int folderType = (int)FileSystemObjectType.Folder;

            foreach (var uri in addListItemUris)
            {
                var listItemInDb = dictListItemUri2ListItemInDb[uri];
                if (!this._SelectItems.IsValid(uri))
                    continue;

                if (listItemInDb.FileSystemObjectType == folderType)
                {                    
                    _CreatedFolders.Add(uri);
                }
            }

            // Sorting by length puts a parent path before its children, such as /A before /A/B, so
            // most parents already exist when a child is created.
            var sortedFolderUris = _CreatedFolders.OrderBy(m => m.Length);
            foreach (var folderUri in sortedFolderUris)
            {
                Folder folder = AddFolder(folderUri, dictListitemUri2listItemInServer, dictListItemUri2ListItemInDb);
            }
        }

        /// <summary>
        /// Returns the existing server folder if known; otherwise it resolves the parent folder,
        /// creating it by recursion when needed, creates the folder, copies its stored fields, and
        /// records it.
        /// </summary>
        private Folder AddFolder(UriEx addFolderUrlWithoutList, Dictionary<UriEx, ListItem> dictListitemUri2listItemInServer,
            Dictionary<UriEx, ArcListItem> dictListItemUri2ListItemInDb)
        {
            string addFolderUrlInServer = this._listUriEx.GetListItemUrl(addFolderUrlWithoutList);

            Folder addFolderInServer;
            if (this._existFolders.TryGetValue(addFolderUrlInServer,out addFolderInServer))
                return addFolderInServer;

            // find parent folder info
                        
            var listItemInDb = dictListItemUri2ListItemInDb[addFolderUrlWithoutList];
            // The parent path is rebuilt from stored folder ids and moved to the server base
            // before it is looked up.
            var dirUrlInDb = GetListItemDirUrl(listItemInDb);
            var dirUrlInServer = this._listUriEx.ConvertRelativeUrlFromDbToServer(dirUrlInDb);

            Folder parentFolder;
            if (!this._existFolders.TryGetValue(dirUrlInServer, out parentFolder))
            {

                var parentFolderUrlWithoutList = this._listUriEx.GetListItemRelativeUrlWithoutList(dirUrlInServer, false);
                // The recursive call has already recorded the parent in _existFolders, so the
                // indexer assignment that follows overwrites rather than adding and cannot throw
                // on a duplicate key.
                parentFolder = AddFolder(parentFolderUrlWithoutList, dictListitemUri2listItemInServer, dictListItemUri2ListItemInDb);

                // in this case , parent folder is in server
                this._existFolders[dirUrlInServer] = parentFolder;
            }
            
            // Folder creation is not wrapped in try/catch, so a failure here propagates out of
            // RestoreListItems and is not counted in FailedCount.
            ListItem createdFolderItemInServer = ListServiceNetWork.CreateFolder(ParentListInServer, parentFolder, addFolderUrlInServer);
            addFolderInServer = createdFolderItemInServer.Folder;

            UpdateListItem(ParentListInServer, createdFolderItemInServer, listItemInDb);

            // Recording the folder lets later children and the sorted loop in AddFolders find it
            // without creating it again.
            this._existFolders.Add(addFolderUrlInServer, addFolderInServer);
            return addFolderInServer;
        }

        /// <summary>
        /// Folders are created first so every parent folder exists before files and items are added
        /// into it.
        /// </summary>
        protected virtual void AddListItems(List<UriEx> addListItemUris, Dictionary<UriEx, ListItem> dictListitemUri2listItemInServer, Dictionary<UriEx, ArcListItem> dictListItemUri2ListItemInDb)
        {
            this.AddFolders(addListItemUris, dictListitemUri2listItemInServer, dictListItemUri2ListItemInDb);

            foreach (var uri in addListItemUris)
            {
                var arcListItemInDb = dictListItemUri2ListItemInDb[uri];

                if (!this._SelectItems.IsValid(uri))
                {
                    continue;
                }

                // if this item is folder , then it created , don't need createlistitem again.
                if (this._CreatedFolders.Contains(uri))
                    continue;

                // The parent path is converted to the server base because
                // ListItemCreationInformation.FolderUrl must name the server folder.
                string dirUrlInDb = GetListItemDirUrl(arcListItemInDb);                
                string dirUrlInServer = this._listUriEx.ConvertRelativeUrlFromDbToServer(dirUrlInDb);                

                AddNewListItem(arcListItemInDb, dirUrlInServer);
            }
        }

        /// <summary>
        /// Creates the item, copies its fields, then uploads its attachments. Any exception is
        /// logged and counted in FailedCount, so one failed item does not stop the loop.
        /// </summary>
        protected virtual void AddNewListItem(ArcListItem arcListItemInDb, string newListItemParentFolderUrl)
        {
            try
            {
                ListItem item = this.AddListItem(this.ParentListInServer, arcListItemInDb, newListItemParentFolderUrl);
                UpdateListItem(this.ParentListInServer, item, arcListItemInDb);

                this.AddListItemAttachments(arcListItemInDb, item);
                this.SuccessCount++;
            }
            catch (Exception ex)
            {
                this.FailedCount++;
                LogFactory.LogInstance.WriteException(LogLevel.Error, $"Add item [{arcListItemInDb.DisplayName}] failed", ex, true, false);
            }
        }


        protected virtual void BeforeUpdateListItems()
        {
   
        }

        private void AddListItemAttachments(ArcListItem arcListItemInDb, ListItem item)
        {
            // Filters all of the list's stored attachments by this item's id; an item with none
            // uploads nothing.
            var attachmentsOfListItem = this._listAttachmentsInDb.Where(m => m.ListItemId == arcListItemInDb.Id);
            foreach (var att in attachmentsOfListItem)
            {
                var fileInfo = GetLocalAttachmentFileInfo(att);
                AddListItemAttachment_One(item, fileInfo);
            }
        }

        /// <summary>
        /// Returns null when no disk record exists for this item id and file name.
        /// </summary>
        private string GetLocalAttachmentPath(ArcAttachment attachment)
        {
            Dictionary<string, ArcListItemAttachmentDisk> dictUrl2arcAttachmentDisk;
            ArcListItemAttachmentDisk arcAttachmentDisk;
            if (this._listAttachmentDiskDicInDb.TryGetValue(attachment.ListItemId, out dictUrl2arcAttachmentDisk) &&
                dictUrl2arcAttachmentDisk.TryGetValue(attachment.FileName, out arcAttachmentDisk))
            {
                return arcAttachmentDisk.LocalPath;
            }
            else
                return null;
        }

        // Make up filepath, json file name 
        // foldername\\listguid\\listitemguid\\attachment filename
        private LocalFileInfo GetLocalAttachmentFileInfo(ArcAttachment attachment)
        {
            LocalFileInfo fileInfo = new LocalFileInfo();
            string serverRelativeUrl = attachment.ServerRelativeUrl;
            int idxLastSplit = serverRelativeUrl.LastIndexOf('/');

            string localPath = GetLocalAttachmentPath(attachment);

            // A missing or empty disk path means the file location is derived from the
            // server-relative URL and file name under the session folder instead.
            if (string.IsNullOrEmpty(localPath))
            {
                // it's the old version of data file, no localPath attribute
                fileInfo.LocalFilePath = FileUploadAndDownloadService.GetAttachmentAbsolutionPath(this.m_LocalSessionRootFolder,
                    serverRelativeUrl,
                    attachment.FileName);

                // The derived path uses '/' separators, which are changed to the platform
                // separator before the file is opened.
                fileInfo.LocalFilePath = fileInfo.LocalFilePath.Replace('/', Path.DirectorySeparatorChar);
            }
            else
            {
                fileInfo.LocalFilePath = IOEx.PathCombine(this.m_LocalSessionRootFolder, localPath);
            }

            fileInfo.LocalFileName = attachment.FileName;

            return fileInfo;
        }

        private void AddListItemAttachment_One(ListItem item, LocalFileInfo localAttachmentFileInfo)
        {
            string filePath = localAttachmentFileInfo.LocalFilePath;
            string fileName = localAttachmentFileInfo.LocalFileName;

            // The upload runs through a pooled client context for the web's URL; the format string
            // and path are passed to ExecuteQuery together with the action.
            SharePointContextPoolForThread.GetInstance().ExecuteQuery(ParentWeb.Url, (context) =>
            {
                SafeFileHandle fileHandle = null;

                try
                {
                    // The file is opened for reading and its stream becomes the attachment
                    // content; ExecuteQuery sends it while the stream is still open inside the
                    // using block.
                    using (Stream fileStream = IOEx.CreateFileStream(filePath, true, out fileHandle, IOExFileMode.Open_for_Read, true, false))
                    {
                        AttachmentCreationInformation aci = new AttachmentCreationInformation();
                        aci.FileName = fileName;
                        aci.ContentStream = fileStream;

                        Attachment att = item.AttachmentFiles.Add(aci);
                        context.Load(att);
                        context.ExecuteQuery();
                    }
                }
                finally
                {
                    // The handle comes out of CreateFileStream and is released in finally even
                    // when the upload throws.
                    if (fileHandle != null)
                        IOEx.SafeHandleDisposal(fileHandle);
                }
            }, "AddListItemAttachment_One : localFilePath:{0}", filePath);
        }

        /// <summary>
        /// UnderlyingObjectType is cast from the stored int; LeafName is set only for document
        /// lists, so other lists get a server-chosen name.
        /// </summary>
        private ListItem AddListItem(List newList,ArcListItem addListItemInDb,string parentfolderUrl)
        {
            ListItemCreationInformation newItem = new ListItemCreationInformation
            {
                UnderlyingObjectType = (FileSystemObjectType)addListItemInDb.FileSystemObjectType,
            };

            newItem.FolderUrl = parentfolderUrl;

            if (ListExtension.IsDocument(newList.BaseTemplate))
            {
                newItem.LeafName = addListItemInDb.DisplayName;
            }

            return ListServiceNetWork.AddListItem(newItem, newList);
        }

        /// <summary>
        /// Passes UpdateListItemProperties as the callback, whose return value reports whether any
        /// field changed; the item returned by the network call replaces the argument.
        /// </summary>
        protected ListItem UpdateListItem(List newList, ListItem listItem, ArcListItem addListItemInDb)
        {
            listItem = ListServiceNetWork.UpdateListItem(listItem, newList, (li) =>
            {
                return UpdateListItemProperties(li, addListItemInDb, newList);
            });

            return listItem;
        }

        /// <summary>
        /// Read-only fields that are still written back on restore; any other read-only field is
        /// skipped.
        /// </summary>
        private static HashSet<string> NeedRestoreFields = new HashSet<string>()
        {
            "HTML_x0020_File_x0020_Type",
            "Editor","Author","Title","Created", "Modified"
        };

        /// <summary>
        /// Loads the item's stored field values as JSON and, for each writable or listed server
        /// field with a stored counterpart, writes the stored value where its serialized form
        /// differs from the current one. Finally it maps the stored content type to the new one.
        /// The return value tells the caller whether anything changed.
        /// </summary>
        protected virtual bool UpdateListItemProperties(ListItem li, ArcListItem addListItemInDb, List newList)
        {
            ArcListItemData listDataInDb = DbAccess.GetListItemData(this.ParentListInDb.Id, addListItemInDb.Id);

            bool bModified = false;
            var fieldValues = JsonConvert.DeserializeObject<List<ValuesOfField>>(listDataInDb.FieldValues);
            // ToDictionary throws ArgumentException if the stored JSON repeats a FieldKey.
            var dictFields = fieldValues.ToDictionary(m => m.FieldKey);
            foreach (Field field in newList.Fields)
            {
                if (field.ReadOnlyField && !NeedRestoreFields.Contains(field.InternalName))
                    continue;

                string oldFieldInternalName = string.Empty;
                // Server fields with no stored counterpart are logged and left unchanged.
                if (this._newFieldInternalName2OldFieldInternalName.TryGetValue(field.InternalName, out oldFieldInternalName))
                {
                    ValuesOfField value;
                    if (dictFields.TryGetValue(oldFieldInternalName, out value))
                    {
                        FieldType fieldType = value.FieldType;
                        var parser = ValueParser.GetInstance(fieldType);

                        // The current server value is serialized with the stored value's parser,
                        // so both sides are compared as strings in the same format.
                        ValuesOfField valueSerialize = parser.SerializeValue(field.InternalName, li[field.InternalName], field);
                        bModified |= CompareUtil.Compare(valueSerialize.ToString(), value.ToString(),
                            ()=>
                            {
                                var newValue = parser.DeserializeValue(value);
                                if (newValue != null)
                                {
                                    // Parsed date values are converted to UTC before they are
                                    // written to the item.
                                    if (fieldType == FieldType.DateTime)
                                    {
                                        newValue = DateTime.Parse(newValue.ToString()).ToUniversalTime();
                                    }
                                    li[field.InternalName] = newValue;
                                }
                            });
                    }
                }
                else
                {
                    LogFactory.LogInstance.WriteInfo("can't find field", " can't find field [{0}]", field.InternalName);
                    continue;
                }
            }


            // update content type
            string oldContentTypeId = ValuesOfField.GetStringValue("ContentTypeId", dictFields);
            // Skipped when no content-type map was given; otherwise the stored ContentTypeId must
            // be a key in the map, or the indexer throws KeyNotFoundException.
            if (DbContentTypeId2NewContentType.Count>0)
            {
                var newContentTypeId = DbContentTypeId2NewContentType[oldContentTypeId].Id.StringValue;
                bModified |= CompareUtil.Compare(newContentTypeId, li["ContentTypeId"].ToString(), () =>
                {
                    li["ContentTypeId"] = newContentTypeId;
                });
            }
            
            return bModified;
        }

        /// <summary>
        /// Uses the same field lookup as UpdateListItemProperties but writes only Modified, without
        /// comparing it, and returns true only when Modified was written.
        /// </summary>
        protected virtual bool UpdateListItemSpecificProperties(ListItem li, ArcListItem addListItemInDb, List newList)
        {
            ArcListItemData listDataInDb = DbAccess.GetListItemData(this.ParentListInDb.Id, addListItemInDb.Id);

            bool bModified = false;
            var fieldValues = JsonConvert.DeserializeObject<List<ValuesOfField>>(listDataInDb.FieldValues);
            var dictFields = fieldValues.ToDictionary(m => m.FieldKey);
            foreach (Field field in newList.Fields)
            {
                if (field.ReadOnlyField && !NeedRestoreFields.Contains(field.InternalName))
                    continue;

                string oldFieldInternalName = string.Empty;
                if (this._newFieldInternalName2OldFieldInternalName.TryGetValue(field.InternalName, out oldFieldInternalName))
                {
                    ValuesOfField value;
                    if (dictFields.TryGetValue(oldFieldInternalName, out value))
                    {
                        FieldType fieldType = value.FieldType;
                        var parser = ValueParser.GetInstance(fieldType);

                        ValuesOfField valueSerialize = parser.SerializeValue(field.InternalName, li[field.InternalName], field);
                        var newValue = parser.DeserializeValue(value);

                        if (newValue != null)
                        {
                            // Every other mapped field is read and parsed here but left unchanged
                            // on the item.
                            if (field.InternalName == "Modified" )
                            {
                                li[field.InternalName] = newValue;
                                bModified = true;
                            }
                        }
                        
                    }
                }
            }

            return bModified;
        }
    }
}
