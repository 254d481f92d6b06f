/*
 * Makes the base list collection business load whatever expressions the shared static
 * ListPropertiesForPermission holds, so assigning that array changes the properties loaded by
 * every instance at once.
 */
using System.Linq.Expressions;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.CSOM.Business.Role
{
    /// <summary>
    /// Object model list's: sharepointobject > siteobject> listobject
    /// </summary>
    class ListUserRoleDefinitionBusiness : ListCollectionBusinessDefault
    {
        public static Expression<System.Func<List, object>>[] ListPropertiesForPermission;

        protected override Expression<System.Func<List, object>>[] Properties
        {
            get
            {
                return ListPropertiesForPermission;
            }
        }
    }
}
