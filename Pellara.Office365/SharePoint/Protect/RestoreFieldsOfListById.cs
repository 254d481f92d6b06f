/*
 * Pairs list fields with stored fields by field id. When a stored field is missing from the list,
 * GetAvailableField looks for a field with the same id in the list's fields, then in the web's
 * available fields, then in the web's own fields, and returns null when none has it. The list and
 * web lookups are built on first use and kept for the life of the instance.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Protect.Restore;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;

namespace Pellara.Office365.SharePoint.Protect
{
    internal class RestoreFieldsOfListById: RestoreFieldsOfListBase<Guid>
    {
        /// <summary>
        /// Shared by GetDicFieldOfListInServer and GetAvailableField. Whichever runs first builds
        /// it and it is never rebuilt, so fields added or deleted later are not in it.
        /// </summary>
        Dictionary<Guid, Field> _dicFieldOfListInServer=null;
        Dictionary<Guid, Field> _dicAvailableFieldOfWebInServer;
        Dictionary<Guid, Field> _dicFieldOfWebInServer;
        public RestoreFieldsOfListById(ISharePointDbAccessForRestore dbAccess, List parentListInServer, ArcList parentListInDb, Web parentWebInServer, IListServiceNetWorkForRestore listService) :
            base(dbAccess, parentListInServer, parentListInDb, parentWebInServer, listService)
        {
            
        }

        protected override Field GetAvailableField(Guid addField)
        {
            if (_dicAvailableFieldOfWebInServer == null)
            {
                // Both web lookups are built together, and only the available-fields one is
                // checked for null.
                _dicFieldOfWebInServer = ParentWebInServer.Fields.Dic_ConvertToDictionary(f => f.Id);
                _dicAvailableFieldOfWebInServer = ParentWebInServer.AvailableFields.Dic_ConvertToDictionary(f => f.Id);
            }
            if (_dicFieldOfListInServer == null)
                _dicFieldOfListInServer = ParentListInServer.Fields.Dic_ConvertToDictionary(f => f.Id);
            Field retField = null;
            if (_dicFieldOfListInServer.TryGetValue(addField, out retField) || _dicAvailableFieldOfWebInServer.TryGetValue(addField, out retField) || _dicFieldOfWebInServer.TryGetValue(addField, out retField))
                return retField;
            else
                return null;
        }
        protected override Dictionary<Guid, ArcField> GetDicFieldOfListInDb(IEnumerable<ArcField> fieldsInDb)
        {
            return fieldsInDb.Dic_ConvertToDictionary(f => f.Id);
        }

        /// <summary>
        /// The argument is used only on the first call; later calls return the cached dictionary
        /// whatever is passed.
        /// </summary>
        protected override Dictionary<Guid, Field> GetDicFieldOfListInServer(IEnumerable<Field> fieldsInServer)
        {
            if (_dicFieldOfListInServer == null)
                _dicFieldOfListInServer = fieldsInServer.Dic_ConvertToDictionary(f => f.Id);
            return _dicFieldOfListInServer;
        }
    }
}
