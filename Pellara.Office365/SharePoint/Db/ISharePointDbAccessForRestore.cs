using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db.DbModel.Site;
using Pellara.Office365.SharePoint.DbModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pellara.Office365.SharePoint.Db
{
    /// <summary>
    /// Reads the catalog of a backup session for the restore browser, the restore to SharePoint and the restore to disk.
    /// The catalog is laid out as the change backup writes it:
    /// Site_{siteId} holds the site (ArcSiteInfo, ArcSiteProperties, ArcO365GroupInfo) and its webs (ArcWeb, ArcWebDisk),
    /// Web_{webId}_{siteId} holds the lists of the web (ArcList, ArcListDisk) and its metadata (content types, available content types),
    /// List_{listId}_{siteId} holds the metadata of the list (fields, content types, field links, views) and its items
    /// (ArcListItem, ArcListItemData, ArcListItemFolder, ArcFile, ArcFileVersion, ArcAttachment and the *Disk tables).
    /// A web, list or list item that a later backup found deleted stays in its table and is marked in its *Disk table;
    /// the readers that enumerate leave those out, the readers by key return the row as it is.
    /// A catalog file that is not in the session reads as empty: nothing is created in the session.
    /// </summary>
    public class ISharePointDbAccessForRestore
    {
        private static readonly Regex _siteCatalogName = new Regex(@"^Site_([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})_Catalog\.sqlite$");

        private const string CatalogFileSuffix = "Catalog.sqlite";

        private readonly string _rootFolder;
        private Guid _rootSiteId;
        private bool _isRootSiteKnown;
        private readonly bool _isRootSiteGiven;

        /// <summary>
        /// The catalog of a session whose site is not known yet: the first site catalog in the folder is read
        /// by the members that take no site id.
        /// </summary>
        public ISharePointDbAccessForRestore(string rootFolder)
        {
            _rootFolder = rootFolder;
            // The site is found on the first read of RootSiteId, not here.
            _isRootSiteKnown = false;
            InitPool();
        }

        /// <summary>
        /// The catalog of the site rootSiteId in the session folder rootFolder (Guid.Empty: the legacy catalog Site_0000..._Catalog.sqlite).
        /// </summary>
        public ISharePointDbAccessForRestore(string rootFolder, Guid rootSiteId)
        {
            _rootFolder = rootFolder;
            _rootSiteId = rootSiteId;
            _isRootSiteKnown = true;
            // With a given site, FindSiteOfUrl never searches the other catalogs.
            _isRootSiteGiven = true;
            InitPool();
        }

        /// <summary>
        /// The site whose catalog the members without a site id read.
        /// </summary>
        private Guid RootSiteId
        {
            get
            {
                if (!_isRootSiteKnown)
                {
                    var siteIds = GetRootSiteIds();
                    // The first site in file name order is taken, and Guid.Empty when the folder
                    // has no site catalog. The result is kept, so site catalogs added later do not
                    // change it.
                    _rootSiteId = siteIds.Count > 0 ? new Guid(siteIds[0]) : Guid.Empty;
                    _isRootSiteKnown = true;
                }
                return _rootSiteId;
            }
        }

        #region site

        /// <summary>
        /// The ids of the sites whose catalog the session holds (from the Site_{id}_Catalog.sqlite files).
        /// </summary>
        public List<string> GetRootSiteIds()
        {
            var result = new List<string>();
            // A missing folder gives no site, and RootSiteId then falls back to Guid.Empty.
            if (!IOEx.DirectoryExist(_rootFolder))
            {
                return result;
            }

            // The file pattern only picks candidates; the regex keeps only names whose middle part
            // is a full GUID.
            foreach (var file in IOEx.FindFiles(_rootFolder, @"^Site_.*_Catalog\.sqlite$", false).OrderBy(m => m, StringComparer.OrdinalIgnoreCase))
            {
                var match = _siteCatalogName.Match(Path.GetFileName(file));
                if (match.Success)
                {
                    // Parsing and printing the id gives one lowercase form, so two file names that
                    // differ only in the case of the id count as one site.
                    string siteId = new Guid(match.Groups[1].Value).ToString();
                    if (!result.Contains(siteId))
                    {
                        result.Add(siteId);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The root web of the site: the web of the site url, else the web whose parent is not in the catalog.
        /// </summary>
        public ArcWeb GetRootWebForBrowser(Guid rootSiteId)
        {
            return ReadSite(rootSiteId, c =>
            {
                var webs = QueryWebs(c);
                var site = c.SiteContext.ArcSites.AsNoTracking().FirstOrDefault();
                ArcWeb root = null;
                if (site != null && !string.IsNullOrEmpty(site.Url))
                {
                    // Urls are compared ignoring case and a trailing slash.
                    root = webs.FirstOrDefault(m => IsSameUrl(m.Url, site.Url));
                }
                if (root == null)
                {
                    var webIds = new HashSet<Guid>(webs.Select(m => m.Id));
                    // A web counts as the root when it has no parent or its parent is not among
                    // the webs left, for example a deleted one. The lowest PID wins when several
                    // qualify.
                    root = webs.Where(m => m.ParentWebId == Guid.Empty || !webIds.Contains(m.ParentWebId)).OrderBy(m => m.PID).FirstOrDefault();
                }
                return root;
            }, null);
        }

        public ArcWeb GetRootWebForBrowser()
        {
            return GetRootWebForBrowser(this.RootSiteId);
        }

        public ArcSiteInfo GetArcSiteInfo(string siteUrl)
        {
            return ReadSiteRow(siteUrl, c => c.SiteContext.ArcSites.AsNoTracking().ToList(), m => m.Url);
        }

        public ArcSiteProperties GetArcSiteProperties(string siteUrl)
        {
            return ReadSiteRow(siteUrl, c => c.SiteContext.ArcSiteProps.AsNoTracking().ToList(), m => m.Url);
        }

        /// <summary>
        /// The Office 365 group of the site (a group site has one row), null when the site has none.
        /// </summary>
        public ArcO365GroupInfo GetArcO365GroupInfo(string siteUrl)
        {
            // Only a row with an ObjectId counts as a group.
            return ReadSite(FindSiteOfUrl(siteUrl), c => c.SiteContext.ArcO365Group.AsNoTracking().ToList().FirstOrDefault(m => !string.IsNullOrEmpty(m.ObjectId)), null);
        }

        #endregion

        #region web

        public ArcWeb GetWeb(long webPid)
        {
            // Read by PID; a deleted web is returned as it is.
            var web = ReadSite(this.RootSiteId, c => c.SiteContext.ArcWebs.AsNoTracking().FirstOrDefault(m => m.PID == webPid), null);
            if (web == null)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("Web [{0}] is not in the catalog of site [{1}].", webPid, this.RootSiteId));
            }
            return web;
        }

        /// <summary>
        /// The webs directly under the web webPid.
        /// </summary>
        public IEnumerable<ArcWeb> GetSubWebs(long webPid)
        {
            return ReadSite(this.RootSiteId, c =>
            {
                var webs = QueryWebs(c);
                var parent = webs.FirstOrDefault(m => m.PID == webPid);
                // ParentWebPId 0 means the parent PID was not recorded; the web is then matched by
                // the Guid of the parent. The web itself is never its own child.
                return webs.Where(m => m.PID != webPid && (m.ParentWebPId == webPid || (parent != null && m.ParentWebPId == 0 && m.ParentWebId == parent.Id)))
                    .OrderBy(m => m.PID).ToList();
            }, new List<ArcWeb>());
        }

        public IEnumerable<ArcWeb> GetWebs(long parentWebPid)
        {
            return GetSubWebs(parentWebPid);
        }

        /// <summary>
        /// The lists of the web webId.
        /// </summary>
        public IEnumerable<ArcList> GetSubLists(Guid webId)
        {
            return ReadListsOfWeb(webId, true);
        }

        public IEnumerable<ArcList> GetSubLists(long webPid)
        {
            var web = GetWeb(webPid);
            if (web == null)
            {
                return new List<ArcList>();
            }
            return GetSubLists(web.Id);
        }

        public IEnumerable<ArcList> GetLists(long webPid)
        {
            return GetSubLists(webPid);
        }

        public ArcList GetList(Guid webId, long listPid)
        {
            // Deleted lists are included, so a list marked deleted can still be read by its PID.
            var list = ReadListsOfWeb(webId, false).FirstOrDefault(m => m.PID == listPid);
            if (list == null)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("List [{0}] of web [{1}] is not in the catalog.", listPid, webId));
            }
            return list;
        }

        public ArcList GetList(long webPid, long listPid)
        {
            var web = GetWeb(webPid);
            if (web == null)
            {
                return null;
            }
            return GetList(web.Id, listPid);
        }

        /// <summary>
        /// The content types available in the web, in their order in the web.
        /// </summary>
        public IEnumerable<ArcContentType> GetWebAvailableContentTypesWithOrder(Guid webId)
        {
            // The web has a catalog of its own; otherwise the shared web catalog is read.
            if (CatalogExists(webId, true, false))
            {
                return ReadWeb(webId, c =>
                {
                    var contentTypes = c.WebContext.ArcContentTypes.AsNoTracking().OrderBy(m => m.PID).ToList();
                    var available = c.WebContext.ArcWebAvailableContentTypes.AsNoTracking().Where(m => m.WebId == webId).ToList();
                    // Rows written without this WebId are taken as a whole when none has it, so
                    // the web still gets an order.
                    if (available.Count == 0)
                    {
                        available = c.WebContext.ArcWebAvailableContentTypes.AsNoTracking().ToList();
                    }
                    return OrderContentTypes(contentTypes, available.Select(m => new KeyValuePair<string, int>(m.ContentTypeId, m.OrderN)));
                }, new List<ArcContentType>());
            }

            // a catalog of the tree backup keeps the web metadata of the whole site in one web catalog
            return ReadWeb(SharePointDbContextPool.ListIdForWeb, c =>
            {
                var available = c.WebContext.ArcWebAvailableContentTypes.AsNoTracking().Where(m => m.WebId == webId).ToList();
                var ids = new HashSet<string>(available.Select(m => m.ContentTypeId));
                // In the shared catalog, only content types that the web has among its available
                // ones are kept.
                var contentTypes = c.WebContext.ArcContentTypes.AsNoTracking().OrderBy(m => m.PID).ToList().Where(m => ids.Contains(m.ContentTypeId)).ToList();
                return OrderContentTypes(contentTypes, available.Select(m => new KeyValuePair<string, int>(m.ContentTypeId, m.OrderN)));
            }, new List<ArcContentType>());
        }

        #endregion

        #region list metadata

        public IEnumerable<ArcField> GetListFields(Guid listId)
        {
            return ReadList(listId, c =>
            {
                var fields = c.ListContext.ArcFields.AsNoTracking().OrderBy(m => m.PID).ToList();
                var order = c.ListContext.ArcListFields.AsNoTracking().Where(m => m.ListId == listId).ToList()
                    .Dic_ConvertToDictionary(m => m.FieldId);
                // Fields with no order row go last. ThenBy on the index keeps PID order among
                // equal orders and among those without one.
                return fields.Select((m, i) => new { Field = m, Index = i })
                    .OrderBy(m => order.ContainsKey(m.Field.Id) ? order[m.Field.Id].OrderN : int.MaxValue).ThenBy(m => m.Index)
                    .Select(m => m.Field).ToList();
            }, new List<ArcField>());
        }

        /// <summary>
        /// The content types of the list, in their order in the list.
        /// </summary>
        public IEnumerable<ArcContentType> GetListContentTypesWithOrder(Guid listId)
        {
            return ReadList(listId, c =>
            {
                var contentTypes = c.ListContext.ArcContentTypes.AsNoTracking().OrderBy(m => m.PID).ToList();
                var order = c.ListContext.ArcListContentTypes.AsNoTracking().Where(m => m.ListId == listId).ToList();
                return OrderContentTypes(contentTypes, order.Select(m => new KeyValuePair<string, int>(m.ContentTypeId, m.OrderN)));
            }, new List<ArcContentType>());
        }

        /// <summary>
        /// The field links of the content type contentTypePid of the list, in their order.
        /// </summary>
        public IEnumerable<ArcFieldLink> GetContentTypeFieldLinks(Guid listId, long contentTypePid)
        {
            return ReadList(listId, c =>
            {
                var links = c.ListContext.ArcContentTypeFieldLinks.AsNoTracking().Where(m => m.ContentTypePId == contentTypePid).ToList();
                // The dictionary keyed by Id groups the links; the final OrderBy sets the result
                // order, so it does not rest on the order of the dictionary values.
                return links.OrderBy(m => m.OrderN).Dic_ConvertToDictionary(m => m.Id).Values.Cast<ArcFieldLink>().OrderBy(m => m.OrderN).ToList();
            }, new List<ArcFieldLink>());
        }

        /// <summary>
        /// The views of the list, in their order in the list.
        /// </summary>
        public IEnumerable<ArcView> GetListViewWithOrder(Guid listId)
        {
            return ReadList(listId, c =>
            {
                var views = c.ListContext.ArcViews.AsNoTracking().OrderBy(m => m.PID).ToList();
                var order = c.ListContext.ArcListViews.AsNoTracking().Where(m => m.ListId == listId).ToList()
                    .Dic_ConvertToDictionary(m => m.ViewId);
                // Views without an order row go last, in PID order.
                return views.Select((m, i) => new { View = m, Index = i })
                    .OrderBy(m => order.ContainsKey(m.View.Id) ? order[m.View.Id].OrderN : int.MaxValue).ThenBy(m => m.Index)
                    .Select(m => m.View).ToList();
            }, new List<ArcView>());
        }

        #endregion

        #region list items

        /// <summary>
        /// The items of the list, without the deleted ones.
        /// </summary>
        public IEnumerable<ArcListItem> GetListItems(Guid listId)
        {
            return ReadList(listId, c => QueryListItems(c), new List<ArcListItem>());
        }

        public IEnumerable<ArcListItem> GetListItemsByItemFileSystemObjectType(Guid listId, int fileSystemObjectType)
        {
            // Filtering comes after the deleted items are removed.
            return GetListItems(listId).Where(m => m.FileSystemObjectType == fileSystemObjectType).ToList();
        }

        public IEnumerable<ArcListItem> GetArcListItemByType(Guid listId, int fileSystemObjectType)
        {
            return GetListItemsByItemFileSystemObjectType(listId, fileSystemObjectType);
        }

        public IEnumerable<ArcListItem> GetListItemsWhichIsFile(Guid listId, long listPid, int fileSystemObjectType)
        {
            return GetListItemsByItemFileSystemObjectType(listId, fileSystemObjectType);
        }

        /// <summary>
        /// The list item listItemId (the restore selection keeps the item id), null when the list has none.
        /// </summary>
        public ArcListItem GetListItemsByItemPid(Guid listId, long listItemId)
        {
            // Matched by item Id, not PID; a deleted item is returned as it is.
            var item = ReadList(listId, c => c.ListContext.ArcListItems.AsNoTracking().FirstOrDefault(m => m.Id == listItemId), null);
            if (item == null)
            {
                LogFactory.LogInstance.WriteWarning(string.Format("List item [{0}] of list [{1}] is not in the catalog.", listItemId, listId));
            }
            return item;
        }

        public IEnumerable<ArcListItem> GetListItemsByListPidAndItemId(Guid listId, int listItemId)
        {
            // Deleted items are included, as in every reader by key.
            return ReadList(listId, c => c.ListContext.ArcListItems.AsNoTracking().Where(m => m.Id == listItemId).ToList(), new List<ArcListItem>());
        }

        public IEnumerable<ArcListItem> GetListItemsByListPidAndItelId(Guid listId, long listPid, int listItemId)
        {
            return GetListItemsByListPidAndItemId(listId, listItemId);
        }

        /// <summary>
        /// The items directly in the folder folderId (the UniqueId of the folder; Guid.Empty: the root folder of the list).
        /// </summary>
        public IEnumerable<ArcListItem> GetItemsForFolder(Guid listId, Guid folderId)
        {
            return GetListItems(listId).Where(m => m.ParentFolderId == folderId).ToList();
        }

        /// <summary>
        /// For the restore browser: the items at the root of the list listPid of the web webPid.
        /// </summary>
        public IEnumerable<ArcListItem> GetDirectChildItemsForList(long webPid, long listPid, out int listBaseTemplate)
        {
            return GetDirectChildItemsForList(GetList(webPid, listPid), out listBaseTemplate);
        }

        public IEnumerable<ArcListItem> GetDirectChildItemsForList(long listPid, out int listBaseTemplate)
        {
            return GetDirectChildItemsForList(FindListByPid(listPid), out listBaseTemplate);
        }

        /// <summary>
        /// For the restore browser: the items in the folder whose list item id is folderItemId, in the list listPid of the web webPid.
        /// </summary>
        public IEnumerable<ArcListItem> GetItemsForFolder(long webPid, long listPid, long folderItemId, out int listBaseTemplate)
        {
            return GetItemsForFolder(GetList(webPid, listPid), folderItemId, out listBaseTemplate);
        }

        public IEnumerable<ArcListItem> GetItemsForFolder(long folderItemId, long listPid, out int listBaseTemplate)
        {
            return GetItemsForFolder(FindListByPid(listPid), folderItemId, out listBaseTemplate);
        }

        /// <summary>
        /// The items directly in the folder item folder.
        /// </summary>
        public IEnumerable<ArcListItem> GetArcListItemsInFolderByFileUrl(Guid listId, ArcListItem folder)
        {
            // A folder with a FolderId is matched through ParentFolderId. Otherwise its children
            // are the items whose dir url equals the folder url, ignoring case and a trailing
            // slash.
            if (folder.FolderId != Guid.Empty)
            {
                return GetItemsForFolder(listId, folder.FolderId);
            }

            string folderUrl = GetItemUrl(folder).TrimEnd('/');
            // The folder is left out in case its own dir url matches.
            return GetListItems(listId).Where(m => m.Id != folder.Id && string.Equals(GetItemDirUrl(m).TrimEnd('/'), folderUrl, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        public ArcListItemData GetListItemData(Guid listId, int listItemId)
        {
            return ReadList(listId, c => c.ListContext.ArcListItemDatas.AsNoTracking().FirstOrDefault(m => m.ListItemId == listItemId), null);
        }

        public IEnumerable<ArcListItemFolder> GetArcListItemFolder(Guid listId)
        {
            return ReadList(listId, c =>
            {
                var deleted = QueryDeletedListItemIds(c);
                // Folders of deleted items are left out.
                return c.ListContext.ArcListItemFolders.AsNoTracking().ToList().Where(m => !deleted.Contains(m.ListItemId)).ToList();
            }, new List<ArcListItemFolder>());
        }

        #endregion

        #region files

        /// <summary>
        /// The files of the items of the list, without those of deleted items.
        /// </summary>
        public IEnumerable<ArcFile> GetListItemFiles(Guid listId)
        {
            return ReadList(listId, c =>
            {
                var deleted = QueryDeletedListItemIds(c);
                return c.ListContext.ArcFiles.AsNoTracking().ToList().Where(m => !deleted.Contains(m.ListItemId)).ToList();
            }, new List<ArcFile>());
        }

        public IEnumerable<ArcFile> GetArcFilesByListPid(Guid listId, long listPid)
        {
            return GetListItemFiles(listId);
        }

        public IEnumerable<ArcFile> GetArcFileByListPidAndListItemId(Guid listId, int listItemId)
        {
            // Files of a deleted item are included.
            return ReadList(listId, c => c.ListContext.ArcFiles.AsNoTracking().Where(m => m.ListItemId == listItemId).ToList(), new List<ArcFile>());
        }

        public IEnumerable<ArcFile> GetArcFileByListPidAndListItemId(Guid listId, long listPid, int listItemId)
        {
            return GetArcFileByListPidAndListItemId(listId, listItemId);
        }

        /// <summary>
        /// The files of the items directly in the folder folderId.
        /// </summary>
        public IEnumerable<ArcFile> GetArcFileByParentListItemId(Guid listId, Guid folderId)
        {
            // Only files of live items directly in the folder are returned.
            var itemIds = new HashSet<int>(GetItemsForFolder(listId, folderId).Select(m => m.Id));
            return GetListItemFiles(listId).Where(m => itemIds.Contains(m.ListItemId)).ToList();
        }

        /// <summary>
        /// The earlier versions of the files of the list, without the versions that a later backup found deleted
        /// and without those of deleted items.
        /// </summary>
        public IEnumerable<ArcFileVersion> GetFileVersionsOfList(Guid listId)
        {
            return ReadList(listId, c =>
            {
                var deletedItems = QueryDeletedListItemIds(c);
                // Id 0 is the disk row of the current version, so only deleted earlier versions
                // are left out here. Key example: item 12, version 512 gives "12_512".
                var deletedVersions = new HashSet<string>(c.ListContext.ArcFileDisks.AsNoTracking().Where(m => m.IsDeleted && m.Id != 0).ToList()
                    .Select(m => FileVersionKey(m.ListItemId, m.Id)));
                // A version whose item has no file row is left out.
                var itemsWithFile = new HashSet<int>(c.ListContext.ArcFiles.AsNoTracking().Select(m => m.ListItemId).ToList());
                return c.ListContext.ArcFileVersions.AsNoTracking().ToList()
                    .Where(m => !deletedItems.Contains(m.ListItemId) && itemsWithFile.Contains(m.ListItemId) && !deletedVersions.Contains(FileVersionKey(m.ListItemId, m.ID)))
                    .OrderBy(m => m.ListItemId).ThenBy(m => m.ID).ToList();
            }, new List<ArcFileVersion>());
        }

        /// <summary>
        /// Where the files of the list are stored in the session (Id 0: the current version), with the deleted ones.
        /// </summary>
        public IEnumerable<ArcListItemFileDisk> GetAllListItemFileDisks(Guid listId)
        {
            return ReadList(listId, c => c.ListContext.ArcFileDisks.AsNoTracking().ToList(), new List<ArcListItemFileDisk>());
        }

        public IEnumerable<ArcListItemFileDisk> GetArcFileDiskByListItemId(Guid listId, int listItemId)
        {
            return ReadList(listId, c => c.ListContext.ArcFileDisks.AsNoTracking().Where(m => m.ListItemId == listItemId).ToList(), new List<ArcListItemFileDisk>());
        }

        public IEnumerable<ArcListItemFileDisk> GetArcFileDiskByParentListItemId(Guid listId, Guid folderId)
        {
            var itemIds = new HashSet<int>(GetItemsForFolder(listId, folderId).Select(m => m.Id));
            return GetAllListItemFileDisks(listId).Where(m => itemIds.Contains(m.ListItemId)).ToList();
        }

        #endregion

        #region attachments

        /// <summary>
        /// The attachments of the items of the list, without those a later backup found deleted and without those of deleted items.
        /// </summary>
        public IEnumerable<ArcAttachment> GetListItemAttachments(Guid listId)
        {
            return ReadList(listId, c =>
            {
                var deletedItems = QueryDeletedListItemIds(c);
                // The key is compared case-sensitively, so file names that differ only in case are
                // different attachments.
                var deletedAttachments = new HashSet<string>(c.ListContext.ArcAttachmentDisks.AsNoTracking().Where(m => m.IsDeleted).ToList()
                    .Select(m => AttachmentKey(m.ListItemId, m.FileName)));
                return c.ListContext.ArcAttachments.AsNoTracking().ToList()
                    .Where(m => !deletedItems.Contains(m.ListItemId) && !deletedAttachments.Contains(AttachmentKey(m.ListItemId, m.FileName)))
                    .OrderBy(m => m.ListItemId).ThenBy(m => m.OrderN).ToList();
            }, new List<ArcAttachment>());
        }

        public IEnumerable<ArcAttachment> GetListItemAttachments(Guid listId, long listPid)
        {
            return GetListItemAttachments(listId);
        }

        public IEnumerable<ArcAttachment> GetListItemAttachmentsByListPidAndListItemId(Guid listId, int listItemId)
        {
            return GetListItemAttachments(listId).Where(m => m.ListItemId == listItemId).ToList();
        }

        public IEnumerable<ArcAttachment> GetListItemAttachmentsByListPidAndListItemId(Guid listId, long listPid, int listItemId)
        {
            return GetListItemAttachmentsByListPidAndListItemId(listId, listItemId);
        }

        /// <summary>
        /// The attachments of the items directly in the folder folderId.
        /// </summary>
        public IEnumerable<ArcAttachment> GetListItemAttachmentsByListPidAndParentFolderId(Guid listId, Guid folderId)
        {
            var itemIds = new HashSet<int>(GetItemsForFolder(listId, folderId).Select(m => m.Id));
            return GetListItemAttachments(listId).Where(m => itemIds.Contains(m.ListItemId)).ToList();
        }

        /// <summary>
        /// Where the attachments of the list are stored in the session, with the deleted ones.
        /// </summary>
        public IEnumerable<ArcListItemAttachmentDisk> GetAllAttachmentDisk(Guid listId)
        {
            return ReadList(listId, c => c.ListContext.ArcAttachmentDisks.AsNoTracking().ToList(), new List<ArcListItemAttachmentDisk>());
        }

        public IEnumerable<ArcListItemAttachmentDisk> GetListItemAttachmentDisk(Guid listId, int listItemId)
        {
            return ReadList(listId, c => c.ListContext.ArcAttachmentDisks.AsNoTracking().Where(m => m.ListItemId == listItemId).ToList(), new List<ArcListItemAttachmentDisk>());
        }

        public IEnumerable<ArcListItemAttachmentDisk> GetListItemAttachmentDiskByParentFolderId(Guid listId, Guid folderId)
        {
            var itemIds = new HashSet<int>(GetItemsForFolder(listId, folderId).Select(m => m.Id));
            return GetAllAttachmentDisk(listId).Where(m => itemIds.Contains(m.ListItemId)).ToList();
        }

        #endregion

        #region helpers

        private IEnumerable<ArcListItem> GetDirectChildItemsForList(ArcList list, out int listBaseTemplate)
        {
            if (list == null)
            {
                // 0 is the base template reported when the list is missing.
                listBaseTemplate = 0;
                return new List<ArcListItem>();
            }
            listBaseTemplate = list.BaseTemplate;
            // Guid.Empty selects the items at the root folder of the list.
            return GetItemsForFolder(list.Id, Guid.Empty);
        }

        private IEnumerable<ArcListItem> GetItemsForFolder(ArcList list, long folderItemId, out int listBaseTemplate)
        {
            if (list == null)
            {
                listBaseTemplate = 0;
                return new List<ArcListItem>();
            }
            listBaseTemplate = list.BaseTemplate;
            // The folder is looked up by its item Id, deleted or not.
            var folder = GetListItemsByItemPid(list.Id, folderItemId);
            if (folder == null)
            {
                // The base template is already set even when the folder is missing.
                return new List<ArcListItem>();
            }
            return GetArcListItemsInFolderByFileUrl(list.Id, folder);
        }

        /// <summary>
        /// The list listPid in any web of the site.
        /// </summary>
        private ArcList FindListByPid(long listPid)
        {
            // Webs are searched in catalog order, with deleted lists included; the first web that
            // has the PID wins.
            var webs = ReadSite(this.RootSiteId, c => QueryWebs(c), new List<ArcWeb>());
            foreach (var web in webs)
            {
                var list = ReadListsOfWeb(web.Id, false).FirstOrDefault(m => m.PID == listPid);
                if (list != null)
                {
                    return list;
                }
            }
            LogFactory.LogInstance.WriteWarning(string.Format("List [{0}] is not in the catalog of site [{1}].", listPid, this.RootSiteId));
            return null;
        }

        private static string GetItemUrl(ArcListItem item)
        {
            // Prefers the server-relative url; an item with neither url gets the empty string.
            return item.FileServerRelativeUrl ?? item.FileUrl ?? string.Empty;
        }

        private static string GetItemDirUrl(ArcListItem item)
        {
            return item.DirUrl ?? item.FileDirUrl ?? string.Empty;
        }

        private static string FileVersionKey(int listItemId, int versionId)
        {
            // An int holds no underscore, so the first underscore always ends the item id and no
            // two pairs give the same key.
            return string.Format("{0}_{1}", listItemId, versionId);
        }

        private static string AttachmentKey(int listItemId, string fileName)
        {
            // Example: item 7, file "a.docx" gives "7_a.docx".
            return string.Format("{0}_{1}", listItemId, fileName);
        }

        private static bool IsSameUrl(string url1, string url2)
        {
            if (url1 == null || url2 == null)
            {
                return false;
            }
            // Null never matches, not even two nulls, so rows without a url are not taken as the
            // site.
            return string.Equals(url1.TrimEnd('/'), url2.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Puts the content types in the order given (content type id, order); those not in it follow in catalog order.
        /// </summary>
        private static List<ArcContentType> OrderContentTypes(List<ArcContentType> contentTypes, IEnumerable<KeyValuePair<string, int>> order)
        {
            var orderDic = new Dictionary<string, int>();
            foreach (var kv in order)
            {
                // Null ids are skipped, and the first order seen for an id wins.
                if (kv.Key != null && !orderDic.ContainsKey(kv.Key))
                {
                    orderDic.Add(kv.Key, kv.Value);
                }
            }
            // With no order at all, the catalog order is returned unchanged.
            if (orderDic.Count == 0)
            {
                return contentTypes;
            }
            return contentTypes.Select((m, i) => new { ContentType = m, Index = i })
                .OrderBy(m => m.ContentType.ContentTypeId != null && orderDic.ContainsKey(m.ContentType.ContentTypeId) ? orderDic[m.ContentType.ContentTypeId] : int.MaxValue).ThenBy(m => m.Index)
                .Select(m => m.ContentType).ToList();
        }

        private static List<ArcWeb> QueryWebs(ArcSharePointDbContextBase c)
        {
            var deleted = new HashSet<long>(c.SiteContext.ArcWebDisks.AsNoTracking().Where(m => m.IsDeleted).Select(m => m.PID).ToList());
            return c.SiteContext.ArcWebs.AsNoTracking().ToList().Where(m => !deleted.Contains(m.PID)).ToList();
        }

        private static HashSet<int> QueryDeletedListItemIds(ArcSharePointDbContextBase c)
        {
            return new HashSet<int>(c.ListContext.ArcListItemDisks.AsNoTracking().Where(m => m.IsDeleted).Select(m => m.ListItemId).ToList());
        }

        private static List<ArcListItem> QueryListItems(ArcSharePointDbContextBase c)
        {
            var deleted = QueryDeletedListItemIds(c);
            return c.ListContext.ArcListItems.AsNoTracking().OrderBy(m => m.Id).ToList().Where(m => !deleted.Contains(m.Id)).ToList();
        }

        /// <summary>
        /// The lists of the web: from its own web catalog; a catalog of the tree backup keeps all lists of the site in one web catalog.
        /// </summary>
        private List<ArcList> ReadListsOfWeb(Guid webId, bool withoutDeleted)
        {
            Func<ArcSharePointDbContextBase, List<ArcList>> read = c =>
            {
                var lists = c.WebContext.ArcLists.AsNoTracking().OrderBy(m => m.PID).ToList();
                if (withoutDeleted)
                {
                    // A list counts as deleted when its disk row matches either its PID or its
                    // Guid.
                    var deleted = new HashSet<long>(c.WebContext.ArcListDisks.AsNoTracking().Where(m => m.IsDeleted).Select(m => m.PID).ToList());
                    var deletedIds = new HashSet<Guid>(c.WebContext.ArcListDisks.AsNoTracking().Where(m => m.IsDeleted).Select(m => m.Id).ToList());
                    lists = lists.Where(m => !deleted.Contains(m.PID) && !deletedIds.Contains(m.Id)).ToList();
                }
                return lists;
            };

            // The id ListIdForWeb names the shared catalog itself, so it is never read as a web of
            // its own. Lists of the shared catalog are picked by ParentWebId.
            if (webId != SharePointDbContextPool.ListIdForWeb && CatalogExists(webId, true, false))
            {
                return ReadWeb(webId, read, new List<ArcList>());
            }
            // When neither catalog exists, the result is empty.
            return ReadWeb(SharePointDbContextPool.ListIdForWeb, read, new List<ArcList>()).Where(m => m.ParentWebId == webId).ToList();
        }

        /// <summary>
        /// The row of the site url in a site table (a site catalog holds one site); the row of the site catalog when none has the url.
        /// </summary>
        private T ReadSiteRow<T>(string siteUrl, Func<ArcSharePointDbContextBase, List<T>> read, Func<T, string> getUrl) where T : class
        {
            var rows = ReadSite(FindSiteOfUrl(siteUrl), read, new List<T>());
            // With no row for the url, the first row is returned; with no rows at all, null.
            return rows.FirstOrDefault(m => IsSameUrl(getUrl(m), siteUrl)) ?? rows.FirstOrDefault();
        }

        /// <summary>
        /// The site catalog that holds the site url: the catalog of the site given to the constructor; else the first site
        /// catalog of the session, or another one of the session that has the url.
        /// </summary>
        private Guid FindSiteOfUrl(string siteUrl)
        {
            Guid rootSiteId = this.RootSiteId;
            // A site given to the constructor is never swapped for another. An empty url, or a url
            // found in the root catalog, also keeps the root site.
            if (_isRootSiteGiven || string.IsNullOrEmpty(siteUrl) || HasSiteUrl(rootSiteId, siteUrl))
            {
                return rootSiteId;
            }

            foreach (var siteId in GetRootSiteIds().Select(m => new Guid(m)))
            {
                if (siteId != rootSiteId && HasSiteUrl(siteId, siteUrl))
                {
                    return siteId;
                }
            }
            // When no catalog of the session has the url, the root site is used.
            return rootSiteId;
        }

        private bool HasSiteUrl(Guid siteId, string siteUrl)
        {
            return ReadSite(siteId, c => c.SiteContext.ArcSites.AsNoTracking().ToList(), new List<ArcSiteInfo>()).Any(m => IsSameUrl(m.Url, siteUrl));
        }

        #endregion

        #region catalogs

        private void InitPool()
        {
            // An existing pool is never replaced, even when it is on another folder; OpenCatalog
            // then builds contexts of its own. A missing folder leaves the pool unset.
            if (SharePointDbContextPool.Instance == null && IOEx.DirectoryExist(_rootFolder))
            {
                SharePointDbContextPool.InitPool(_rootFolder);
            }
        }

        private T ReadSite<T>(Guid siteId, Func<ArcSharePointDbContextBase, T> read, T whenNoCatalog)
        {
            return Read(siteId, false, true, read, whenNoCatalog);
        }

        private T ReadWeb<T>(Guid webId, Func<ArcSharePointDbContextBase, T> read, T whenNoCatalog)
        {
            return Read(webId, true, false, read, whenNoCatalog);
        }

        private T ReadList<T>(Guid listId, Func<ArcSharePointDbContextBase, T> read, T whenNoCatalog)
        {
            return Read(listId, false, false, read, whenNoCatalog);
        }

        private T Read<T>(Guid id, bool isWeb, bool isRootSite, Func<ArcSharePointDbContextBase, T> read, T whenNoCatalog)
        {
            // Checked before opening, so a missing catalog is never opened and nothing is created
            // in the session; the caller gets whenNoCatalog.
            if (!CatalogExists(id, isWeb, isRootSite))
            {
                LogFactory.LogInstance.WriteDebug(string.Format("Catalog [{0}] is not in the session [{1}].", GetCatalogFileName(id, isWeb, isRootSite), _rootFolder));
                return whenNoCatalog;
            }

            using (var context = OpenCatalog(id, isWeb, isRootSite))
            {
                return read(context);
            }
        }

        /// <summary>
        /// The catalog through the pool when the pool is on the session folder; else (a job whose pool is on another folder,
        /// such as a backup on its temp catalog) a context of its own on the session folder.
        /// </summary>
        private ArcSharePointDbContextBase OpenCatalog(Guid id, bool isWeb, bool isRootSite)
        {
            var pool = SharePointDbContextPool.Instance;
            // The pool is used only when it is on this session folder; a pool on another folder
            // would open that folder's catalogs under the same ids.
            if (pool != null && IsSameFolder(pool.DbFolder, _rootFolder))
            {
                if (isRootSite)
                {
                    return pool.GetDbContextForSite(id);
                }
                // The pool is shared, so its root site is set again before every web or list
                // catalog is opened; otherwise it could name the catalog of another session's
                // site.
                pool.RootSiteId = this.RootSiteId;
                if (isWeb)
                {
                    return pool.GetDbContextForWeb(id);
                }
                return pool.GetDbContextForList(id);
            }

            // This static value is shared by every context, not only this one; it is set to the
            // site of the catalog before the context is built, for sites the given id and for webs
            // and lists the root site.
            ArcSharePointDbContextBaseInternal.RootSiteId = isRootSite ? id : this.RootSiteId;
            ArcSharePointDbContextBase context;
            if (isRootSite)
            {
                context = new ArcSharePointSiteDbContext(_rootFolder, id);
            }
            else if (isWeb)
            {
                context = new ArcSharePointWebDbContext(_rootFolder, id);
            }
            else
            {
                context = new ArcSharePointListDbContext(_rootFolder, id);
            }
            // The reference is taken here because the caller disposes the context through its
            // using block, as it does for the contexts of the pool.
            context.AddRef();
            return context;
        }

        private bool CatalogExists(Guid id, bool isWeb, bool isRootSite)
        {
            return IOEx.FileExist(IOEx.PathCombine(_rootFolder, GetCatalogFileName(id, isWeb, isRootSite)));
        }

        /// <summary>
        /// The file name of a catalog, as SharePointDbContextPool names it for the site of this session.
        /// </summary>
        private string GetCatalogFileName(Guid id, bool isWeb, bool isRootSite)
        {
            if (isRootSite)
            {
                return string.Format("{0}{1}_{2}", ArcSharePointDbContextBaseInternal.SiteDbPrefix, id, CatalogFileSuffix);
            }

            string prefix = isWeb ? ArcSharePointDbContextBaseInternal.WebDbPrefix : ArcSharePointDbContextBaseInternal.ListDbPrefix;
            // Guid.Empty gives the legacy names without a site id, e.g.
            // {WebDbPrefix}{webId}_Catalog.sqlite; otherwise the root site id follows the web or
            // list id.
            if (this.RootSiteId == Guid.Empty)
            {
                return string.Format("{0}{1}_{2}", prefix, id, CatalogFileSuffix);
            }
            return string.Format("{0}{1}_{2}_{3}", prefix, id, this.RootSiteId, CatalogFileSuffix);
        }

        private static bool IsSameFolder(string folder1, string folder2)
        {
            if (string.IsNullOrEmpty(folder1) || string.IsNullOrEmpty(folder2))
            {
                return false;
            }
            // GetFullPath throws on invalid paths; such folders count as different, so a context
            // of its own is built.
            try
            {
                return string.Equals(NormalizeFolder(folder1), NormalizeFolder(folder2), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string NormalizeFolder(string folder)
        {
            // Combining with "." and resolving gives the full path without trailing separators,
            // e.g. "C:\s\" and "C:\s" compare equal.
            return Path.GetFullPath(IOEx.PathCombine(folder, ".")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        #endregion
    }
}
