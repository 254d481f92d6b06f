/*
 * Binds a principal (Id, PrincipleType, login name, title) to a sequence of role definitions;
 * every member is settable, and it also serves as IPermission and IMetaData.
 */
using System;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcRoleAssignment: IPermission, IMetaData
    {
        IEnumerable<IArcRoleDefinition> RoleDefinitions
        {
            get;
            set;
        }


        int PrincipalId
        {
            get;
            set;
        }

        int PrincipleType
        {
            get;
            set;
        }


        String LoginName
        {
            get;
            set;
        }

        String Title
        {
            get;
            set;
        }
    }
}
