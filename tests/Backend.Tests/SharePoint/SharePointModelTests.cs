using System;
using System.Collections.Generic;
using System.Threading;
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.SharePoint;
using Pellara.Office365.SharePoint.Ex;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Util.Tree;
using Xunit;

namespace Backend.Tests.SharePoint
{
    /// <summary>007: the selection tree, the task managers, the retry helper and the progress manager.</summary>
    [Collection("IncrementPid")]
    public class SharePointModelTests : IDisposable
    {
        /// <summary>
        /// The tests share static state, so it is disposed before and after each one.
        /// </summary>
        public SharePointModelTests()
        {
            InitDisposeStaticObject.DisposeObject();
        }

        public void Dispose()
        {
            InitDisposeStaticObject.DisposeObject();
        }

        [Fact]
        public void SelectingAListMarksItsParentsAndLeavesItsSiblingsOut()
        {
            var root = new TestWeb { Id = Guid.NewGuid(), Title = "Team" };
            var sub = new TestWeb { Id = Guid.NewGuid(), ParentWebId = root.Id, Title = "Sub" };
            var docs = new TestList { Id = Guid.NewGuid(), ParentWebId = sub.Id, Title = "Docs" };
            var tasks = new TestList { Id = Guid.NewGuid(), ParentWebId = sub.Id, Title = "Tasks" };
            var other = new TestList { Id = Guid.NewGuid(), ParentWebId = root.Id, Title = "Other" };
            var tree = new SharePointTree(new TreeNode<IClientObject, Guid> { Data = root, Key = root.Id });
            // Lists are added before the web they sit in, and UpdateComplete runs only once all
            // nodes are in.
            foreach (IClientObject node in new IClientObject[] { docs, tasks, sub, other }) tree.AddNode(node, -1);
            tree.UpdateComplete();

            // Only Sub is selected. Its two lists follow it, Other stays out, and both webs are
            // counted.
            var selected = new SelectedItemCollection { Items = new List<SelectedItem> { new SelectedItem { Id = sub.Id } } };
            var withSelect = new SharePointTreeWithSelect(new TreeNode<ClientObjectWithSelect, Guid>
            {
                Data = new ClientObjectWithSelect { ClientObject = root, SelectType = SelectType.ChildenSelected },
                Key = root.Id,
            });
            withSelect.BuildTree(tree, selected);

            Assert.Equal(SelectType.DirectSelect, withSelect.GetSelectType(sub));
            Assert.Equal(SelectType.ItsParentSelected, withSelect.GetSelectType(docs));
            Assert.Equal(SelectType.ItsParentSelected, withSelect.GetSelectType(tasks));
            Assert.Equal(SelectType.UnSelect, withSelect.GetSelectType(other));
            Assert.Equal(2, withSelect.ListCount);
            Assert.Equal(2, withSelect.WebCount);
        }

        [Fact]
        public void TasksRunInTaskTypeOrderOnceAThreadIsFree()
        {
            // This setting is global, so the finally block always turns it back off for the other
            // tests.
            CloudConfig.Instance.SharePointMultiThread = true;
            try
            {
                var order = new List<TaskType>();
                var release = new ManualResetEventSlim();
                // With a single thread, the blocker holds it while the four tasks queue in reverse
                // order. Once it is released, they run by task type, Site first and
                // DocumentDownloading last.
                using (var tasks = TaskManagerFactory.NewBackupSiteTaskManager(1))
                {
                    tasks.InsertTask(() => release.Wait(), TaskType.EnumSiteTree, "blocker");
                    foreach (var type in new[] { TaskType.DocumentDownloading, TaskType.ListItem, TaskType.Site, TaskType.List })
                    {
                        // The lock is needed because the tasks run off the test thread.
                        tasks.InsertTask(() => { lock (order) order.Add(type); }, type, "{0}", type);
                    }
                    release.Set();
                    var finished = new AutoResetEvent(false);
                    tasks.SetFinishedWaitHandle(finished);
                    // The 10-second bound makes a stuck queue fail the test instead of hanging it.
                    Assert.True(finished.WaitOne(10000));
                }
                Assert.Equal(new List<TaskType> { TaskType.Site, TaskType.List, TaskType.ListItem, TaskType.DocumentDownloading }, order);
            }
            finally
            {
                CloudConfig.Instance.SharePointMultiThread = false;
            }
        }

        [Fact]
        public void RetriesATransientFailureAndGivesUpAsItsParametersSay()
        {
            int calls = 0;
            // RetryCount 1 allows one retry: the first call times out, the second succeeds, so
            // there are two calls in all.
            using (RetryTimeOutHelper.DoAction((isRetry, lastEx) => { if (calls++ == 0) throw new TimeoutException("busy"); },
                "transient", new RetryTimeOutParamBuilder { RetryCount = 1, TimeOutInSeconds = 10 })) { }
            Assert.Equal(2, calls);

            calls = 0;
            // With RetryCount 0, the first failure is thrown and there is no second call.
            Assert.ThrowsAny<Exception>(() => RetryTimeOutHelper.DoAction((isRetry, lastEx) => { calls++; throw new TimeoutException("busy"); },
                "no retries left", new RetryTimeOutParamBuilder { RetryCount = 0, TimeOutInSeconds = 10 }));
            Assert.Equal(1, calls);

            calls = 0;
            // IsRetry false stops any retry despite RetryCount 3, and the SharePointException
            // comes back as the inner exception.
            var refused = Assert.ThrowsAny<Exception>(() => RetryTimeOutHelper.DoAction((isRetry, lastEx) =>
            {
                calls++;
                throw new SharePointException("forbidden", null) { IsRetry = false };
            }, "not retried", new RetryTimeOutParamBuilder { RetryCount = 3, TimeOutInSeconds = 10 }));
            Assert.Equal(1, calls);
            Assert.IsType<SharePointException>(refused.InnerException);
        }

        [Fact]
        public void ProgressFromWorkersReachesTheCallerOnTheMainThread()
        {
            int mainThread = Thread.CurrentThread.ManagedThreadId;
            var received = new List<string>();
            // The callback records each key together with whether it ran on the thread that set up
            // the manager.
            ProgressManager.InitProgressManager(p => received.Add(p.m_key + "@" + (Thread.CurrentThread.ManagedThreadId == mainThread)), mainThread);

            ProgressManager.Instance.BackupSiteEnd();
            var listsDone = new AutoResetEvent(false);
            var downloadsDone = new AutoResetEvent(false);
            var worker = new Thread(() =>
            {
                ProgressManager.Instance.SiteFailed("https://contoso.sharepoint.com/sites/Team", null, null, new Exception("gone"));
                listsDone.Set();
                // The pause lets WaitJobFinished see the lists finish, and call its callback,
                // before the downloads finish.
                Thread.Sleep(200);
                downloadsDone.Set();
            });
            worker.Start();
            bool listFinishedCalled = false;
            ProgressManager.Instance.WaitJobFinished(downloadsDone, listsDone, () => listFinishedCalled = true);
            worker.Join();

            Assert.True(listFinishedCalled);
            // The worker's failure still reaches the callback on the main thread, after the
            // earlier BackupSiteEnd.
            Assert.Equal(new[] { SPConstants.TopicKey_BackupSitesEnd + "@True", SPConstants.TopicKey_Warning_FailedToBackupSite + "@True" }, received);
        }
    }
}
