/*
 * Declares an internal class with no members besides an empty constructor.
 */
namespace SharePointDll.Pellara.Office365.SharePoint.Flows
{
    internal class IncrementBackup
    {
        public IncrementBackup()
        {
        }
    }
}
