/*
 * Read-only role definition (Id, name, Order, integer RoleTypeKind), usable as IPermission and
 * IMetaData.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcRoleDefinition:IPermission, IMetaData
    {
        int Id
        {
            get;
        }

        String Name
        {
            get;
        }

        int Order
        {
            get;
        }
        int RoleTypeKind
        {
            get;
        }
    }
}
