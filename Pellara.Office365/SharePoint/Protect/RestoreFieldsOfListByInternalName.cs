/*
 * Pairs list fields with stored fields by internal name, so a field counts as present when a
 * server field has the same internal name, whatever its id. No existing field is offered for
 * reuse, so each missing field is created from its stored schema XML.
 */
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Protect.Restore;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System.Collections;
using System.Collections.Generic;
using System.Web;

namespace Pellara.Office365.SharePoint.Protect
{
    internal class RestoreFieldsOfListByInternalName : RestoreFieldsOfListBase<string>
    {
        public RestoreFieldsOfListByInternalName(ISharePointDbAccessForRestore dbAccess, List parentListInServer, ArcList parentListInDb, Web parentWebInServer, IListServiceNetWorkForRestore listService) :
            base(dbAccess, parentListInServer, parentListInDb, parentWebInServer, listService)
        {

        }

        /// <summary>
        /// Always null, so RestoreListFields adds each missing field through AddFieldToListWithXml.
        /// </summary>
        protected override Field GetAvailableField(string addField)
        {
            return null;
        }
        protected override Dictionary<string, ArcField> GetDicFieldOfListInDb(IEnumerable<ArcField> fieldsInDb)
        {
            return fieldsInDb.Dic_ConvertToDictionary(f => f.InternalName);
        }

        protected override Dictionary<string, Field> GetDicFieldOfListInServer(IEnumerable<Field> fieldsInServer)
        {
            return fieldsInServer.Dic_ConvertToDictionary(f => f.InternalName);
        }
    }
}
