/*
 * Declares how one web (site) is backed up. Each kind of web metadata has its own cache-save call:
 * fields, folders, available and own content types, users, groups, role definitions and role
 * assignments. The web itself is saved last of these through a single call, and two read-only
 * sub-services supply client data and metadata.
 */
using Pellara.Office365.SharePoint.Model;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Service
{
    public interface IArcWebServiceForBackup
    {
        IArcWebServiceForClientData ServiceForClientData { get; }

        IArcWebServiceForMetaData ServiceForMetaData { get; }

        void SaveFieldToCache(IEnumerable<IArcField> fields, IArcWeb web);

        void SaveFolderToCache(IEnumerable<IArcFolder> folders, IArcWeb web);

        void SaveAvailableContentTypesToCache(IEnumerable<IArcContentType> availableContentTypes, IArcWeb web);

        void SaveContentTypesToCache(IEnumerable<IArcContentType> contentTypes, IArcWeb web);

        void SaveUsersToCache(IEnumerable<IArcUser> users, IArcWeb web);

        void SaveGroupsToCache(IEnumerable<IArcGroup> groups, IArcWeb web);

        void SaveRoleDefinitionsToCache(IEnumerable<IArcWebRoleDefinition> roleDefinitions, IArcWeb web);

        void SaveRoleAssignmentToCache(IEnumerable<IArcRoleAssignments> roleAssignments, IArcWeb web);
        
        /// <summary>
        /// Takes only the web, unlike the other members, which each take a collection plus its
        /// owning web.
        /// </summary>
        void SaveWebToCache(IArcWeb web);
    }
}
