using System;
using System.Threading;

namespace Pellara.Office365.Exchange.Util
{
    public static class LockExtension
    {
        /// <summary>
        /// Takes the lock of lockObj, runs action while holding it, and hands back the lock as an IDisposable:
        /// the lock is released when the result is disposed (use it in a using block).
        /// If action throws, the lock is released before the exception goes on.
        /// </summary>
        public static IDisposable LockWhile(this object lockObj, Action action)
        {
            if (lockObj == null)
            {
                throw new ArgumentNullException(nameof(lockObj));
            }
            var holder = new LockHolder(lockObj);
            try
            {
                action();
            }
            catch
            {
                holder.Dispose();
                throw;
            }
            return holder;
        }

        private sealed class LockHolder : IDisposable
        {
            private object _lockObj;

            public LockHolder(object lockObj)
            {
                Monitor.Enter(lockObj);
                _lockObj = lockObj;
            }

            public void Dispose()
            {
                object lockObj = Interlocked.Exchange(ref _lockObj, null);
                if (lockObj != null)
                {
                    Monitor.Exit(lockObj);
                }
            }
        }
    }
}
