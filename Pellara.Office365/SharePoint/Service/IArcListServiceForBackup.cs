/*
 * Declares how one list is backed up. The list itself is saved under its parent web, and its
 * fields, views, content types and role assignments are each saved to a cache. Two settable
 * sub-services supply the client data and the metadata.
 */
using Pellara.Office365.SharePoint.Model;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Service
{
    public interface IArcListServiceForBackup
    {
        IArcListServiceForClientData ListServiceForClientData { get; set; }

        IArcListServiceForMetaData ListServiceForMetaData { get; set; }

        void SaveFieldToCache(IEnumerable<IArcField> fields, IArcList list);

        void SaveViewToCache(IEnumerable<IArcView> views, IArcList list);

        void SaveContentTypeToCache(IEnumerable<IArcContentType> contentTypes, IArcList list);

        void SaveList(IArcList list, IArcWeb parentWeb);

        void SaveRoleAssignmentToCache(IEnumerable<IArcRoleAssignments> roleAssignments, IArcList list);
    }
}
