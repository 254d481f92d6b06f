using System;
using System.Collections.Generic;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange.Manager
{
    /// <summary>
    /// Keeps the long-lived instances (pools, caches, progress managers) to dispose
    /// when the static objects are released (InitDisposeStaticObject.DisposeObject).
    /// </summary>
    public static class DisposeManager
    {
        private static readonly object _lock = new object();
        private static List<IDisposable> _instances = new List<IDisposable>();

        public static void RegisterInstance(IDisposable instance)
        {
            if (instance == null)
            {
                return;
            }
            lock (_lock)
            {
                if (!_instances.Contains(instance))
                {
                    _instances.Add(instance);
                }
            }
        }

        /// <summary>
        /// Disposes every registered instance once, the latest registered first.
        /// </summary>
        internal static void DisposeAll()
        {
            List<IDisposable> instances;
            lock (_lock)
            {
                instances = _instances;
                _instances = new List<IDisposable>();
            }
            for (int i = instances.Count - 1; i >= 0; i--)
            {
                try
                {
                    instances[i].Dispose();
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.WARN, string.Format("Disposing {0} failed: {1}", instances[i].GetType().FullName, ex.Message));
                }
            }
        }
    }
}
