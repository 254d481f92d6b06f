/*
 * Writes SharePoint web and list metadata through DbAccess and uses the per-type caches so each
 * shared object is converted and saved only once for the life of an instance. A web or list is
 * added first with AddArcWeb or AddArcList, because later calls look up its cached database model
 * and throw if it is missing. Most Add methods lock the relevant cache, cache and save the unseen
 * objects, copy the database PID back onto the client objects, then save link rows between all
 * given items and their parent. Dispose swaps the static Instance for a fresh one, which drops
 * every cache.
 */
using Pellara.Office365.Exchange.Manager;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Protect.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Protect.Utils
{
    internal class DataCache : IDataCache
    {
        /// <summary>
        /// Shared entry point; Dispose replaces it, so callers reading Instance afterwards get new,
        /// empty caches.
        /// </summary>
        public static IDataCache Instance = new DataCache();
        WebCache _webCache = new WebCache();
        private ListCache _listCache = new ListCache();
        ContentTypeCache _contentTypeCache = new ContentTypeCache();
        FieldCache _fieldCache = new FieldCache();
        FolderCache _folderCache = new FolderCache();
        GroupCache _groupCache = new GroupCache();
        WebRoleDefinitionCache _webRoleDefinitionCache = new WebRoleDefinitionCache();
        UserCache _userCache = new UserCache();
        ViewCache _viewCache = new ViewCache();

        /// <summary>
        /// Maps each client interface type to its cache so the generic helper can pick one by type;
        /// GetCache depends on these registrations.
        /// </summary>
        Dictionary<Type, object> _cacheDic = new Dictionary<Type, object>();
        IDataConvertToDb DataConvertToDb = new DataConvertToDb();
        private DataCache()
        {
            // Database access is taken at construction; each instance created by Dispose calls
            // GetDbAccess again.
            DbAccess = SharePointDbContextPool.Instance.GetDbAccess();
            _cacheDic.Add(typeof(IArcWeb), _webCache);
            _cacheDic.Add(typeof(IArcList), _listCache);
            _cacheDic.Add(typeof(IArcContentType), _contentTypeCache);
            _cacheDic.Add(typeof(IArcField), _fieldCache);
            _cacheDic.Add(typeof(IArcFolder), _folderCache);
            _cacheDic.Add(typeof(IArcGroup), _groupCache);
            _cacheDic.Add(typeof(IArcUser), _userCache);
            _cacheDic.Add(typeof(IArcWebRoleDefinition), _webRoleDefinitionCache);
            _cacheDic.Add(typeof(IArcView), _viewCache);
            DisposeManager.RegisterInstance(this);
        }

        /// <summary>
        /// Does not release DbAccess; it only replaces the static Instance with a new DataCache,
        /// whose constructor registers itself with DisposeManager again.
        /// </summary>
        public void Dispose()
        {
            Instance = new DataCache();
        }
        public ISharePointDbAccessForBackup DbAccess { get; set; }
        /// <summary>
        /// Only a web not seen before is saved; its PID is read from the database model after
        /// SaveArcWeb, so a repeated web gets no PID assigned here.
        /// </summary>
        public void AddArcWeb(IArcWeb web)
        {
            lock (_webCache.Lock)
            {
                if (_webCache.AddData(web))
                {
                    var webInDb = _webCache.GetDataForDb(web);
                    DbAccess.SaveArcWeb(webInDb);
                    web.PID = webInDb.PID;

                }
            }
        }

        /// <summary>
        /// The as cast yields null when the registered cache has different type arguments, and the
        /// indexer throws KeyNotFoundException for an unregistered type.
        /// </summary>
        CacheBase<T, TInDb, TKey> GetCache<T, TInDb, TKey>(Type type)
        {
            return _cacheDic[type] as CacheBase<T, TInDb, TKey>;
        }
        /// <summary>
        /// Saves metadata objects and links them to a client object (web or list) whose model must
        /// already be cached, otherwise GetDataForDb throws. With metaDataUseCache false every item
        /// is converted and saved on each call; with true only items with uncached keys are saved,
        /// while links are saved for all of them. SetPID copies ids from each saved model back onto
        /// its client object.
        /// </summary>
        void AddClientObjectMetaDatas<TClientObject,
            TClientObjectInDb,
            TKeyOfClientObject,
            TMetaDataObject,
            TMetaDataObjectInDb,

            TKeyOfMetaData>
            (
            IEnumerable<TMetaDataObject> metaDatas,
            TClientObject clientObj,
            Action<TMetaDataObject, TMetaDataObjectInDb> SetPID, Guid listIdForDb,
            bool metaDataUseCache = true
            )
        {
            var clientObjCache = GetCache<TClientObject, TClientObjectInDb, TKeyOfClientObject>(typeof(TClientObject));
            if (!metaDataUseCache)
            {
                // Bypassing the cache, every item is converted; allItems keeps input order so the
                // counter below can pair each item with its own model.
                List<TMetaDataObjectInDb> allItems = new List<TMetaDataObjectInDb>(metaDatas.Count());
                foreach (var item in metaDatas)
                {
                    var dbItem = (TMetaDataObjectInDb)DataConvertToDb.Convert(item);
                    allItems.Add(dbItem);

                }
                DbAccess.SaveMetadatas(allItems, listIdForDb);
                var count = 0;
                // metaDatas is enumerated again, so it must yield the same items in the same order
                // as the first pass; the third item gets allItems[2].
                foreach (var item in metaDatas)
                {
                    SetPID(item, allItems[count++]);
                }
                var clientObjInDb = clientObjCache.GetDataForDb(clientObj);

                DbAccess.SaveMetaDatasForClientObject<TMetaDataObjectInDb, TClientObjectInDb>(allItems, clientObjInDb);
            }
            else
            {
                var metaDataCache = GetCache<TMetaDataObject, TMetaDataObjectInDb, TKeyOfMetaData>(typeof(TMetaDataObject));
                // Holding the cache lock across add, save and PID copy means a second caller with
                // the same keys finds them cached and saves nothing new.
                lock (metaDataCache.Lock)
                {
                    IEnumerable<TMetaDataObjectInDb> newOnes, allOnes;
                    var newItems = metaDataCache.AddDatas(metaDatas, out newOnes, out allOnes);
                    // Requires the client object to be cached already; otherwise this throws
                    // before any save.
                    var clientObjInDb = clientObjCache.GetDataForDb(clientObj);


                    // Only newly cached items are saved; their PIDs are then read from the same
                    // models held in the cache.
                    DbAccess.SaveMetadatas(newOnes, listIdForDb);

                    foreach (var item in newItems)
                    {
                        var itemInDb = metaDataCache.GetDataForDb(item);
                        SetPID(item, itemInDb);
                    }

                    // Links use allOnes, so items cached by earlier calls are still linked to this
                    // client object.
                    DbAccess.SaveMetaDatasForClientObject<TMetaDataObjectInDb, TClientObjectInDb>(allOnes, clientObjInDb);

                }
            }
        }

        /// <summary>
        /// Same flow as the generic helper, but content types also carry field links; they are
        /// saved under ListIdForWeb and linked as the web's available content types.
        /// </summary>
        public void AddWebAvailableContentTypes(IEnumerable<IArcContentType> availableContentTypes, IArcWeb web)
        {
            lock (_contentTypeCache.Lock)
            {
                IEnumerable<ArcContentType> newContentTypeForDb, allContentTypeForDb;
                var newContentTypes = _contentTypeCache.AddDatas(availableContentTypes, out newContentTypeForDb, out allContentTypeForDb);
                var webInDb = _webCache.GetDataForDb(web);

                // PIDs are copied from the cached models only after this save.
                DbAccess.SaveArcContentType(newContentTypeForDb, SharePointDbContextPool.ListIdForWeb);


                foreach (var contentType in newContentTypes)
                {
                    var contentTypeInDb = _contentTypeCache.GetDataForDb(contentType);
                    contentType.PID = contentTypeInDb.PID;
                }
                DbAccess.SaveArcWebAvailableContentType(allContentTypeForDb, webInDb);

                // save its fieldlinks
                foreach (var contentType in newContentTypes)
                {
                    // Field links are saved only for content types new to the cache; a content
                    // type cached earlier keeps the links written at that time.
                    var fieldLinkForDbList = new List<ArcFieldLink>();
                    var contentTypeInDb = _contentTypeCache.GetDataForDb(contentType);
                    foreach (var fieldLink in contentType.FieldLinks)
                    {
                        fieldLinkForDbList.Add(DataConvertToDb.Convert(fieldLink) as ArcFieldLink);
                    }
                    DbAccess.SaveArcContentTypeFieldLinks(contentTypeInDb, fieldLinkForDbList, SharePointDbContextPool.ListIdForWeb);
                }
            }
        }

        /// <summary>
        /// Differs from AddWebAvailableContentTypes only in saving the web link through
        /// SaveArcWebContentType.
        /// </summary>
        public void AddWebContentTypes(IEnumerable<IArcContentType> contentTypes, IArcWeb web)
        {
            lock (_contentTypeCache.Lock)
            {
                IEnumerable<ArcContentType> newContentTypeForDb, allContentTypeForDb;
                var newContentTypes = _contentTypeCache.AddDatas(contentTypes, out newContentTypeForDb, out allContentTypeForDb);
                var webInDb = _webCache.GetDataForDb(web);

                DbAccess.SaveArcContentType(newContentTypeForDb, SharePointDbContextPool.ListIdForWeb);


                foreach (var contentType in newContentTypes)
                {
                    var contentTypeInDb = _contentTypeCache.GetDataForDb(contentType);
                    contentType.PID = contentTypeInDb.PID;
                }
                DbAccess.SaveArcWebContentType(allContentTypeForDb, webInDb);

                // save its fieldlinks
                foreach (var contentType in newContentTypes)
                {
                    var fieldLinkForDbList = new List<ArcFieldLink>();
                    var contentTypeInDb = _contentTypeCache.GetDataForDb(contentType);
                    foreach (var fieldLink in contentType.FieldLinks)
                    {
                        fieldLinkForDbList.Add(DataConvertToDb.Convert(fieldLink) as ArcFieldLink);
                    }
                    DbAccess.SaveArcContentTypeFieldLinks(contentTypeInDb, fieldLinkForDbList, SharePointDbContextPool.ListIdForWeb);
                }
            }
        }

        /// <summary>
        /// Copies the database PID onto the client content type, the same assignment the content
        /// type loops make inline.
        /// </summary>
        private void SetIArcContentType(IArcContentType icontentType, ArcContentType contentTypeInDb)
        {
            icontentType.PID = contentTypeInDb.PID;
        }



        /// <summary>
        /// Passes metaDataUseCache false, so web fields are converted and saved on every call
        /// rather than deduplicated by id.
        /// </summary>
        public void AddWebFields(IEnumerable<IArcField> fields, IArcWeb web)
        {
            AddClientObjectMetaDatas<IArcWeb, DbModel.ArcWeb, Guid, IArcField, DbModel.ArcField, Guid>
                    (
            fields, web,
            SetIArcFieldPID,
            SharePointDbContextPool.ListIdForWeb,
                    false);
        }

        static void SetIArcFolderPID(IArcFolder iArcFolder, ArcFolder arcFolder)
        {
            iArcFolder.PID = arcFolder.PID;
        }
        /// <summary>
        /// Uses the folder cache keyed by UniqueId, so a folder already cached for any web is not
        /// saved again but is still linked to this web.
        /// </summary>
        public void AddWebFolders(IEnumerable<IArcFolder> folders, IArcWeb web)
        {
            AddClientObjectMetaDatas<IArcWeb, DbModel.ArcWeb, Guid, IArcFolder, DbModel.ArcFolder, Guid>
                       (
            folders, web,
            SetIArcFolderPID,
            SharePointDbContextPool.ListIdForWeb
               );
        }
        /// <summary>
        /// The callback does nothing, so no PID is copied back onto the group objects.
        /// </summary>
        public void AddWebGroups(IEnumerable<IArcGroup> groups, IArcWeb web)
        {
            AddClientObjectMetaDatas<IArcWeb, DbModel.ArcWeb, Guid, IArcGroup, DbModel.ArcGroup, int>
                                 (
            groups, web,
            (iArcGroup, arcGroup) =>
            {
            },
            SharePointDbContextPool.ListIdForWeb
                                    );
        }

        public void AddWebRoleAssignments(IEnumerable<IArcRoleAssignments> roleAssignments, IArcWeb web)
        {
        }

        /// <summary>
        /// Only definitions new to the cache are saved; the web lookup throws if AddArcWeb was not
        /// called for this web first.
        /// </summary>
        public void AddWebRoleDefinitions(IEnumerable<IArcWebRoleDefinition> roleDefinitions, IArcWeb web)
        {
            lock (_webRoleDefinitionCache.Lock)
            {
                IEnumerable<ArcWebRoleDefinition> newRoleDefinitionForDb, allRoleDefinitionForDb;
                var newRoleDefinitions = _webRoleDefinitionCache.AddDatas(roleDefinitions, out newRoleDefinitionForDb, out allRoleDefinitionForDb);
                var webInDb = _webCache.GetDataForDb(web);

                DbAccess.SaveWebRoleDefinitions(newRoleDefinitionForDb);
            }
        }

        /// <summary>
        /// As with groups, the empty callback copies no PID onto the user objects.
        /// </summary>
        public void AddWebUsers(IEnumerable<IArcUser> users, IArcWeb web)
        {
            AddClientObjectMetaDatas<IArcWeb, DbModel.ArcWeb, Guid, IArcUser, DbModel.ArcUser, int>
                                     (
               users, web,
               (iArcUser, arcUser) =>
               {

               },
               SharePointDbContextPool.ListIdForWeb
                                        );
        }

        static void SetIArcFieldPID(IArcField iArcField, ArcField arcField)
        {
            iArcField.PID = arcField.PID;
        }


        /// <summary>
        /// Unlike views, list fields bypass the cache and are saved with the list's own id instead
        /// of ListIdForWeb.
        /// </summary>
        public void AddListFields(IEnumerable<IArcField> fields, IArcList list)
        {
            AddClientObjectMetaDatas<IArcList, DbModel.ArcList, Guid, IArcField, DbModel.ArcField, Guid>
                    (
            fields, list,
            SetIArcFieldPID,
            list.Id,
            false);
        }

        /// <summary>
        /// The parent's PID, set by AddArcWeb, is copied into the list model before saving, so the
        /// parent web should be added first.
        /// </summary>
        public void AddArcList(IArcList list, IArcWeb parentWeb)
        {
            lock (_listCache.Lock)
            {
                if (_listCache.AddData(list))
                {
                    var listDb = _listCache.GetDataForDb(list);
                    listDb.ParentWebPId = parentWeb.PID;
                    DbAccess.SaveArcList(_listCache.GetDataForDb(list));
                    list.PID = listDb.PID;
                }
            }
        }

        public void AddListContentTypes(IEnumerable<IArcContentType> contentTypes, IArcList list)
        {
            lock (_contentTypeCache.Lock)
            {
                IEnumerable<ArcContentType> newContentTypeForDb, allContentTypeForDb;
                var newContentTypes = _contentTypeCache.AddDatas(contentTypes, out newContentTypeForDb, out allContentTypeForDb);
                var listInDb = _listCache.GetDataForDb(list);

                // The content type cache is shared with web content types, keyed by ContentTypeId,
                // so an id already cached from a web is not saved again for this list, only
                // linked.
                DbAccess.SaveArcContentType(newContentTypeForDb, list.Id);


                foreach (var contentType in newContentTypes)
                {
                    var contentTypeInDb = _contentTypeCache.GetDataForDb(contentType);
                    contentType.PID = contentTypeInDb.PID;
                }
                DbAccess.SaveArcListContentType(allContentTypeForDb, listInDb);

                // save its fieldlinks
                foreach (var contentType in newContentTypes)
                {
                    var fieldLinkForDbList = new List<ArcFieldLink>();
                    var contentTypeInDb = _contentTypeCache.GetDataForDb(contentType);
                    foreach (var fieldLink in contentType.FieldLinks)
                    {
                        fieldLinkForDbList.Add(DataConvertToDb.Convert(fieldLink) as ArcFieldLink);
                    }
                    DbAccess.SaveArcContentTypeFieldLinks(contentTypeInDb, fieldLinkForDbList, list.Id);
                }
            }
        }

        public void AddListRoleAssignments(IEnumerable<IArcRoleAssignments> roleAssignments, IArcList list)
        {
        }


        static void SetIArcViewPID(IArcView iArcView, ArcView arcView)
        {
            iArcView.PID = arcView.PID;
        }
        /// <summary>
        /// Views go through the cache keyed by view id, with the list id passed for saving.
        /// </summary>
        public void AddListViews(IEnumerable<IArcView> views, IArcList list)
        {
            AddClientObjectMetaDatas<IArcList, DbModel.ArcList, Guid, IArcView, DbModel.ArcView, Guid>
                                  (
            views, list,
            SetIArcViewPID,
            list.Id
               );
        }

        /// <summary>
        /// No lock or cache is used, so each call saves a token converted from the web's current
        /// state.
        /// </summary>
        public void AddWebChangeToken(IArcWeb web)
        {
            var arcWebChangeToken = DataConvertToDb.ConvertToWebChangeToken(web);
            DbAccess.SaveArcWebChangeToken(arcWebChangeToken);



        }

        public void AddListChangeToken(IArcList list)
        {

        }
    }
}
