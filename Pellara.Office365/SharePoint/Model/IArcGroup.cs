/*
 * Group principal, usable as IPermission and IMetaData, keyed by an integer Id.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcGroup: IPermission, IMetaData
    {
        int Id
        {
            get;
        }

        String Title
        {
            get;
        }
    }
}
