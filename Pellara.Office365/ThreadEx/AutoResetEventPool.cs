/*
 * Process-wide pool of AutoResetEvent objects. A caller loans an event, which is created when the
 * queue is empty, and hands it back when done. Queue access in loan and return is wrapped in
 * LockWhile calls on the queue. The shared instance is registered with DisposeManager in the
 * static constructor.
 */
using Pellara.Office365.Exchange.Manager;
using Pellara.Office365.Exchange.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Pellara.Office365.ThreadEx
{
    public class AutoResetEventPool : IDisposable
    {
        public static readonly AutoResetEventPool Instance = new AutoResetEventPool();
        private Queue<AutoResetEvent> AllEvents = new Queue<AutoResetEvent>(4);
        static AutoResetEventPool()
        {
            DisposeManager.RegisterInstance(Instance);
        }

        public AutoResetEvent LoanAutoResetEvent()
        {
            AutoResetEvent result = null;
            using (AllEvents.LockWhile(() =>
            {
                if (AllEvents.Count == 0)
                {
                    AllEvents.Enqueue(new AutoResetEvent(false));
                }
                result = AllEvents.Dequeue();
                // Reset clears any signal left from an earlier loan, so the new borrower's first
                // wait does not return at once.
                result.Reset();
            }))
            {

            }
            return result;
        }

        public void GiveAutoResetEventBack(AutoResetEvent autoResetEvent)
        {
            using (AllEvents.LockWhile(() =>
            {
                AllEvents.Enqueue(autoResetEvent);
            }))
            {

            }
        }

        public void Dispose()
        {
            // Only events currently in the queue are disposed; events still on loan are not
            // touched here.
            foreach (var item in AllEvents)
            {
                item.Dispose();
            }
            AllEvents.Clear();
        }
    }
}
