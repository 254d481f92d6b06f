/*
 * Replaces the base class's depth-first recursion with a level-by-level walk of the site tree. The
 * overridden EnumSubWeb and EnumList do no work of their own. They record each child's parent web
 * and select type in _childToParent and put the child on ClientObjectsQueue. DoBackup processes
 * the root, then repeatedly drains the queue, hands that level's lists and webs to the TaskManager
 * as batches, and waits before moving on; the next level is whatever those tasks enqueued.
 * EnumTreeLevelCompleted subscribers and IsCurrentLevelLoaded callers can follow progress as each
 * level ends.
 */
using Pellara.Office365.Exchange.Util.Setting;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using System;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint
{
    public abstract class BackupFlowBreadth : BackupWorkFlow
    {
        #region Field
        /// <summary>
        /// Set only in DoBackup's finally block, so it becomes true once the walk ends, whether it
        /// finished or threw.
        /// </summary>
        protected bool _isLoadTreeCompleted { get; private set; } 
        /// <summary>
        /// Holds the children found while the current level is processed; it is drained completely
        /// before that level's tasks are queued.
        /// </summary>
        private Queue<IClientObject> ClientObjectsQueue = new Queue<IClientObject>();
        #endregion

        #region ctor
        public BackupFlowBreadth(string userName, string password) : base(userName, password) 
        {
            // -1 means no level has finished yet, so IsCurrentLevelLoaded(0) is false until the
            // first Notify.
            LoadedLevel = -1;
        }
        #endregion 

        #region Public Member


        public event EventHandler<EventTreeLevelCompletedArgs> EnumTreeLevelCompleted;
        public int LoadedLevel { get; protected set; }
        #endregion 

        #region Public Method

        /// <summary>
        /// True once LoadedLevel has reached level, or for any level after the walk has ended; e.g.
        /// with LoadedLevel 2, levels 0 to 2 report loaded and 3 does not.
        /// </summary>
        public bool IsCurrentLevelLoaded(int level)
        {
            return level <= LoadedLevel || _isLoadTreeCompleted;
        }

        /// <summary>
        /// Handler exceptions are swallowed so a failing subscriber cannot stop the walk;
        /// LoadedLevel takes the new value only after the handlers have run.
        /// </summary>
        private void Notify(int level)
        {
            if (EnumTreeLevelCompleted != null)
            {
                try
                {
                    EnumTreeLevelCompleted(this, new EventTreeLevelCompletedArgs()
                    {
                        Flow = this,
                        Level = LoadedLevel,
                    });
                }
                catch (Exception e)
                { }
                
            }

            LoadedLevel = level;
        }

        public override void DoBackup(UriEx site)
        {
            try
            {
                this._rootSiteUrl = site;
                int level = 0;
                IArcWeb _ = null;
                // Processes the root web; its lists and sub webs are only enqueued by the
                // overrides below, forming the batches labelled level 1.
                DoBackupForEachSite(site, true, null, ref _);
                while (this.ClientObjectsQueue.Count > 0)
                {
                    Notify(level);

                    level++;

                    var webList = new List<IArcWeb>();
                    var IArcListList = new List<IArcList>();

                    // The whole level is dequeued before any task is queued, so anything the tasks
                    // enqueue belongs to the next level.
                    while (this.ClientObjectsQueue.Count > 0)
                    {
                        IClientObject current = this.ClientObjectsQueue.Dequeue();
                        if (current is IArcList)
                        {
                            IArcListList.Add((IArcList)current);
                        }
                        else if (current is IArcWeb)
                        {
                            webList.Add((IArcWeb)current);
                        }
                        else
                        {
                            // The overrides in this class enqueue only webs and lists; any other
                            // type aborts the walk.
                            throw new NotSupportedException(string.Format(
                                "Not support the type :[{0}], [{1}].", current.GetType().FullName, current.GetType().ToString()));
                        }
                    }

                    #region insert IArcList task
                    // Lists of this level are queued as a batch before the webs.
                    this.TaskManager.InsertBatchTask(IArcListList, Util.TaskType.List, 
                        (list, index) =>
                        {
                            // base.EnumList bypasses this class's EnumList override, so the list's
                            // items are actually enumerated instead of the list being enqueued
                            // again.
                            ClientObjectWithSelectType parent = _childToParent[list.Id];
                            base.EnumList((IArcWeb)parent.ClientObject, parent.SelectType, list);
                        }
                        , "Enum {0} level list", level);
                    #endregion

                    #region insert IArcWeb task
                    this.TaskManager.InsertBatchTask(webList, Util.TaskType.Site,
                        (web, index) =>
                        {
                            var webSelectType = SelectType.None;
                            
                            // The select type is recomputed here rather than stored with the
                            // queued web.
                            webSelectType = this.GetWebSelectType(web);

                            if (this.IsWebInvalidBySelectType(web, webSelectType))
                            {
                                return;
                            }

                            ClientObjectWithSelectType parent = _childToParent[web.Id];
                            // Processes this web fully; its own lists and sub webs are enqueued
                            // for the next level through the overrides below.
                            this.DoBackupForEachSite(web.Url, false, (IArcWeb)parent.ClientObject, ref web, webSelectType);
                        }
                        , "Enum {0} level site", level);
                    #endregion

                    // Waits on the TaskManager before the outer loop checks the queue for the next
                    // level.
                    this.TaskManager.Wait();

                    LogFactory.LogInstance.WriteInfo("Finished.", "Count:{0}", this.ClientObjectsQueue.Count);
                }
                LogFactory.LogInstance.WriteInfo("Finished.");


                // Reports the last level once the queue is empty.
                Notify(level);


            }
            finally
            {
                _isLoadTreeCompleted = true;
            }
          
        }

        #endregion

        #region Protected method
        /// <summary>
        /// Sealed, so subclasses of this flow cannot replace the item loop; it just forwards to
        /// BackupWorkFlow.ForEachItems.
        /// </summary>
        protected sealed override void ForEachItems<T>(IEnumerable<T> collections , Action<T, int> doForItem, string descriptionFormat, params object[] args)
        {
            {
                base.ForEachItems(collections, doForItem, descriptionFormat, args);
            }
        }



        #endregion 

        #region internal class
        private class ClientObjectWithSelectType
        {
            public IClientObject ClientObject { get; set; }

            public SelectType SelectType { get; set; }
        }
        /// <summary>
        /// Maps a queued web or list Id to its parent web and that parent's select type;
        /// Dictionary.Add throws if the same Id is enqueued twice.
        /// </summary>
        private Dictionary<Guid, ClientObjectWithSelectType> _childToParent = new Dictionary<Guid, ClientObjectWithSelectType>();


        protected override void EnumSubWeb(IArcWeb web, bool isRoot, SelectType webSelectType, IArcWeb parentWeb, SelectType parentWebSelectType)
        {
            // Instead of recursing into the sub web now, as the base does, it is deferred to the
            // next level.
            _childToParent.Add(web.Id, new ClientObjectWithSelectType() { ClientObject = parentWeb, SelectType = parentWebSelectType });
            ClientObjectsQueue.Enqueue(web);
        }

        protected override void EnumList(IArcWeb web, SelectType parentWebSelectType, IArcList list)
        {
            _childToParent.Add(list.Id, new ClientObjectWithSelectType() { ClientObject = web, SelectType = parentWebSelectType });
            ClientObjectsQueue.Enqueue(list);
        }

        #endregion
    }
}
