/*
 * Makes the base web business load whatever expressions the shared static
 * WebRolePermissionProperties holds, so assigning it affects every instance.
 */
using Microsoft.SharePoint.Client;
using System.Linq.Expressions;

namespace Pellara.Office365.SharePoint.CSOM.Business.Role
{
    public class WebUserRoleDefinitionBusiness : WebBusinessDefault
    {
        public static Expression<System.Func<Web, object>>[] WebRolePermissionProperties;
        protected override Expression<System.Func<Web, object>>[] Properties
        {
            get
            {
                return WebRolePermissionProperties;
            }
        }
    }
}
