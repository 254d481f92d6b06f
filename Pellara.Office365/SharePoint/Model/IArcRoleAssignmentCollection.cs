/*
 * Pairs a settable sequence of role assignments with a settable sequence of groups.
 */
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcRoleAssignmentCollection
    {
        IEnumerable<IArcRoleAssignment> RoleAssignments
        {
            get;
            set;
        }
        IEnumerable<IArcGroup> Groups
        {
            get;
            set;
        }
    }
}
