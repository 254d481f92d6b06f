/*
 * Declares loaders that read a list's fields, views, content types and role assignments, each
 * returning a sequence.
 */
using Pellara.Office365.SharePoint.Model;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Service
{
    public interface IArcListServiceForMetaData
    {
        IEnumerable<IArcField> LoadListFields(IArcList list);

        IEnumerable<IArcView> LoadListViews(IArcList list);

        IEnumerable<IArcContentType> LoadContentType(IArcList list);

        IEnumerable<IArcRoleAssignments> LoadRoleAssignments(IArcList list);
    }
}
