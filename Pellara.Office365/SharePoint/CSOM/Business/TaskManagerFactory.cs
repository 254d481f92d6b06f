/*
 * Builds an EnumSiteForTreeTaskManager whose initial thread count is maxThreadCount and maximum is
 * 0; managerDescription is not passed on.
 */
namespace Pellara.Office365.SharePoint.CSOM.Business
{
    public class TaskManagerFactory
    {
        public static ITaskManager NewEnumSiteTreeTaskManager(int maxThreadCount, string name, string managerDescription = "")
        {
            return new EnumSiteForTreeTaskManager(maxThreadCount, name, 0);
        }
    }
}
