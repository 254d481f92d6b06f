using System.Collections.Generic;
using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.Network
{
    public partial interface IDataConvertToArc
    {
        /// <summary>
        /// Site-level conversion. Webs and lists are converted by the overloads in the other part
        /// of this interface.
        /// </summary>
        IArcSite Convert(Site site);

        /// <summary>
        /// These overloads differ only in the element type of the sequence. A bare null argument
        /// will not compile unless it is cast to the wanted sequence type.
        /// </summary>
        IEnumerable<IArcContentType> Convert(IEnumerable<ContentType> contentTypes);

        IEnumerable<IArcField> Convert(IEnumerable<Field> fields);

        IEnumerable<IArcView> Convert(IEnumerable<View> views);

        IEnumerable<IArcFolder> Convert(IEnumerable<Folder> folders);

        IEnumerable<IArcGroup> Convert(IEnumerable<Group> groups);

        IEnumerable<IArcUser> Convert(IEnumerable<User> users);

        IEnumerable<IArcRoleAssignments> Convert(IEnumerable<RoleAssignment> roleAssignments);

        IEnumerable<IArcListTemplate> Convert(IEnumerable<ListTemplate> listTemplates);

        /// <summary>
        /// The role definitions of a web, with the id of that web.
        /// </summary>
        IEnumerable<IArcWebRoleDefinition> Convert(IArcWeb web, IEnumerable<RoleDefinition> roleDefinitions);

        /// <summary>
        /// List items with their field values (a ValuesOfField for each value of a field of the list),
        /// their url (FileRef) and the url of their folder (FileDirRef).
        /// </summary>
        /// <param name="fields">the fields of the list, by internal name</param>
        IEnumerable<IArcListItem> Convert(IEnumerable<ListItem> listItems, Dictionary<string, Field> fields);
    }
}
