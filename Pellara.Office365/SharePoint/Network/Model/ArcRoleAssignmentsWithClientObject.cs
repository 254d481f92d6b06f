using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.Network.Model
{
    /// <summary>
    /// A role assignment (a principal and its role definition bindings). IArcRoleAssignments.ClientObject is the web
    /// or list that holds it, when the caller sets it.
    /// </summary>
    internal class ArcRoleAssignmentsWithClientObject : ClientObjectBase<RoleAssignment>, IArcRoleAssignments
    {
        public ArcRoleAssignmentsWithClientObject(RoleAssignment clientObject) : base(clientObject)
        {
        }

        IClientObject IArcRoleAssignments.ClientObject
        {
            get; set;
        }
    }
}
