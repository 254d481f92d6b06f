/*
 * Contract for recording SharePoint webs, lists and their metadata through DbAccess, with disposal
 * from IDisposable.
 */
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Model;
using System;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Protect.Utils
{
    internal interface IDataCache : IDisposable
    {
        /// <summary>
        /// Storage that the Add methods write through; it is settable, so the database access can
        /// be replaced.
        /// </summary>
        ISharePointDbAccessForBackup DbAccess { get; set; }

        /// <summary>
        /// Call before any web-level Add for the same web, since those look up its stored model.
        /// </summary>
        void AddArcWeb(IArcWeb web);


        void AddWebAvailableContentTypes(IEnumerable<IArcContentType> availableContentTypes, IArcWeb web);

        void AddWebContentTypes(IEnumerable<IArcContentType> contentTypes, IArcWeb web);

        void AddWebFields(IEnumerable<IArcField> fields, IArcWeb web);
        void AddWebFolders(IEnumerable<IArcFolder> folders, IArcWeb web);

        void AddWebGroups(IEnumerable<IArcGroup> groups, IArcWeb web);

        void AddWebRoleAssignments(IEnumerable<IArcRoleAssignments> roleAssignments, IArcWeb web);

        void AddWebRoleDefinitions(IEnumerable<IArcWebRoleDefinition> roleDefinitions, IArcWeb web);

        void AddWebUsers(IEnumerable<IArcUser> users, IArcWeb web);





        void AddListFields(IEnumerable<IArcField> fields, IArcList list);

        /// <summary>
        /// Needs the parent web added first; call before the list-level Add methods for this list.
        /// </summary>
        void AddArcList(IArcList list, IArcWeb parentWeb);

        void AddListContentTypes(IEnumerable<IArcContentType> contentTypes, IArcList list);
        void AddListRoleAssignments(IEnumerable<IArcRoleAssignments> roleAssignments, IArcList list);
        void AddListViews(IEnumerable<IArcView> views, IArcList list);



        void AddWebChangeToken(IArcWeb web);

        void AddListChangeToken(IArcList list);
    }
}
