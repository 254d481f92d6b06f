/*
 * Declares the persistence operations a backup pass calls to store webs, lists, items, files,
 * attachments, metadata, permissions, change tokens and failure records. It uses both database
 * model types (ArcWeb, ArcList, ArcListItem, ArcFile) and source-side interfaces (IArcWeb,
 * IArcList, IArcListItem). The contract itself holds no state and sets no call order.
 */
using System;
using System.Collections.Generic;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.Util;


namespace Pellara.Office365.SharePoint.Db
{
    /// <summary>
    /// List-scoped overloads take a Guid listId. Web-scoped ones take the ArcWeb they belong to.
    /// </summary>
    public interface ISharePointDbAccessForBackup
    {
        void SaveArcWeb(ArcWeb arcWeb);
        void SaveArcContentType(IEnumerable<ArcContentType> newContentTypesInDb, Guid listId);
        void SaveArcWebContentType(IEnumerable<ArcContentType> newContentTypesInDb, ArcWeb web);

        void SaveArcFields(IEnumerable<ArcField> newFieldsForDb, Guid listId);
        void SaveArcViews(IEnumerable<ArcView> newViewsForDb, Guid listId);
        void SaveArcWebFields(IEnumerable<ArcField> newFieldsForDb, ArcWeb web);

        void SaveArcWebAvailableContentType(IEnumerable<ArcContentType> allContentTypeInDb, ArcWeb web);


        void SaveArcFolders(IEnumerable<ArcFolder> newDatasInDb, Guid listId);

        void UpdateWebChangeToken(UriEx site, string changeToken);

        void SaveArcWebFolders(IEnumerable<ArcFolder> allDatasInDb, ArcWeb web);
        void SaveArcWebGroups(IEnumerable<ArcGroup> allDatasInDb, ArcWeb web);

        void SaveArcGroups(IEnumerable<ArcGroup> newGroups, Guid listId);

        void SaveArcUsers(IEnumerable<ArcUser> newDatasInDb, Guid listId);

        void SaveArcWebUsers(IEnumerable<ArcUser> allDatasInDb, ArcWeb web);

        /// <summary>
        /// Records a failed file version, identified by the file's Guid and an int version id,
        /// under its web, list and item.
        /// </summary>
        void SaveOrUpdateListItemFileFailed(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem, Guid fileId, int versionId);

        void SaveWebRoleDefinitions(IEnumerable<ArcWebRoleDefinition> newDatasInDb);

        /// <summary>
        /// Receives both the source items and the items already in the database, so an
        /// implementation can match one set against the other.
        /// </summary>
        void SaveArcListItemSettings(IArcList parentList, IEnumerable<IArcListItem> allListItems, IEnumerable<ArcListItem> listItemsInDb);

        void SaveArcListFields(IEnumerable<ArcField> allDatasInDb, ArcList arclistInDb);

        void SaveArcList(ArcList arcList);

        void SaveArcListContentType(IEnumerable<ArcContentType> allContentTypeInDb, ArcList arclistInDb);

        void SaveArcVersionListItems(IEnumerable<IArcVersionListItem> versionListItems, IArcWeb parentWeb, IArcList parentList, IArcListItem listItem);
        void SaveArcListView(IEnumerable<ArcView> viewsInDb, ArcList arcListInDb);

        /// <summary>
        /// Generic over the stored metadata type, with no constraint, so any element type compiles
        /// against this signature.
        /// </summary>
        void SaveMetadatas<TMetaDataInDb>(IEnumerable<TMetaDataInDb> metaDatas, Guid listId);
        void SaveMetaDatasForClientObject<TMetaDataInDb, TClientObjectInDb>(IEnumerable<TMetaDataInDb> metaDatas, TClientObjectInDb clientObjects);

        void SaveOrUpdateSiteFailed(UriEx site, IArcWeb currentWeb);

        void SaveOrUpdateListFailed(IArcWeb web, IArcList list);
        void SaveOrUpdateListItemFailed(IArcWeb parentWeb, IArcList parentList, IArcListItem listItem);


        void SaveArcContentTypeFieldLinks(ArcContentType contentTypeInDb, List<ArcFieldLink> fieldLinks, Guid listId);


        void SaveArcWebChangeToken(ArcWebChangeToken changeToken);
        void UpdateListItemFolderId(IArcList parentList);

        void DeleteIncompletedItems();
        /// <summary>
        /// isSave defaults to true, so callers that pass only a listId request a save.
        /// </summary>
        void SaveChanges(Guid listId, bool isSave=true);

        /// <summary>
        /// All maps are keyed by int. allFileVersion nests a second int key that maps to an
        /// ArcFileVersion under each outer key.
        /// </summary>
        void SaveArcFiles(IArcWeb parentWeb, IArcList parentList, Dictionary<int, ArcListItem> itemIdToListItem, Dictionary<int, ArcFile> files, Dictionary<int, Dictionary<int, ArcFileVersion>> allFileVersion);
        /// <summary>
        /// Each int key maps to a list, so one key can carry several ArcAttachment entries.
        /// </summary>
        void SaveArcAttachments(IArcList parentList, Dictionary<int, ArcListItem> itemIdToListItem, Dictionary<int, List<ArcAttachment>> attachments);
    }
}
