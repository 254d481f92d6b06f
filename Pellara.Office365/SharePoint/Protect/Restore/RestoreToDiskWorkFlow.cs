/*
 * Restores SharePoint content that was backed up into a local session folder by copying it into a
 * new time-stamped folder on disk, using a catalog database to find the webs, lists, folders,
 * files, versions and attachments to copy. Restore opens the database access and then calls
 * RestoreFile, which runs in two phases. First it walks each selected web, list or item and
 * collects source-to-destination pairs in m_listRestoreFilesFromTo, creating the destination
 * directories as it goes. Then it copies each pair. The walk depends on shared state: a stack of
 * webs, the current list, and that list's folder map and folder tree, which are rebuilt each time
 * _CurrentList is assigned.
 */
#pragma warning disable CS0618
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.DbModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Network;
using SPFileSystemObjectType = Microsoft.SharePoint.Client.FileSystemObjectType;

namespace Pellara.Office365.SharePoint.Protect.Restore
{
    /// <summary>
    /// Holds the state of one restore run: the selection and options given to the constructor, the
    /// current web and list while the catalog is walked, and the pending copies.
    /// </summary>
    public class RestoreToDiskWorkFlow
    {
        /// <summary>
        /// One pending copy: m_From is a full path under the session folder and m_To is a full path
        /// under the restore folder.
        /// </summary>
        public class CopyFileInfo
        {
			public string m_From;
			public string m_To;
            public string m_strVersion;
        }

        public static string m_strDBFileName = "Catalog.sqlite";

        /// <summary>
        /// Trailing '\' and separator characters are trimmed because every path built from this
        /// value appends a server-relative URL that starts with '/'. Trimming keeps the separator
        /// from being doubled.
        /// </summary>
        public string m_LocalSession;
        /// <summary>
        /// Built once in the constructor, so all destination paths in a run share one
        /// "Restore_&lt;stamp&gt;" folder.
        /// </summary>
        public string m_LocalDestFolder;        
        public RestoreOption m_RestoreOption;
        public SelectedItemInUrlCollection m_SelectItems;
        public Guid m_RootSiteId;
        /// <summary>
        /// Set when a copy returns -1. The copy loop keeps going, so callers read this flag to
        /// learn whether any copy failed.
        /// </summary>
        public bool isHasErrorWhenCopyFile = false;
        /// <summary>
        /// Collected first and copied afterwards. AddToRestoreFilesList drops entries whose From
        /// and To are both already present.
        /// </summary>
        public List<CopyFileInfo> m_listRestoreFilesFromTo = new List<CopyFileInfo>();
        /// <summary>
        /// Ids of lists that took part in the restore, each added once. Its count is reported when
        /// copying ends.
        /// </summary>
        public List<Guid> m_RestoreListGuid = new List<Guid>();
        /// <summary>
        /// The top of the stack is the current web. GetFilesInWeb pushes each subweb before
        /// recursing and pops the web it was working on when it finishes.
        /// </summary>
        private Stack<ArcWeb> _webs = new Stack<ArcWeb>();

        private ArcList _currentList;

        /// <summary>
        /// Folders of the current list keyed by UniqueId. Path building looks up an item's
        /// ParentFolderId here and follows parent links to get nested folder names.
        /// </summary>
        private Dictionary<Guid, ArcListItemFolder> _listItemFolders;

        /// <summary>
        /// List id maps to list item id, which maps to that item's versions. Each list is loaded
        /// with a single database query the first time GetFileVersions needs it, and reused after
        /// that.
        /// </summary>
        private Dictionary<Guid, Dictionary<int, List<ArcFileVersion>>> _fileVersionCache = new Dictionary<Guid, Dictionary<int, List<ArcFileVersion>>>();

        /// <summary>
        /// Folder-type items of the current list, linked child to parent through FolderId and
        /// ParentFolderId. The root node has key Guid.Empty, the same value GetListItemDirUrl
        /// treats as having no parent folder.
        /// </summary>
        private Tree<ArcListItem, Guid> _folderTree;

		/// <summary>
		/// With localDestFolder "D:\out" and stamp "T1", m_LocalDestFolder becomes
		/// "D:\out\Restore_T1" on Windows. The root site id comes from the first selected item, so
		/// an empty selection throws from First().
		/// </summary>
		public RestoreToDiskWorkFlow(string localSession, string localDestFolder, RestoreOption restoreOption, SelectedItemInUrlCollection selectItems, string dateTimeStamp)
        {
            this.m_LocalSession = localSession.TrimEnd('\\', Path.DirectorySeparatorChar);
			this.m_LocalDestFolder = string.Format("{0}{1}{2}{3}", localDestFolder, Path.DirectorySeparatorChar, "Restore_", dateTimeStamp);
            this.m_RestoreOption = restoreOption;
            this.m_SelectItems = selectItems;
            this.m_RootSiteId = m_SelectItems.First().GetUrl_RB().RootSiteId;
        }

        /// <summary>
        /// Writes every pending From and To pair between two marker lines. It runs after collection
        /// and before any copying.
        /// </summary>
        private void LogRestoreFiles()
        {
            LogFactory.LogInstance.WriteInfo("Need restore below files:");
            LogFactory.LogInstance.WriteInfo("******");
            foreach (CopyFileInfo one in m_listRestoreFilesFromTo)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("src:{0}, dest:{1}", one.m_From, one.m_To));
            }
            LogFactory.LogInstance.WriteInfo("******");
        }

        /// <summary>
        /// DbAccess is assigned only here. RestoreFile and every helper it calls read DbAccess, so
        /// they need Restore to have created it first.
        /// </summary>
        public void Restore()
        {
            LogFactory.LogInstance.WriteInfo(string.Format("Restore start"));
            DbAccess = new ISharePointDbAccessForRestore(this.m_LocalSession, this.m_RootSiteId);
            this.RestoreFile();
            LogFactory.LogInstance.WriteInfo(string.Format("Restore end"));
		}

        /// <summary>
        /// Stack.Peek throws InvalidOperationException when no web has been pushed.
        /// </summary>
        private ArcWeb _currentWeb
        {
            get
            {
                return _webs.Peek();
            }
        }

        private ISharePointDbAccessForRestore DbAccess { get; set; }

        /// <summary>
        /// Assigning this property also loads the list's folder map, rebuilds the folder tree and
        /// creates the list's destination directory. It must be assigned before any path helper
        /// runs for that list.
        /// </summary>
        private ArcList _CurrentList
        {
            get
            {
                return _currentList;
            }
            set
            {              
                _currentList = value;
                var itemFolders = this.DbAccess.GetArcListItemFolder(value.Id);
                _listItemFolders = itemFolders.Dic_ConvertToDictionary(m => m.UniqueId, null);
                // Only folder-type items are read, so the tree holds folders and no files.
                var listItems = this.DbAccess.GetListItemsByItemFileSystemObjectType(value.Id, (int)SPFileSystemObjectType.Folder );
                _folderTree = new Tree<ArcListItem, Guid>(
                        m => { return m.ParentFolderId; },
                        m => { return m.FolderId; },
                        new TreeNode<ArcListItem, Guid>() { Data = null, Key = Guid.Empty }
                    );
                foreach( var li in listItems )
                {
                    _folderTree.AddNode(li,-1);
                }
                // Called once, after every folder node has been added.
                _folderTree.UpdateComplete();
                // For a list titled "Docs" whose root URL is "/sites/a/Shared Documents", this
                // gives "D:\out\Restore_T1\sites\a\Docs" once '/' is replaced.
                string localListFolderPath = string.Format("{0}{1}", this.m_LocalDestFolder, this.GetListRootFolderPath(value, false));
                localListFolderPath = localListFolderPath.Replace('/', Path.DirectorySeparatorChar);
                IOEx.CreateDirectoryIfNotExist(localListFolderPath, true);
            }
        }

        /// <summary>
        /// The source path is the stored root URL unchanged. The destination path keeps the parent
        /// URL and replaces the last segment with the list Title, so lists come out on disk under
        /// their display titles. The root URL must still contain a '/' after trimming, or Substring
        /// receives -1 and throws.
        /// </summary>
        public string GetListRootFolderPath(ArcList list, bool isGetSourcePath)
        {
            if (isGetSourcePath)
                return list.RootFolderServerRelativeUrl;
            else
            {
                string serverRelativeUrl = list.RootFolderServerRelativeUrl;
                serverRelativeUrl=serverRelativeUrl.TrimEnd('\\', '/', Path.DirectorySeparatorChar);
                int lastSlash = serverRelativeUrl.LastIndexOf('/');
                string parentPath = serverRelativeUrl.Substring(0, lastSlash);
                string listRelativePath = list.Title;
                return string.Format("{0}{2}{1}", parentPath, listRelativePath, Path.DirectorySeparatorChar);
            }
        }
        /// <summary>
        /// Phase one turns each selection into copy entries: a web brings in its subwebs and all
        /// their lists, a list brings in everything in it, and a folder, file or attachment brings
        /// in only that item. Phase two copies the entries. Any failure is written to the activity
        /// log and rethrown, and a cancellation is rethrown without being logged.
        /// </summary>
        public void RestoreFile()
        {
            string strCurrentDestFile = "";
            try
            {
                LogFactory.LogInstance.WriteInfo(string.Format("RestoreFile start"));
                foreach (var selectedItem in m_SelectItems)
                {
                    // Cancellation is checked before each selection here and again before each
                    // copy below.
                    ProgressManager.Instance.IsJobCanceled();
                    ExceptionHandlerFactory.Instance.IsCanceled();
                    var selectedItemRb = selectedItem.GetUrl_RB();
                    if (selectedItemRb.Type == SPItemType.WEB)
                    {
                        /* 1.根站点。 */
                        ArcWeb web = this.DbAccess.GetWeb( selectedItemRb.Pid);
                        this.CreateWebFolder(web);
                        this._webs.Push(web);

                        // Walks this web's subwebs and lists. It pops the web pushed just above
                        // when it returns.
                        this.GetFilesInWeb();
                    }
                    else if (selectedItemRb.Type == SPItemType.LIST)
                    {
                        /* 2.list */
                        TypeAndPID tapWeb = selectedItem.GetParentWeb();
                        var webOfLi = this.DbAccess.GetWeb(tapWeb.Pid);
                        this.CreateWebFolder(webOfLi);
                        this._webs.Push(webOfLi);
                        ArcList list = this.DbAccess.GetList(webOfLi.Id, selectedItemRb.Pid);
                        // Assigning the list loads its folder data. GetFilesInList needs that data
                        // to build paths.
                        this._CurrentList = list;
                        var listFolder = this.GetListRootFolderPath(this._CurrentList, false);
                        this.CreateListFolder(listFolder);
                        this.GetFilesInList();
                    }
                    else if (selectedItemRb.Type == SPItemType.FOLDER || selectedItemRb.Type == SPItemType.FILE || selectedItemRb.Type == SPItemType.ATTACHMENT)
                    {
                        /* 3.file */
						TypeAndPID tapWeb = selectedItem.GetParentWeb();
                        var webOfFi = this.DbAccess.GetWeb(tapWeb.Pid);
                        this.CreateWebFolder(webOfFi);
                        this._webs.Push(webOfFi);
                        TypeAndPID tapList = selectedItem.GetParentList();
                        var list = this.DbAccess.GetList(webOfFi.Id, tapList.Pid);
                        this._CurrentList = list;
                        GetFileInItem(selectedItemRb.Pid);
                    }
                }
                // Collection is complete at this point. Every entry below is already deduplicated.
                LogRestoreFiles();
                foreach (CopyFileInfo cfif in this.m_listRestoreFilesFromTo)
                {
                    ProgressManager.Instance.IsJobCanceled();
                    ExceptionHandlerFactory.Instance.IsCanceled();
                    string localToParentFolder = IOEx.GetParentDirectory(cfif.m_To,false);
                    // Records the current target so the catch block can report which file failed.
                    // It is still empty if the failure happens during collection.
                    strCurrentDestFile = cfif.m_To;
                    // The parent directory is created per file because entries can point into
                    // folders that the collection phase did not create.
                    if (!IOEx.DirectoryExist(localToParentFolder, false))
                    {
                        IOEx.CreateDirectory(localToParentFolder, true);
                    }
                    // A missing source only produces a warning and is skipped. It does not set
                    // isHasErrorWhenCopyFile.
                    if (IOEx.FileExist(cfif.m_From,true))
                    {                        
                        LogFactory.LogInstance.WriteInfo(string.Format("Copy file start, {0}", cfif.m_From));
                        long size = IOEx.FileCopy(cfif.m_From, cfif.m_To, false, true, false);
                        // A -1 size marks the run as having a copy error, but the loop continues
                        // with the remaining files.
                        if (-1 == size)
                        {
                            isHasErrorWhenCopyFile = true;
                        }
                        LogFactory.LogInstance.WriteInfo(string.Format("Copy file end, {0}", cfif.m_From));
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteWarning(string.Format("The source file {0} does not exist!!! Skip it!!!", cfif.m_From));
                    }
               
                }
                LogFactory.LogInstance.WriteInfo(string.Format("RestoreFile end"));
                ProgressManager.Instance.RestoreListItems_RestoreListCount(m_RestoreListGuid.Count().ToString());
            }
            catch (Exception ex)
            {
                // Cancellation passes through unchanged. All other exceptions are logged and then
                // rethrown.
                if (ex is OperationCanceledException) throw;
                var activeItem = ExceptionHandlerFactory.Instance.GetActivityLogInfo          
                                                    ( ex,
                                                      strCurrentDestFile,
                                                      ResouceType.FileSystem,
                                                      "");
				ProgressManager.Instance.WriteActivityLog(activeItem);
				LogFactory.LogInstance.WriteException(LogLevel.ERROR, "RestoreFile Error!!!", ex,true,false);
                throw;
            }

        }

        /// <summary>
        /// For a web at "/sites/a" this creates "D:\out\Restore_T1\sites\a".
        /// </summary>
        private void CreateWebFolder(ArcWeb web)
        {
            string webFolder = string.Format("{0}{1}", this.m_LocalDestFolder, web.ServerRelativeUrl);
            webFolder=webFolder.Replace('/', Path.DirectorySeparatorChar);
            IOEx.CreateDirectoryIfNotExist(webFolder, true);
        }

        private void CreateListFolder(string rootFolderServerRelativeUrl )
        {
            string listFolder = string.Format("{0}{1}", this.m_LocalDestFolder, rootFolderServerRelativeUrl);
            if (!IOEx.DirectoryExist(listFolder, false))
            {
                IOEx.CreateDirectory(listFolder, false);
            }
        }

        /// <summary>
        /// Has an effect only when the selected item is a folder. It walks the whole folder tree
        /// from the top but creates directories only from the node whose key equals this item's
        /// FolderId downward.
        /// </summary>
        private void CreateListFolder(ArcList list, ArcListItem listItemInFolder)
        {
            if (listItemInFolder.FileSystemObjectType == (int)SPFileSystemObjectType.Folder)
            {
                string listFoldServerRelativeUrl = this.GetListRootFolderPath(list, false);
                string listRootFolder = string.Format("{0}{1}", this.m_LocalDestFolder, listFoldServerRelativeUrl);
                CreateFolder(listRootFolder, _folderTree.Root.Childrens, false, listItemInFolder.FolderId );
            }
        }

        /// <summary>
        /// Passes isCreate as true, so a directory is created for every folder node in the list.
        /// </summary>
        private void CreateAllFolder(ArcList list)
        {
            TreeNode<ArcListItem, Guid> rootNode = this._folderTree.Root;
            var listFolder = this.GetListRootFolderPath(list, false);
            string listRootFolder = string.Format("{0}{1}", this.m_LocalDestFolder, listFolder);
            CreateFolder(listRootFolder, rootNode.Childrens, true, Guid.Empty );
        }

        /// <summary>
        /// A path is built for every node, whether or not it is created, so nested paths always
        /// follow the full hierarchy. Once a node matches selectGuid, curCreate stays true for its
        /// whole subtree. For example, in a tree A holding B holding C, selecting B skips A and
        /// creates "...\A\B" and "...\A\B\C".
        /// </summary>
        private void CreateFolder( string parentFolder, IEnumerable<TreeNode<ArcListItem,Guid>> children,bool isCreate,Guid selectGuid )
        {
            if (children == null)
                return;
            foreach( var c in children )
            {
                var curCreate = isCreate;
                if( !curCreate )
                {
                    if(c.Key==selectGuid)
                        curCreate=true;
                }
                String curLocalParentFolder = string.Format("{0}{2}{1}", parentFolder,c.Data.DisplayName, Path.DirectorySeparatorChar);
                if (curCreate)
                {
                    if( !IOEx.DirectoryExist(curLocalParentFolder,false))
                        IOEx.CreateDirectory(curLocalParentFolder, true);
                }
                CreateFolder( curLocalParentFolder, c.Childrens, curCreate, selectGuid);
            }
        }

        /// <summary>
        /// Returns the folder, if containSelf is set, followed by its descendants in depth-first
        /// pre-order.
        /// </summary>
        private IEnumerable<ArcListItem> GetAllDescendentFolders(ArcListItem folder, bool containSelf)
        {
            List<ArcListItem> result = new List<ArcListItem>();
            if (containSelf)
                result.Add(folder);
            var node = this._folderTree.GetNode(folder);
            GetAllDescendentFolders(node.Childrens, result);
            return result;
        }

        /// <summary>
        /// Recursive helper that appends each child and then that child's own descendants.
        /// </summary>
        private void GetAllDescendentFolders(IEnumerable<TreeNode<ArcListItem, Guid>> children, List<ArcListItem> result)
        {
            if (children == null)
                return;
            foreach (TreeNode<ArcListItem, Guid> c in children)
            {
                result.Add(c.Data);
                GetAllDescendentFolders(c.Childrens, result);
            }
        }
        /// <summary>
        /// Get all list under this web
        /// </summary>
        private void GetFilesInWeb()
        {
            // Each subweb is pushed before the recursive call, and that call pops it at its end.
            // So _currentWeb is this web again when the lists below are read.
            var subWebs = this.DbAccess.GetSubWebs(this._currentWeb.PID);
            foreach (ArcWeb subWeb in subWebs)
            {
                this._webs.Push(subWeb);
                this.GetFilesInWeb();
            }
            // 递归所有list
            var subLists = this.DbAccess.GetSubLists(this._currentWeb.Id);
            foreach (ArcList list in subLists)
            {
                this._CurrentList = list;
                this.GetFilesInList();
            }
            // Balances the push made by the caller, which is RestoreFile for a selected web or the
            // parent level of this recursion.
            this._webs.Pop();
        }
        /// <summary>
        /// Get files in the list
        /// </summary>
        private void GetFilesInList()
        {            
            this.CreateAllFolder(this._CurrentList);
            Guid listId = this._CurrentList.Id;
            var listItems = this.DbAccess.GetListItems(this._CurrentList.Id);
            Dictionary<int, ArcListItem> listItemsDic = listItems.Dic_ConvertToDictionary(m => m.Id, null);
            var arcFiles = this.DbAccess.GetListItemFiles(listId);
            var arcFilesDic = arcFiles.Dic_ConvertToDictionaryList(m => m.ListItemId, null );
            var arcFileDisk = this.DbAccess.GetAllListItemFileDisks(listId);
            // Disk records are keyed by list item id and then by record id. Key 0 holds the
            // current version, as GetFileSource reads it.
            var arcFileDiskDic = arcFileDisk.Dic_ConvertToDictionaryDic(m => m.ListItemId, m => m.Id, null);

            var folderSet = new HashSet<string>();
            foreach (var li in listItems)
            {
                if (li.FileSystemObjectType == (int)SPFileSystemObjectType.File)
                {
                    List<ArcFile> lstOfThisFi;
                    if (arcFilesDic.TryGetValue(li.Id, out lstOfThisFi))
                    {
                        foreach (var fi in lstOfThisFi)
                        {
                            AddFileInfo_For_FileWithVersion(listId, fi, li, arcFileDiskDic);
                        }
                    }
                    else
                    {
                        LogFactory.LogInstance.WriteDebug(string.Format("List [{0}] listItem [{1}] has no any files.", listId, li.Id));
                    }
                }
                else
                {
                    // Every item that is not a file is treated as a folder and gets its own
                    // directory.
                    string listLocalParentUrl = this.GetListItemDirUrl(li, false);
                    // A folder "Sub" at the list root becomes "D:\out\Restore_T1\sites\a\Docs\Sub"
                    // once '/' is replaced.
                    string localDir = string.Format("{0}{1}/{2}", this.m_LocalDestFolder, listLocalParentUrl, li.DisplayName);
                    localDir = localDir.Replace('/', Path.DirectorySeparatorChar);
                    if (!folderSet.Contains(localDir))
                    {
                        folderSet.Add(localDir);
                    }
                }
            }
            if (folderSet.Count > 0)
            {
                // A path sorts before any longer path that begins with it, so parent directories
                // come ahead of their children in creation order.
                var orderedFolder = folderSet.OrderBy(m => m);
                foreach (var folder in orderedFolder)
                {
                    IOEx.CreateDirectoryIfNotExist(folder, true);
                }
            }

            // Get attachment
            var attachments = this.DbAccess.GetListItemAttachments(listId);
            var attachmentDisks = this.DbAccess.GetAllAttachmentDisk(listId);
            Dictionary<int, Dictionary<string, ArcListItemAttachmentDisk>> attachmentDisksDic = attachmentDisks.Dic_ConvertToDictionaryDic(m => m.ListItemId, m => m.FileName, null);
            foreach (var attachment in attachments)
            {
                ArcListItem listItem;
                // Here an attachment without a matching list item throws, which aborts the whole
                // restore through RestoreFile's catch block. GetFileInItem only logs the same
                // case.
                if (listItemsDic.TryGetValue(attachment.ListItemId, out listItem))
                {
                    AddFileInfo_For_Attachment(listItem, listId, attachment,attachmentDisksDic);
                }
                else
                {
                    throw new NotSupportedException(string.Format("can't find attchment {0} list item {1}.",attachment.ServerRelativeUrl,attachment.ListItemId));
                }
            }
            if (!this.m_RestoreListGuid.Contains(listId))
            {
                this.m_RestoreListGuid.Add(listId);
            }
        }

        /// <summary>
        /// Handles one selected item. For a folder, it queues the files and attachments of that
        /// folder and of every folder below it, querying the database once per folder. For a file,
        /// it queues that item's files and attachments. Files or attachments whose list item cannot
        /// be found are logged and skipped.
        /// </summary>
        private void GetFileInItem( long listItemid)
        {
            Guid listId = this._CurrentList.Id;
            var li = this.DbAccess.GetListItemsByItemPid(listId, listItemid);
            // Creates directories only for the selected folder's subtree. For a file item this
            // call does nothing.
            this.CreateListFolder(_CurrentList, li);
            if( li.FileSystemObjectType==  (int)SPFileSystemObjectType.Folder )
            {
                var descendentFolders = this.GetAllDescendentFolders(li, true);
                foreach (var subFolder in descendentFolders)
                {
                    var listItemsForFolder = this.DbAccess.GetItemsForFolder(listId, subFolder.FolderId);
                    var listItemsForFolderDic = listItemsForFolder.Dic_ConvertToDictionary(m=>m.Id,null );
                    var arcFilesForFolder = this.DbAccess.GetArcFileByParentListItemId(listId, subFolder.FolderId);
                    var arcFileDiskForFolder = this.DbAccess.GetArcFileDiskByParentListItemId(listId, subFolder.FolderId);
                    var arcFileDiskDicForFolder = arcFileDiskForFolder.Dic_ConvertToDictionaryDic(m => m.ListItemId, m => m.Id, null);
                    foreach (var arcFile in arcFilesForFolder)
                    {
                        ArcListItem itemForFile = null;
                        if (listItemsForFolderDic.TryGetValue(arcFile.ListItemId, out itemForFile))
                        {
                            AddFileInfo_For_FileWithVersion(listId, arcFile, itemForFile, arcFileDiskDicForFolder);
                        }
                        else
                        {
                            LogFactory.LogInstance.WriteError(string.Format("Can't find file [{0}][{1}][{2}]'s list item.", arcFile.Name, arcFile.UniqueId, arcFile.ListItemId));
                        }
                    }
                    var attachmentsForFolder = this.DbAccess.GetListItemAttachmentsByListPidAndParentFolderId(listId, subFolder.FolderId);
                    var attachmentDisksForFolder = this.DbAccess.GetListItemAttachmentDiskByParentFolderId(listId, subFolder.FolderId );
                    var attachmentDisksDicForFolder = attachmentDisksForFolder.Dic_ConvertToDictionaryDic(m => m.ListItemId, m => m.FileName, null);
                    foreach ( var attachment in attachmentsForFolder )
                    {
                        ArcListItem listItemForAttachment;
                        if (listItemsForFolderDic.TryGetValue(attachment.ListItemId, out listItemForAttachment))
                        {
                            AddFileInfo_For_Attachment(listItemForAttachment, listId, attachment, attachmentDisksDicForFolder);
                        }
                        else
                        {
                            LogFactory.LogInstance.WriteError(string.Format("Can't find attachment [{0}][{1}][{2}]'s list item.", attachment.FileName, attachment.ServerRelativeUrl, attachment.ListItemId));
                        }
                    }
                }
            }
            else if (li.FileSystemObjectType == (int)SPFileSystemObjectType.File)
            {
                var arcFiles = this.DbAccess.GetArcFileByListPidAndListItemId(listId, li.Id);
                var arcFileDiskForFile = this.DbAccess.GetArcFileDiskByListItemId(listId, li.Id);
                var arcFileDiskDicForFile = arcFileDiskForFile.Dic_ConvertToDictionaryDic(m => m.ListItemId, m => m.Id, null );
                foreach (var arcFile in arcFiles)
                {
                    AddFileInfo_For_FileWithVersion(listId, arcFile, li, arcFileDiskDicForFile);
                }
                // Get attachments
                var attachments = this.DbAccess.GetListItemAttachmentsByListPidAndListItemId(listId, li.Id);
                var attachmentDisks = this.DbAccess.GetListItemAttachmentDisk(listId, li.Id);
                var attachmentDisksDic = attachmentDisks.Dic_ConvertToDictionaryDic(m => m.ListItemId, m => m.FileName, null);
                foreach (var attachment in attachments)
                {
                    AddFileInfo_For_Attachment(li, listId, attachment, attachmentDisksDic);
                }
            }
            // The list is recorded even if the item was neither a folder nor a file and nothing
            // was queued.
            if (!this.m_RestoreListGuid.Contains(listId))
            {
                this.m_RestoreListGuid.Add(listId);
            }
        }

        /// <summary>
        /// Returns the stored versions of one list item. If the item has no disk records, every
        /// version is returned. If it has disk records, only versions with a non-deleted record
        /// under the version's ID are kept. For example, versions with IDs 512 and 1024, where only
        /// 512 has a live record, give just 512.
        /// </summary>
        private IEnumerable<ArcFileVersion> GetFileVersions(Guid listId, int listItemId, Dictionary<int, Dictionary<int, ArcListItemFileDisk>> fileDiskDic )
        {
            Dictionary< int, List<ArcFileVersion> > fileVersions;
            // The first call for a list loads every version in that list in one query and groups
            // them by list item id.
            if (!this._fileVersionCache.TryGetValue(listId, out fileVersions))
            {
                fileVersions = new Dictionary<int, List<ArcFileVersion>>();
                var allVers = this.DbAccess.GetFileVersionsOfList(listId);               
                foreach (var v in allVers)
                {
                    List<ArcFileVersion> lstF;
                    if (!fileVersions.TryGetValue(v.ListItemId, out lstF))
                    {
                        lstF = new List<ArcFileVersion>(8);
                        fileVersions.Add(v.ListItemId, lstF);
                    }
                    lstF.Add(v);
                }
                this._fileVersionCache.Add(listId, fileVersions);
            }
            List<ArcFileVersion> fileV;
            // An item with no stored versions gives an empty list, so only the current version
            // gets queued for it.
            if (!fileVersions.TryGetValue(listItemId, out fileV))
            {
                return new List<ArcFileVersion>(0);
            }
            else
            {
                Dictionary<int, ArcListItemFileDisk> fileDiskTmp;
                fileDiskDic.TryGetValue(listItemId, out fileDiskTmp);
                if (fileDiskTmp == null)
                    return fileV;
                return fileV.Where(v =>
                {
                    ArcListItemFileDisk fileDiskVersion;
                    return fileDiskTmp.TryGetValue(v.ID, out fileDiskVersion) && !fileDiskVersion.IsDeleted;
                }).ToList();
            }
        }

        /// <summary>
        /// Items with no parent folder, or with a parent not in _listItemFolders, resolve to the
        /// list root. With isGetSourcePath the folder's server URL is returned. Otherwise the path
        /// is the list's destination root plus the chain of folder names from
        /// GetListItemDesFolderUrl.
        /// </summary>
        protected string GetListItemDirUrl(ArcListItem listItemInDb, bool isGetSourcePath  )
        {
            if (listItemInDb.ParentFolderId == Guid.Empty)
                return GetListRootFolderPath(this._CurrentList,isGetSourcePath);
            ArcListItemFolder folder;
            if (!this._listItemFolders.TryGetValue(listItemInDb.ParentFolderId, out folder))
            {
                return GetListRootFolderPath(this._CurrentList,isGetSourcePath);;
            }
            else if (isGetSourcePath)
                return string.Format(folder.ServerRelativeUrl);
            else
            {
                var listFolder = this.GetListRootFolderPath(this._CurrentList, isGetSourcePath);
                return string.Format("{0}/{1}", listFolder, GetListItemDesFolderUrl(folder));
            }
        }

        /// <summary>
        /// Follows ParentFolderId upward until a parent is not in the map, and joins the names from
        /// the top down. Folder B inside A, where A's parent is not in the map, gives "A/B".
        /// </summary>
        protected string GetListItemDesFolderUrl(ArcListItemFolder folder)
        {
            ArcListItemFolder parentFolder;
            if (!this._listItemFolders.TryGetValue(folder.ParentFolderId, out parentFolder))
            {
                return folder.Name;
            }
            else
                return string.Format("{0}/{1}", GetListItemDesFolderUrl(parentFolder), folder.Name);
        }
        /// <summary>
        /// The item's directory path with the item's FileName appended.
        /// </summary>
        protected string GetListItemFileUrl(ArcListItem listItemInDb, bool isGetSourcePath)
        {
            string listItemFolderUrl = this.GetListItemDirUrl(listItemInDb, isGetSourcePath);
            return string.Format("{0}/{1}", listItemFolderUrl, listItemInDb.FileName);
        }

        /// <summary>
        /// Builds a copy entry for each stored version plus the current one, then queues only those
        /// the version option asks for. For example, history labels "1.0", "1.1" and "2.0" with
        /// current label "2.1": All queues four entries, Latest queues the 2.1 entry, and
        /// LatestMajor queues the 2.0 entry.
        /// </summary>
        private void AddFileInfo_For_FileWithVersion(Guid listId, ArcFile arcFile, ArcListItem arcListItem, Dictionary<int, Dictionary<int, ArcListItemFileDisk>> fileDiskDic)
        {
            Dictionary<int, ArcListItemFileDisk> fileDiskTmp;
            ArcListItemFileDisk fileDisk;
            // If the current version's disk record (key 0) is marked deleted, nothing is queued
            // for the file, not even older versions.
            if (fileDiskDic.TryGetValue(arcListItem.Id, out fileDiskTmp) && fileDiskTmp.TryGetValue(0, out fileDisk))
            {
                if (fileDisk.IsDeleted)
                    return;
            }
            var allVersionCopyInfos = new List<CopyFileInfo>();
            var latestVersionCopyInfos = new List<CopyFileInfo>();
            var latestMajorVersionCopyInfos = new List<CopyFileInfo>();
            var infoInDiskWithVersion = new SortedDictionary<double, CopyFileInfo>();
            var allVersions = new List<double>();
            CopyFileInfo cfif = null;
            double lastestMajorVersion = -1;
            double tmpVersion = -1;
            string fileDestDir;
            string fileSourceDir;
            // A folder-type item uses its own file URL as the directory, which places its files
            // inside a directory named after the item.
            if (arcListItem.FileSystemObjectType == (int)SPFileSystemObjectType.Folder)
            {
                fileDestDir = GetListItemFileUrl(arcListItem, false);
                fileSourceDir = GetListItemFileUrl(arcListItem, true);
            }
            else
            {
                fileDestDir = GetListItemDirUrl(arcListItem, false);
                fileSourceDir = GetListItemDirUrl(arcListItem, true);
            }

            // Get CopyFileInfos with all versions
            var fileVersions = this.GetFileVersions(listId, arcListItem.Id, fileDiskDic);
            foreach (var fileVer in fileVersions)
            {
                var fileName = arcFile.Name;
                var fileVersion = fileVer.VersionLabel;
                var fileSourceFromDisk = this.GetFileSource(fileVer, arcListItem, fileDiskDic);
                // With no disk record, the source is rebuilt from the server path and the
                // versioned file name. With a record, the stored LocalPath under the session is
                // used.
                if (fileSourceFromDisk == null)
                    cfif = GetCopyFileInfo(fileSourceDir, fileDestDir, fileName, fileVersion, false);
                else
                {
                    cfif = GetCopyFileInfo(fileSourceFromDisk, fileDestDir, fileName, fileVersion, true);
                }
                allVersionCopyInfos.Add(cfif);
                tmpVersion = XmlConvert.ToDouble(fileVersion);
                allVersions.Add(tmpVersion);
                // The indexer overwrites on a repeated version number, so the latest entry for
                // that number wins.
                infoInDiskWithVersion[tmpVersion] = cfif;
            }

            // Get CopyFileInfo with the top version      
            var fileName2 = arcFile.Name;
            var fileVersion2 = arcFile.UIVersionLabel;
            // Passing null selects disk key 0, which is the current version's record.
            var fileSourceFromDisk2 = this.GetFileSource(null, arcListItem, fileDiskDic);
            if ( string.IsNullOrEmpty(fileSourceFromDisk2) )
                cfif = GetCopyFileInfo(fileSourceDir, fileDestDir, fileName2, fileVersion2, false);
            else
                cfif = GetCopyFileInfo(fileSourceFromDisk2, fileDestDir, fileName2, fileVersion2, true);
            allVersionCopyInfos.Add(cfif);
            latestVersionCopyInfos.Add(cfif);
            tmpVersion = XmlConvert.ToDouble(fileVersion2);
            allVersions.Add(tmpVersion);
            infoInDiskWithVersion[tmpVersion] = cfif;
            // Sorting is not needed by GetLatestMajorVersion, which scans every value anyway.
            allVersions.Sort();
            // Get CopyFileInfo with latest major version
            lastestMajorVersion = GetLatestMajorVersion(allVersions);
            if (lastestMajorVersion != -1)
            {
                // This key always exists, because the result is one of the values in allVersions,
                // and each of those was also written into infoInDiskWithVersion. For example, 2.0
                // is cast to 2 and back to 2.0.
                CopyFileInfo latestMajorVersionCopyInfo = infoInDiskWithVersion[lastestMajorVersion];
                latestMajorVersionCopyInfos.Add(latestMajorVersionCopyInfo);
            }
            // Check version option from UI
            if (this.m_RestoreOption.VersionOption == RestoreVersionOption.All)
            {
                foreach (CopyFileInfo onecifi in allVersionCopyInfos)
                {
                    AddToRestoreFilesList(onecifi);
                }
            }
            else if (this.m_RestoreOption.VersionOption == RestoreVersionOption.Latest)
            {
                foreach (CopyFileInfo onecifi in latestVersionCopyInfos)
                {
                    AddToRestoreFilesList(onecifi);
                }
            }
            else if (this.m_RestoreOption.VersionOption == RestoreVersionOption.LatestMajor)
            {
                foreach (CopyFileInfo onecifi in latestMajorVersionCopyInfos)
                {
                    AddToRestoreFilesList(onecifi);
                }
            }
        }
        /// <summary>
        /// Returns the stored LocalPath for a given version of an item, or null if there is no
        /// record. A null version looks up key 0, the current version.
        /// </summary>
        private string GetFileSource( ArcFileVersion fileVersion, ArcListItem arcListItem,  Dictionary<int, Dictionary<int, ArcListItemFileDisk>> fileDiskDic)
        {
            int listItemId = arcListItem.Id;
            int fileVersionId = fileVersion== null ? 0 : fileVersion.ID;
            Dictionary<int, ArcListItemFileDisk> fileDiskTmp;
            ArcListItemFileDisk fileDisk;
            if (fileDiskDic.TryGetValue(listItemId, out fileDiskTmp) && fileDiskTmp.TryGetValue(fileVersionId, out fileDisk))
            {
                return fileDisk.LocalPath;
            }
            else
                return null;
        }

        /// <summary>
        /// The destination name always has the version label inserted. For "Report.docx", label
        /// "2.1" and a destination dir ending "\Docs/Sub", m_To becomes
        /// "...\Docs\Sub\Report_2.1.docx". If sourceFileDir is null or empty, m_From is left null.
        /// </summary>
        private CopyFileInfo GetCopyFileInfo(string sourceFileDir, string fileDestDir, string fileName, string fileVersion, bool localPathInDb)
        {
            CopyFileInfo cfif = new CopyFileInfo();
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
            string fileExtension = Path.GetExtension(fileName);
            if (!string.IsNullOrEmpty(sourceFileDir))
            {
                if (localPathInDb)
                    cfif.m_From = IOEx.PathCombine(this.m_LocalSession, sourceFileDir);
                else
                {
                    cfif.m_From = string.Format("{0}{1}/{2}_{3}{4}", this.m_LocalSession, sourceFileDir, fileNameWithoutExtension, fileVersion, fileExtension);
                    cfif.m_From = cfif.m_From.Replace('/', Path.DirectorySeparatorChar);
                }
            }
            cfif.m_To = string.Format("{0}{1}/{2}_{3}{4}", this.m_LocalDestFolder, fileDestDir, fileNameWithoutExtension, fileVersion, fileExtension);
            cfif.m_To = cfif.m_To.Replace('/', Path.DirectorySeparatorChar);
            return cfif;
        }

        /// <summary>
        /// Returns the largest value with no fractional part, or -1 if there is none. The input
        /// [1.0, 1.5, 2.0, 2.3] gives 2, and [0.1, 0.2] gives -1.
        /// </summary>
        private double GetLatestMajorVersion(List<double> listAllVersions)
        {
            double result = -1;
            int tmpVersion = 0;
            for (int i = 0; i < listAllVersions.Count; i++)
            {
                double curDoubleVersion = listAllVersions[i];
                tmpVersion = (int)curDoubleVersion;
                if ( ( curDoubleVersion-tmpVersion )== 0 && tmpVersion>result)
                {
                    result=tmpVersion;
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up the attachment's disk record by list item id and then by file name. It returns
        /// that record's LocalPath, or null if there is no record.
        /// </summary>
        private string GetAttachmentSourceDest( int listItemId,  string fileName,  Dictionary<int, Dictionary<string, ArcListItemAttachmentDisk>> attachmentDiskDic )
        {
            Dictionary<string, ArcListItemAttachmentDisk> attachmentInfo;
            ArcListItemAttachmentDisk attachment;
            if (attachmentDiskDic.TryGetValue(listItemId, out attachmentInfo) && attachmentInfo.TryGetValue(fileName, out attachment))
            {
                return attachment.LocalPath;
            }
            else
                return null;
        }
        /// <summary>
        /// Attachments go into a "&lt;DisplayName&gt;_attachment" directory beside the item. An
        /// item "Task 1" at the root of a "Tasks" list gives ".../Tasks/Task
        /// 1_attachment/spec.pdf". The source is the stored LocalPath when there is one, and
        /// otherwise the attachment's server URL under the session.
        /// </summary>
        private void AddFileInfo_For_Attachment(ArcListItem listItem, Guid listId, ArcAttachment attachment, Dictionary<int, Dictionary<string, ArcListItemAttachmentDisk>> attachmentDiskDic)
        {
            CopyFileInfo cfif = new CopyFileInfo();
            string fileParentDir = this.GetListItemDirUrl(listItem, false);
            fileParentDir = string.Format("{0}/{1}_attachment", fileParentDir, listItem.DisplayName);
            string fileDest = string.Format("{0}/{1}", fileParentDir, attachment.FileName);
            string fileftpSource = attachment.ServerRelativeUrl;
            int last = fileftpSource.LastIndexOf('/');
            string sourceFileDir = GetAttachmentSourceDest(attachment.ListItemId, attachment.FileName, attachmentDiskDic);
            if (string.IsNullOrEmpty(sourceFileDir))
            {
                cfif.m_From = string.Format("{0}{1}", this.m_LocalSession, fileftpSource);
                cfif.m_From = cfif.m_From.Replace('/', Path.DirectorySeparatorChar);
            }
            else
            {
                cfif.m_From= IOEx.PathCombine( this.m_LocalSession, sourceFileDir);
            }            
            cfif.m_To = string.Format("{0}{1}", this.m_LocalDestFolder, fileDest);
            cfif.m_To = cfif.m_To.Replace('/', Path.DirectorySeparatorChar);
            AddToRestoreFilesList(cfif);
        }

        /// <summary>
        /// For each item returned, it takes the parent directory of fileFullPath, drops that
        /// directory's last segment, and appends the item's display name and the attachment name.
        /// So "...\Attachments\7\a.txt" becomes "...\Attachments\Task\a.txt", and the last item
        /// returned wins.
        /// </summary>
        private string ChangePathFromItemIdToItemDisplayName(Guid listId, string fileFullPath, ArcAttachment attachment)
        {
            string newFileFullPath = fileFullPath;
            var items = this.DbAccess.GetListItemsByListPidAndItemId(listId, attachment.ListItemId);
            foreach (var item in items)
            {
                string listItemDisplayName = item.DisplayName;
                string attachmentFileName = attachment.FileName;
                newFileFullPath = IOEx.GetParentDirectory(fileFullPath,false);
                // Remove ListItemPID
                int lastSlash = newFileFullPath.LastIndexOf(Path.DirectorySeparatorChar);
                newFileFullPath = newFileFullPath.Remove(lastSlash + 1);
                newFileFullPath = string.Format("{0}{1}{3}{2}", newFileFullPath, listItemDisplayName, attachmentFileName, Path.DirectorySeparatorChar);
            }
            return newFileFullPath;
        }

        /// <summary>
        /// Linear scan over all pending entries. It uses ordinal, case-sensitive string equality on
        /// both paths, so entries that differ only in case are both kept.
        /// </summary>
        private void AddToRestoreFilesList(CopyFileInfo copyFileInfo)
        {
            bool found = false;
            foreach (CopyFileInfo onecifi in m_listRestoreFilesFromTo)
            {
                if (onecifi.m_From == copyFileInfo.m_From && onecifi.m_To == copyFileInfo.m_To)
                {
                    found = true;
                }
            }
            if (!found)
            {
                m_listRestoreFilesFromTo.Add(copyFileInfo);
            }
        }
    }
}
#pragma warning restore CS0618
