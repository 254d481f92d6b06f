/*
 * Abstract base whose subclasses carry out DoProject using an inherited task manager.
 */
using Pellara.Office365.SharePoint.CSOM.Business;
using Pellara.Office365.SharePoint.Util;

namespace Pellara.Office365.Concurrent
{
    public abstract class Contractor
    {
        protected ITaskManager _taskManager;

        public abstract void DoProject();
    }
}
