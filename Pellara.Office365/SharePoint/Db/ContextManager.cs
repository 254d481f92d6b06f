using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pellara.Office365.Log;

namespace Pellara.Office365.SharePoint.Db
{
    /// <summary>
    /// Keeps the catalog contexts that are open (created and not disposed yet), so that the end of a job
    /// can write which of them were left open.
    /// </summary>
    public class ContextManager
    {
        public static readonly ContextManager Instance = new ContextManager();

        private class OpenContext
        {
            public Guid Id;
            public string TypeName;
            public int ThreadId;
            public DateTime OpenTime;
        }

        private readonly Dictionary<Guid, OpenContext> _contexts = new Dictionary<Guid, OpenContext>();

        /// <summary>
        /// The number of contexts that are open.
        /// </summary>
        public int Count
        {
            get
            {
                lock (_contexts)
                {
                    return _contexts.Count;
                }
            }
        }

        /// <param name="contextGuid">the id of the context object.</param>
        /// <param name="context">the new context.</param>
        /// <param name="id">the id of the site, web or list whose catalog the context opens.</param>
        public void NewContext(Guid contextGuid, ArcSharePointDbContextBase context, Guid id)
        {
            var openContext = new OpenContext()
            {
                Id = id,
                TypeName = context == null ? string.Empty : context.GetType().Name,
                ThreadId = Thread.CurrentThread.ManagedThreadId,
                OpenTime = DateTime.Now
            };
            lock (_contexts)
            {
                _contexts[contextGuid] = openContext;
            }
        }

        public void DisposeContext(Guid contextGuid)
        {
            lock (_contexts)
            {
                _contexts.Remove(contextGuid);
            }
        }

        /// <summary>
        /// Writes the contexts that are still open to the log.
        /// </summary>
        public void Output()
        {
            List<OpenContext> contexts;
            lock (_contexts)
            {
                contexts = _contexts.Values.ToList();
            }

            LogFactory.LogInstance.WriteInfo(string.Format("[{0}] catalog contexts are open.", contexts.Count));
            foreach (var c in contexts)
            {
                LogFactory.LogInstance.WriteInfo(string.Format("Open catalog context {0} [{1}], opened on thread [{2}] at {3:yyyy-MM-dd HH:mm:ss}.",
                    c.TypeName, c.Id, c.ThreadId, c.OpenTime));
            }
        }
    }
}
