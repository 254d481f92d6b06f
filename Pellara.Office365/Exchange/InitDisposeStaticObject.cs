using System;
using System.Collections.Generic;
using Pellara.Office365.Exchange.Manager;
using Pellara.Office365.Log;

namespace Pellara.Office365.Exchange
{
    /// <summary>
    /// Static objects (caches, pools, singletons) register here how to let themselves go.
    /// At the end of each COM call, DisposeObject disposes the instances given to DisposeManager,
    /// then runs the registered actions once, so the next call starts from fresh static state.
    /// </summary>
    public static class InitDisposeStaticObject
    {
        private static readonly object _lock = new object();
        private static List<Action> _disposeActions = new List<Action>();

        public static void RegisterDisposeObjectAction(Action disposeAction)
        {
            if (disposeAction == null)
            {
                return;
            }
            lock (_lock)
            {
                _disposeActions.Add(disposeAction);
            }
        }

        public static void DisposeObject()
        {
            DisposeManager.DisposeAll();

            List<Action> actions;
            lock (_lock)
            {
                actions = _disposeActions;
                _disposeActions = new List<Action>();
            }
            foreach (Action action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    LogFactory.LogInstance.WriteLog(LogLevel.WARN, string.Format("Releasing a static object failed: {0}", ex.Message));
                }
            }
        }
    }
}
