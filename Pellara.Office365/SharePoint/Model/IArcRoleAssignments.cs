/*
 * Permission and metadata wrapper around a settable IClientObject.
 */
namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcRoleAssignments:IPermission,IMetaData
    {
        IClientObject ClientObject
        {
            get;
            set;
        }
    }
}
