using System;
using System.Collections.Generic;
using System.Threading;
using Pellara.Office365.Exchange.Progress;
using Xunit;

namespace Backend.Tests.Core
{
    public class JobProgressTests
    {
        [Fact]
        public void RaisesProgressActivityLogAndTransferEvents()
        {
            using (var progress = new JobProgress())
            {
                var seen = new List<string>();
                progress.ReportProgressEvent += p => seen.Add("phase " + p.DisplayName);
                progress.ReportActiveLogEvent += a => seen.Add("log " + a.LogMessage);
                progress.ReportTransferDataSizeEvent += size => seen.Add("size " + size);

                progress.ReportPhase(new JobProgressEventArgs { DisplayName = "Mailbox A" });
                progress.ReportActiveLog(new JobReportActivityLogArgs { LogMessage = "shown" });
                // Passing false keeps the message out of ReportActiveLogEvent, so seen gets no
                // entry for it.
                progress.ReportActiveLog(new JobReportActivityLogArgs { LogMessage = "only in the log file" }, false);
                progress.ReportTransferDataSize(42);

                Assert.Equal(new[] { "phase Mailbox A", "log shown", "size 42" }, seen);
            }
        }

        [Fact]
        public void CancelIsAskedOfTheCallerEveryIntervalAndThrowsOnceSet()
        {
            using (var progress = new JobProgress())
            {
                int asked = 0;
                progress.CheckJobCanceledEvent += () => asked++;
                int interval = Pellara.Office365.Exchange.Util.Setting.CloudConfig.Instance.QueryCanceledInterval;
                // Making interval + 1 calls must ask the caller twice, for example 11 calls with
                // an interval of 10. With an interval of 1 or less, every call asks.
                for (int i = 0; i < interval + 1; i++) progress.CheckJobCanceled();
                Assert.Equal(interval > 1 ? 2 : interval + 1, asked);

                // Once SetCanceled has run, the check throws at once, whatever the interval.
                progress.SetCanceled();
                Assert.True(progress.IsJobCanceled());
                Assert.Throws<OperationCanceledException>(() => progress.CheckJobCanceled());
            }
        }

        [Fact]
        public void WorkerCallsRunOnTheWaitingMainThread()
        {
            var progress = new JobProgress();
            int mainThread = Thread.CurrentThread.ManagedThreadId;
            // Calls from other threads are queued for this thread and run only while it waits.
            progress.SetCurrentThreadId(mainThread);
            var ranOn = new List<int>();
            var taskEvent = new AutoResetEvent(false);
            var started = new ManualResetEventSlim();

            var worker = new Thread(() =>
            {
                // calls made before the main thread waits are dropped: knock until one gets through
                while (!started.IsSet)
                {
                    progress.UpdateComEvent(() => started.Set(), "knock");
                    Thread.Sleep(20);
                }
                for (int i = 0; i < 3; i++)
                {
                    progress.UpdateComEvent(() => ranOn.Add(Thread.CurrentThread.ManagedThreadId), "activity log " + i);
                }
                // A throwing delegate must not end the wait; otherwise the three queued calls and
                // this test would not finish.
                progress.UpdateComEvent(() => throw new InvalidOperationException("a failing COM call is logged"), "failing");
                taskEvent.Set();
            });
            worker.Start();
            // Queued calls run here until taskEvent is set.
            progress.WaitAllTaskFinished(taskEvent);
            worker.Join();

            Assert.Equal(new[] { mainThread, mainThread, mainThread }, ranOn);
            // A call from the main thread itself runs at once, so its entry is there right after
            // the call returns.
            progress.UpdateComEvent(() => ranOn.Add(-1), "from the main thread itself");
            Assert.Equal(-1, ranOn[3]);
        }
    }
}
