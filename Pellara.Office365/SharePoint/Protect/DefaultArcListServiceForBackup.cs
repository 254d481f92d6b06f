/*
 * Backs up one list's metadata into the shared DataCache. DoForList records the list and its
 * change token, then loads fields, views, content types and role assignments from the metadata
 * service and adds each set to the cache under that list. LoadListItems hands item loading to the
 * client-data service along with the caller's per-batch callback. It then saves the cache's
 * pending database changes for that list.
 */
namespace Pellara.Office365.SharePoint.Protect
{
    using System;
    using System.Collections.Generic;
    using Model;
    using Network;
    using Network.Utils;
    using Service;
    using Util;
    using Pellara.Office365.Util;
    using Utils;

    internal class DefaultArcListServiceForBackup : IArcListService, IArcListServiceForBackup
    {
 

        public readonly UriEx RootUri;

        public DefaultArcListServiceForBackup(UriEx rootUri)
        {
            ListServiceForMetaData = NetworkServiceFactory.NewArcListServiceForBackupMetadata(rootUri);
            ListServiceForClientData = NetworkServiceFactory.NewArcListServiceForBackupClientdata(rootUri);
            // The same DataCache singleton is used by the web service, so list data lands next to
            // the web data already cached.
            this.DataCache = Utils.DataCache.Instance;
            this.RootUri = rootUri;
        }


        public virtual IArcListServiceForClientData ListServiceForClientData { get; set; }


        public IArcListServiceForMetaData ListServiceForMetaData { get; set; }


        public IDataCache DataCache { get; set; }



        /// <summary>
        /// The list itself and its change token are cached before its fields, views, content types
        /// and role assignments. Each load is followed at once by its save, so an exception leaves
        /// the earlier parts cached.
        /// </summary>
        public virtual void DoForList(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            SaveList(list, parentWeb);
            SaveListChangeToken(list);
            var fields = ListServiceForMetaData.LoadListFields(list);
            SaveFieldToCache(fields, list);
            var views = ListServiceForMetaData.LoadListViews(list);
            SaveViewToCache(views, list);
            var contentTypes = ListServiceForMetaData.LoadContentType(list);
            SaveContentTypeToCache(contentTypes, list);
            var roleAssignment = ListServiceForMetaData.LoadRoleAssignments(list);
            SaveRoleAssignmentToCache(roleAssignment, list);
        }

        private void SaveListChangeToken(IArcList list)
        {
            this.DataCache.AddListChangeToken(list);
        }
        public void SaveContentTypeToCache(IEnumerable<IArcContentType> contentTypes, IArcList list)
        {
            this.DataCache.AddListContentTypes(contentTypes, list);
        }

        public void SaveFieldToCache(IEnumerable<IArcField> fields, IArcList list)
        {
            this.DataCache.AddListFields(fields, list);
        }
        public void SaveList(IArcList list, IArcWeb parentWeb)
        {
            this.DataCache.AddArcList(list, parentWeb);
        }
        public void SaveRoleAssignmentToCache(IEnumerable<IArcRoleAssignments> roleAssignments, IArcList list)
        {
            this.DataCache.AddListRoleAssignments(roleAssignments, list);
        }

        public void SaveViewToCache(IEnumerable<IArcView> views, IArcList list)
        {
            this.DataCache.AddListViews(views, list);
        }

        /// <summary>
        /// The callback has the same shape as DoForListItemCollection: a batch of items, web, list,
        /// select type, start index and count in, and the items to treat as failed out.
        /// </summary>
        public virtual IEnumerable<IArcListItem> LoadListItems(UriEx siteUrl, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType,
            Func<IEnumerable<IArcListItem>, IArcWeb, IArcList, SelectType, int, int, IEnumerable<IArcListItem>> DoForListItems)
        {
            var result = ListServiceForClientData.LoadListItems(siteUrl, parentWeb, parentList, parentListSelectType, DoForListItems);
            Log.LogFactory.LogInstance.WriteProg("Start savechanges for list items");
            // SaveChanges runs only after the client-data service has returned from loading every
            // batch, and it is scoped by the list Id.
            this.DataCache.DbAccess.SaveChanges(parentList.Id,true);
            Log.LogFactory.LogInstance.WriteProg("End savechanges for list items");
            return result;
        }
    }



}
