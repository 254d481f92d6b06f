/*
 * Declares loaders that read a web's metadata: fields, folders, available and own content types,
 * users, groups, role definitions, role assignments and list templates. Each member takes the web
 * and returns a sequence, and most of them pair with a cache-save call on the web backup service.
 */
using Pellara.Office365.SharePoint.Model;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Service
{
    public interface IArcWebServiceForMetaData
    {
        IEnumerable<IArcField> LoadWebFields(IArcWeb web);

        IEnumerable<IArcFolder> LoadWebFolders(IArcWeb web);

        IEnumerable<IArcContentType> LoadWebAvailableContentTypes(IArcWeb web);

        IEnumerable<IArcContentType> LoadWebContentTypes(IArcWeb web);

        IEnumerable<IArcUser> LoadWebUsers(IArcWeb web);

        IEnumerable<IArcGroup> LoadWebGroups(IArcWeb web);

        IEnumerable<IArcWebRoleDefinition> LoadWebRoleDefinitions(IArcWeb web);

        IEnumerable<IArcRoleAssignments> LoadRoleAssignments(IArcWeb web);

        IEnumerable<IArcListTemplate> LoadWebListTemplates(IArcWeb web);
    }
}
