/*
 * Backs up a site and its webs' metadata into the shared DataCache. DoForSite loads the site and
 * writes its change token straight through the cache's DbAccess. DoForWeb adds the web and its
 * change token to the cache. It then loads and caches fields, folders, available content types,
 * content types, users, groups, role definitions and role assignments, one kind at a time. Folders
 * come from the client-data service and everything else from the metadata service. Each Load
 * method forwards to one service call and each Save method to one cache call.
 */
namespace Pellara.Office365.SharePoint.Protect
{
    using System.Collections.Generic;
    using Model;
    using Network;
    using Network.Utils;
    using Service;
    using Util;
    using Pellara.Office365.Util;
    using Utils;

    internal class DefaultArcWebServiceForBackup : IArcWebService, IArcWebServiceForBackup
    {
        public readonly UriEx RootUri;

        public DefaultArcWebServiceForBackup(UriEx rootUrl)
        {
            ServiceForClientData = NetworkServiceFactory.NewArcWebServiceForBackupClientdata(rootUrl);
            ServiceForMetaData = NetworkServiceFactory.NewArcWebServiceForBackupMetadata(rootUrl);
            // The same DataCache singleton is used by the list service, so web and list data share
            // one cache and one DbAccess.
            this.DataCache = Utils.DataCache.Instance;
            this.RootUri = rootUrl;
        }

        public IArcWebServiceForClientData ServiceForClientData { get; private set; }

        public IArcWebServiceForMetaData ServiceForMetaData { get; private set; }

        public IDataCache DataCache { get; set; }

        /// <summary>
        /// The change token is taken from the freshly loaded site and stored against the URL passed
        /// in, going straight to DbAccess rather than through a cache Add method.
        /// </summary>
        public virtual void DoForSite(UriEx site)
        {
            var currentSite = ServiceForClientData.LoadSite(site);
            this.DataCache.DbAccess.UpdateWebChangeToken(site, currentSite.ChangeToken);
        }

        /// <summary>
        /// The web is cached before any of its children, and each load is followed at once by its
        /// save. With no exception handling here, a failing load stops the sequence and leaves the
        /// earlier parts in the cache.
        /// </summary>
        public virtual void DoForWeb(IArcWeb web, bool isRootWeb, SelectType selectType)
        {
            SaveWebToCache(web);
            SaveWebChangeToken(web);
            
            var fields = LoadWebFields(web);
            SaveFieldToCache(fields, web);

            var folders = LoadWebFolders(web);
            SaveFolderToCache(folders, web);

            // Available content types and the web's own content types are loaded and cached
            // separately, through different service and cache calls.
            var availableContentTypes = LoadWebAvailableContentTypes(web);
            SaveAvailableContentTypesToCache(availableContentTypes, web);

            var contentTypes = LoadWebContentTypes(web);
            SaveContentTypesToCache(contentTypes, web);

            var users = LoadWebUsers(web);
            SaveUsersToCache(users, web);
            
            var groups = LoadWebGroups(web);
            SaveGroupsToCache(groups, web);

            var roleDefinitions = LoadWebRoleDefinitions(web);
            SaveRoleDefinitionsToCache(roleDefinitions, web);

            var roleAssignments = LoadRoleAssignments(web);
            SaveRoleAssignmentToCache(roleAssignments, web);
        }

        private void SaveWebChangeToken(IArcWeb web)
        {
            this.DataCache.AddWebChangeToken(web);
        }

        public IEnumerable<IArcRoleAssignments> LoadRoleAssignments(IArcWeb web)
        {
            return ServiceForMetaData.LoadRoleAssignments(web);
        }

        public IEnumerable<IArcContentType> LoadWebAvailableContentTypes(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebAvailableContentTypes(web);
        }

        public IEnumerable<IArcContentType> LoadWebContentTypes(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebContentTypes(web);
        }

        public IEnumerable<IArcField> LoadWebFields(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebFields(web);
        }

        public IEnumerable<IArcListTemplate> LoadWebListTemplates(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebListTemplates(web);
        }

        /// <summary>
        /// Folders are the only web data here that comes from the client-data service instead of
        /// the metadata service.
        /// </summary>
        public IEnumerable<IArcFolder> LoadWebFolders(IArcWeb web)
        {
            return ServiceForClientData.LoadWebFolders(web);
        }

        public IEnumerable<IArcGroup> LoadWebGroups(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebGroups(web);
        }

        public IEnumerable<IArcWebRoleDefinition> LoadWebRoleDefinitions(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebRoleDefinitions(web);
        }

        public IEnumerable<IArcUser> LoadWebUsers(IArcWeb web)
        {
            return ServiceForMetaData.LoadWebUsers(web);
        }
        public void SaveWebToCache(IArcWeb web)
        {
            this.DataCache.AddArcWeb(web);
        }
        public void SaveWebListTemplates(IEnumerable<IArcListTemplate> listTemplates, IArcWeb web)
        {
            // The cache method is named AddWebListTempates, and this is the only call to it here.
            this.DataCache.AddWebListTempates(listTemplates, web);
        }
        public void SaveAvailableContentTypesToCache(IEnumerable<IArcContentType> availableContentTypes, IArcWeb web)
        {
            this.DataCache.AddWebAvailableContentTypes(availableContentTypes, web);
        }

        public void SaveContentTypesToCache(IEnumerable<IArcContentType> contentTypes, IArcWeb web)
        {
            this.DataCache.AddWebContentTypes(contentTypes, web);
        }

        public void SaveFieldToCache(IEnumerable<IArcField> fields, IArcWeb web)
        {
            this.DataCache.AddWebFields(fields, web);
        }

        public void SaveFolderToCache(IEnumerable<IArcFolder> folders, IArcWeb web)
        {
            this.DataCache.AddWebFolders(folders, web);
        }

        public void SaveGroupsToCache(IEnumerable<IArcGroup> groups, IArcWeb web)
        {
            this.DataCache.AddWebGroups(groups, web);
        }

        public void SaveRoleAssignmentToCache(IEnumerable<IArcRoleAssignments> roleAssignments, IArcWeb web)
        {
            this.DataCache.AddWebRoleAssignments(roleAssignments, web);
        }

        public void SaveRoleDefinitionsToCache(IEnumerable<IArcWebRoleDefinition> roleDefinitions, IArcWeb web)
        {
            this.DataCache.AddWebRoleDefinitions(roleDefinitions, web);
        }

        public void SaveUsersToCache(IEnumerable<IArcUser> users, IArcWeb web)
        {
            this.DataCache.AddWebUsers(users, web);
        }

    }

}
