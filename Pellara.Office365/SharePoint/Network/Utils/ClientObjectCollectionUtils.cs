/*
 * Adds IsCollectionValid, which returns true only for a non-null ClientObjectCollection that is a
 * valid client object and whose items have been loaded, and false otherwise.
 */
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.Network.Utils
{
    public static class ClientObjectCollectionUtils
    {
        public static bool IsCollectionValid<T>(this ClientObjectCollection<T> collections) where T : ClientObject
        {
            if (collections is null)
            {
                return false;
            }
            else if (collections.IsClientObjectValid() && collections.AreItemsAvailable)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

    }
}
