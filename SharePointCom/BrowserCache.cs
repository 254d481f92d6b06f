/*
 * Loads a site tree on a background thread and lets callers query it while loading continues. The
 * constructor starts a worker that runs DoBackup, and the tree's level and web completion events
 * set a shared event that GetChildren polls until the requested level is loaded or the worker
 * ends. When the worker ends, it records _isCompleted and any _loadError. WaitFinished blocks on a
 * finish event that it creates lazily under a lock. Dispose requests cancellation, waits for the
 * worker, then disposes the progress event.
 */
using Pellara.Office365.Exchange;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.SharePoint;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Protect;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml.Serialization;

namespace SharePointCom
{
    /// <summary>
    /// Pairs a context with an asynchronously loading tree and adds no behavior of its own.
    /// </summary>
    public class BrowserCache
    {
        public IContext Context { get; set; }

        public AsyncLoadTree AsyncTree { get; set; }
    }

    public class AsyncLoadTree : IDisposable
    {
        public readonly string RootUrl;
        public readonly string UserName;
        public readonly string Password;
        private Thread _thread;
        private CreateBackupTreeWorkFlow _siteTree;
        /// <summary>
        /// Set by both tree completion handlers; GetChildren resets it and waits on it to pause
        /// until more of the tree arrives.
        /// </summary>
        private ManualResetEventSlim _event = new ManualResetEventSlim(false);
        /// <summary>
        /// Created only when WaitFinished runs before the worker ends, and guarded by
        /// _finishEventLock so the worker's finally block sees either null or a live event.
        /// </summary>
        private AutoResetEvent _finishedEvent = null;
        private bool _isCompleted = false;
        private Exception _loadError = null;
        private LockObject _finishEventLock = new LockObject();

        public AsyncLoadTree(string url, string userName,
           string password)
        {
            RootUrl = url;
            UserName = userName;
            Password = password;

            _thread = new Thread(ThreadFunc);
            _thread.Name = "AsyncLoadTree";

            // Must be assigned before Start, because ThreadFunc subscribes to its events as soon
            // as the thread runs.
            _siteTree = new CreateBackupTreeWorkFlow(RootUrl, UserName, Password);
            _thread.Start();
        }

        public IEnumerable<IClientObject> GetChildren(Guid parentGuid)
        {
            int level = 0;
            // An empty guid means the root, so level -1 makes the check below wait for level 0; a
            // node at level 2 waits for level 3.
            if (parentGuid == Guid.Empty)
                level = -1;
            else
            {
                var node = _siteTree.GetNode(parentGuid);
                if (node == null)
                    throw new ArgumentException("can't find the guid.");
                level = node.Level;
            }

            while (true)
            {
                if (_siteTree.IsCurrentLevelLoaded(level + 1))
                    return _siteTree.GetChildren(parentGuid);
                // Once the worker has ended, returns whatever was loaded, or rethrows the worker's
                // failure wrapped.
                if (_isCompleted)
                {
                    if (_loadError != null)
                        throw new InvalidOperationException("Loading the site tree failed.", _loadError);
                    return _siteTree.GetChildren(parentGuid);
                }
                lock (_event)
                {
                    _event.Reset();
                }
                // The one-second timeout makes the loop recheck even if a Set landed between the
                // check above and the Reset.
                _event.Wait(1000);
            }
        }

        public IEnumerable<IClientObject> GetParents(IClientObject obj)
        {
            return _siteTree.GetParents(obj);
        }

        private void ThreadFunc()
        {
            try
            {
                // Handlers are attached on the worker before DoBackup, so no level event is raised
                // unobserved.
                _siteTree.EventWebDoCompleted += SiteTree_EventWebDoCompleted;
                _siteTree.EnumTreeLevelCompleted += SiteTree_EnumTreeLevelCompleted;

                _siteTree.DoBackup(RootUrl);
            }
            catch (Exception ex)
            {
                _loadError = ex;
            }
            finally
            {
                // Uses the same lock as WaitFinished's creation, so a waiter that created the
                // event just before completion still gets it set.
                lock (_finishEventLock)
                {
                    _isCompleted = true;
                    if (_finishedEvent != null)
                    {
                        _finishedEvent.Set();
                    }
                }
            }
        }

       public void Canceled()
        {
            ExceptionHandlerFactory.Instance.CancelTask();
        }

        public void WaitFinished()
        {
            if (_isCompleted)
                return;

            lock (_finishEventLock)
            {
                if (_finishedEvent == null)
                    _finishedEvent = new AutoResetEvent(false);
            }

            while (true)
            {
                if (_finishedEvent.WaitOne(1000))
                {
                    break;
                }

                // Covers completion that happened before the event existed and so never set it.
                if(_isCompleted)
                {
                    break;
                }
             }

            lock (_finishEventLock)
            {
                if (_finishedEvent != null)
                {
                    // Cleared so a later call creates a fresh event.
                    _finishedEvent.Dispose();
                    _finishedEvent = null;
                }
            }
        }

        void SiteTree_EnumTreeLevelCompleted(object sender, EventTreeLevelCompletedArgs e)
        {
            _event.Set();
        }

        void SiteTree_EventWebDoCompleted(object sender, EventWebDoCompletedArgs e)
        {
            _event.Set();
        }

        public void Dispose()
        {
            // Cancel first so the wait does not run the whole load to its end.
            Canceled();
            WaitFinished();
            _event.Dispose();
        }
    }
}
