/*
 * Provides one process-wide IExceptionHandler, created lazily by reflection under a double-checked
 * lock: the SharePoint config's default exception-handler element names an assembly under
 * FactoryBase.LibPath and a type to instantiate.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using System.Reflection;

namespace Pellara.Office365.SharePoint.Util
{
    public class ExceptionHandlerFactory
    {
        private static LockObject _lockObj = new LockObject();
        private static IExceptionHandler _instance = null;

        public static IExceptionHandler Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lockObj)
                    {
                        if (_instance == null)
                        {
                            // Registers a reset so the handler is dropped when static objects are
                            // disposed and rebuilt on the next access; if the created object is
                            // not an IExceptionHandler, _instance stays null and the next access
                            // repeats this.
                            InitDisposeStaticObject.RegisterDisposeObjectAction(() => { _instance = null; });
                            var taskConfig = CloudConfig.Instance.SharePointConfig.ExceptionHandler.GetDefaultElement();
                            _instance = Assembly.LoadFrom(IOEx.PathCombine(FactoryBase.LibPath, taskConfig.Assembly))
                              .CreateInstance(taskConfig.TypeFullName) as IExceptionHandler;
                        }
                    }
                }
                return _instance;
            }
        }
    }
}
