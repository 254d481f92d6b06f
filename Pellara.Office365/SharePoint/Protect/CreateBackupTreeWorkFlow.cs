/*
 * Builds an in-memory tree of a SharePoint site's webs and lists by running the inherited
 * breadth-first backup enumeration with item loading turned off, then answers node, parent and
 * child lookups from that tree. The base class runs the enumeration through a multi-threaded task
 * manager and calls back DoForWebAfterLoad and DoForList, which add nodes under a lock on the
 * shared SharePointTree. The root web callback has to come first because it creates the tree that
 * later callbacks lock on. DoBackup blocks until the task manager reports it has finished, then
 * marks the tree complete.
 */
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.SharePoint.Util.Tree;
using Pellara.Office365.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Pellara.Office365.Exchange.Util;
namespace Pellara.Office365.SharePoint.Protect
{
    /// <summary>
    /// work flow to enum SharePoint to create tree
    /// </summary>
    public class CreateBackupTreeWorkFlow : BackupFlowBreadth
    {
        public SharePointTree SharePointTree { get; set; }
        public CreateBackupTreeWorkFlow(string rootUrl,
            string userName,
            string password)
            :base( userName,
            password)
        {
            ArcWebService = NetworkServiceFactory.NewWebServiceForTree(rootUrl);
            // The thread count comes from configuration, so callbacks can run at the same time and
            // every tree access below is locked.
            TaskManager = TaskManagerFactory.NewEnumSiteTreeTaskManager(CloudConfig.Instance.SharepointEnumSiteForTreeThreadCount, null);
        }

        #region SharePointTreeTaskManager callback
        protected override void DoForWebAfterLoad(IArcWeb web, Boolean isRootWeb, SelectType selectType)
        {
            base.DoForWebAfterLoad(web, isRootWeb, selectType);

            if (isRootWeb)
            {
                // The root node sits at level 0 and is keyed by the web's Id. If a non-root
                // callback ran before this, locking on the still-null tree would throw.
                SharePointTree= new SharePointTree(new TreeNode<IClientObject, Guid> { Data=web,Key=web.Id,Level=0});
            }
            else
            {
                lock (SharePointTree)
                {
                    // With LoadedLevel at 0, subwebs found under the root are added at level 1.
                    SharePointTree.AddNode(web, this.LoadedLevel + 1);
                }
            }
        }
        protected override void DoForList(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            lock (SharePointTree)
            {
                // Lists are added at the same level as webs found in the same pass.
                SharePointTree.AddNode(list, this.LoadedLevel + 1);
            }
        }

        #endregion

        #region Do backup define
        public override void DoBackup(UriEx site)
        {
            AutoResetEvent autoResetEvent = new AutoResetEvent(false);
            try
            {
                base.DoBackup(site);

                // The wait handle is registered before waiting, and WaitOne then blocks until the
                // task manager signals that it has finished.
                this.TaskManager.SetFinishedWaitHandle(autoResetEvent);
                this.TaskManager.Wait();
                autoResetEvent.WaitOne();
                LogFactory.LogInstance.WriteLog(LogLevel.Info, "Tree finished");

                AfterEnumStart();
            }
            catch (Exception ex)
            {
                LogFactory.LogInstance.WriteLog(LogLevel.Error, ex.Message, "message:{0}, stack:{1}.", ex.Message, ex.StackTrace);
                throw;
            }
            finally
            {
                // The task manager is disposed whether or not the enumeration failed.
                TaskManager.Dispose();
                autoResetEvent.Dispose();
            }
        }
        protected void AfterEnumStart()
        {
            // The tree stays null if the root web was never loaded.
            if (SharePointTree != null)
                SharePointTree.UpdateComplete();
        }
        #endregion

        #region called by TreeTool
        public IEnumerable<IClientObject> GetParents(IClientObject obj)
        {
            lock (SharePointTree)
            {
                var ret = SharePointTree.GetParents(obj, false);

                // Results are copied into a list inside the lock, so callers never enumerate nodes
                // while other threads are adding to the tree.
                return (from m in ret select m.Data).ToList();
            }
           
        }
        /// <summary>
        /// When retruned Node maybe NULL,notice that
        /// </summary>
        public TreeNode<IClientObject, Guid> GetNode(Guid guid)
        {
            if (SharePointTree == null)
                return null;

            lock (SharePointTree)
            {
                return SharePointTree.GetNode(guid);
            }
        }
        /// <summary>
        /// throw if not tring to search,return null if cannot found guid.
        /// </summary>
        public IEnumerable<IClientObject> GetChildren(Guid parentGuid)
        {
            if (SharePointTree == null)
                return null;

            lock (SharePointTree)
            {
                // Guid.Empty asks for the root. A missing root after some levels have loaded is an
                // inconsistent state, so it throws.
                if (parentGuid == Guid.Empty)
                {
                    if (SharePointTree.Root != null && SharePointTree.Root.Data != null)
                        return new List<IClientObject>(1) { SharePointTree.Root.Data };

                    if (this.LoadedLevel > 0)
                        throw new InvalidProgramException("Code Error.");

                    return null;
                }

                var parentNode = SharePointTree.GetNode(parentGuid);

                if (parentNode == null)
                {
                    // An unknown guid returns null while loading is still going on, and throws
                    // once loading has completed.
                    if (this._isLoadTreeCompleted)
                        throw new NullReferenceException(string.Format("Guid:{0} is not in the tree.", parentGuid));
                    return null;
                }

                // Lists are leaves, so they return an empty list rather than null.
                if (parentNode.Data is IArcList)
                    return new List<IArcList>(0);

                // A node's children are complete only once the next level has loaded. For example,
                // a node at level 2 with LoadedLevel 2 returns null, meaning not loaded yet.
                if (parentNode.Level + 1 > this.LoadedLevel)
                    return null;

                return (from m in parentNode.Childrens select m.Data).ToList();
            }
           
        }

        #endregion

        protected override SelectType GetWebSelectType(IArcWeb web)
        {
            // Every web and list is selected. Filtering happens only in the Is...Invalid
            // overrides.
            return SelectType.BackupYes;
        }
        protected override Boolean IsWebInvalidBySelectType(IArcWeb web, SelectType selectType)
        {
            // A web is kept only if IArcWebExtension.IsSupport accepts it for the root URL and
            // user.
            if (Model.IArcWebExtension.IsSupport(web, _rootSiteUrl, UserName))
            {
                return false;
            }
            return true;
        }

        protected override SelectType GetListSelectType(IArcWeb parentWeb, SelectType parentWebSelectType, IArcList list)
        {
            return SelectType.BackupYes;
        }
        protected override Boolean IsListInvalidBySelectType(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            // A list is kept only if its base template is supported.
            if (ListExtension.IsSupport(list.BaseTemplate))
                return false;

            return true;
        }

        /// <summary>
        /// No items are loaded, so the tree holds only webs and lists.
        /// </summary>
        protected override IEnumerable<IArcListItem> LoadListItems(IArcWeb parentWeb, IArcList parentList, UriEx siteUrl, SelectType parentListSelectType)
        {
            //empty
            return new List<IArcListItem>(0);
        }

        protected override bool IsWebInvalid(IArcWeb web)
        {
            // A web is valid only when its URL starts with the root site URL.
            if (web.Url.IndexOf(this._rootSiteUrl) == 0)
                return false;

            return true;
        }

    }
}
