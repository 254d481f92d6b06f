using System;
using Pellara.Office365.Log.Impl;

namespace Pellara.Office365.Log
{
    /// <summary>
    /// Holds the log every class of the process writes to.
    /// </summary>
    public static class LogFactory
    {
        static readonly Lazy<ILog> _logInstance = new Lazy<ILog>(() => new DefaultLog(), true);

        public static ILog LogInstance
        {
            get { return _logInstance.Value; }
        }
    }
}
