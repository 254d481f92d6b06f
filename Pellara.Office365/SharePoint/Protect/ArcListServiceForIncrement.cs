/*
 * Runs incremental backup at list level and prepares per-thread data for the item service.
 * DoForList decides from IncrementCache reasons whether to back a list up again, clears its old
 * metadata, runs the base backup and then shares the stored list row with
 * ArcListItemServiceForIncrement through OldListInDb. LoadListItems either reloads all items after
 * deleting the old ones, or, for a list without such changes, fetches the items with no per-item
 * work. Both paths then share a folder URL table that the item service uses to find parent folders
 * and restored ancestors.
 */
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Db;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network.Model;
using Pellara.Office365.SharePoint.Protect.Utils;
using Pellara.Office365.SharePoint.Service;
using Pellara.Office365.SharePoint.Util;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Exchange.Util;

namespace Pellara.Office365.SharePoint.Protect
{
    class ArcListServiceForIncrement : DefaultArcListServiceForBackup
    {
        /// <summary>
        /// Per-thread stored row of the list being handled; it is replaced after each backed-up
        /// list and copied to ArcListItemServiceForIncrement.OldListInDb.
        /// </summary>
        [ThreadStatic]
        public static DbModel.ArcList OldListInDb = null;

        DataAccessForIncrement DbAccess = new DataAccessForIncrement();

        public ArcListServiceForIncrement(Office365.Util.UriEx rootUri) : base(rootUri) { }

        public override IArcListServiceForClientData ListServiceForClientData
        {
            get;set;
        }

        /// <summary>
        /// A list is backed up again when its own reason asks for it, or when the parent web was
        /// restored or left incomplete; otherwise only a skip is logged.
        /// </summary>
        public override void DoForList(IArcWeb parentWeb, SelectType webSelectType, IArcList list, SelectType listSelectType)
        {
            // Set before the reason check, so the list carries the stored parent id even when it
            // is skipped.
            if (OldListInDb != null)
                list.PID = OldListInDb.PID;
            ChangeReason listReason;
            var needDeal = IncrementCache.Instance.IsListNeedDeal(list.Id, true, out listReason);
            ChangeReason webReason;
            var webNeedDeal = IncrementCache.Instance.IsWebNeedDeal(parentWeb.Id, parentWeb.Url, true, out webReason);

            Log.LogFactory.LogInstance.WriteProg(string.Format("[Inc][GetReason] List [{0}][{1}][{2}] need backup start, reason:[{3}].", list.Title, parentWeb.Url, list.Id, listReason));
            if (needDeal || ChangeReasonUtil.IsFlag(webReason, ChangeReason.RestoreAdd) || ChangeReasonUtil.IsFlag(webReason, ChangeReason.Incompleted))
            {
                Log.LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Backup] List [{0}][{1}][{2}] need backup start, reason:[{3}].", list.Title, parentWeb.Url, list.Id, listReason));
                try
                {
                    if (OldListInDb != null)
                    {
                        // An existing list's metadata is removed only for an update; for an added
                        // or restored list it is kept. PID is then reset to 0 for the base backup.
                        if (!ChangeReasonUtil.IsAdd(listReason) && !ChangeReasonUtil.IsFlag(listReason, ChangeReason.RestoreAdd))
                            DbAccess.DeleteListMetaData(OldListInDb.Id, OldListInDb.PID, false);
                        list.PID = 0;
                    }

                    if (ChangeReasonUtil.IsIncompleted(listReason))
                    {
                        DbAccess.DeleteListIncomplete(list.Id, false);
                    }
                    base.DoForList(parentWeb, webSelectType, list, listSelectType);

                    // After the base call, UpdateListChildrenPid re-parents the children of the
                    // stored list, and its returned row becomes the shared OldListInDb with the
                    // new PID. With no stored list, the freshly saved row is read back instead.
                    if (OldListInDb != null)
                    {
                        var oldPid = OldListInDb.PID;
                        OldListInDb = DbAccess.UpdateListChildrenPid(OldListInDb.Id, OldListInDb.PID);
                        ArcListItemServiceForIncrement.OldListInDb = OldListInDb;
                        list.PID = OldListInDb.PID;
                        Log.LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Update]List [{0}][{1}][{2}] change Pid from [{3}] to [{4}].", list.Title, parentWeb.Url, list.Id, oldPid, OldListInDb.PID));
                    }
                    else
                    {
                        OldListInDb = DbAccess.QueryList(list.Id);
                        ArcListItemServiceForIncrement.OldListInDb = OldListInDb;
                    }

                    Log.LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Backup] List [{0}][{1}][{2}] need backup end", list.Title, parentWeb.Url, list.Id));
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else
            {
                Log.LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Skip] list [{0}][{1}][{2}] skip, no changes", list.Title, parentWeb.Url, list.Id));
            }
        }

        /// <summary>
        /// All items are reloaded, after the old item rows are deleted, only when the list is added
        /// or incomplete or the web is restored or incomplete. Otherwise the client-data service
        /// loads the items with DoForListItems as its callback, so nothing is saved but the folder
        /// table can still be built.
        /// </summary>
        public override IEnumerable<IArcListItem> LoadListItems(Office365.Util.UriEx siteUrl, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType, Func<IEnumerable<IArcListItem>, IArcWeb, IArcList, SelectType, int, int, IEnumerable<IArcListItem>> doForListItems)
        {
            ChangeReason listReason;
            var listNeedDeal = IncrementCache.Instance.IsListNeedDeal(parentList.Id, true, out listReason);
            ChangeReason webReason;
            var webNeedDeal = IncrementCache.Instance.IsWebNeedDeal(parentWeb.Id, parentWeb.Url, true, out webReason);
            Log.LogFactory.LogInstance.WriteProg(string.Format("[Inc][GetReason] list items of list [{0}][{1}][{2}] need backup start, listreason:{3}, webreason:{4}].", parentList.Title, parentWeb.Url, parentList.Id, listReason, webReason));
            IEnumerable<IArcListItem> ret = null;
            if (ChangeReasonUtil.IsAdd(listReason) || ChangeReasonUtil.IsFlag(listReason, ChangeReason.Incompleted) || ChangeReasonUtil.IsFlag(webReason, ChangeReason.RestoreAdd) || ChangeReasonUtil.IsFlag(webReason, ChangeReason.Incompleted))
            {
                Log.LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Backup] list items of list [{0}][{1}][{2}] need backup start, listreason:{3}, webreason:{4}].", parentList.Title, parentWeb.Url, parentList.Id, listReason, webReason));
                try
                {
                    if (OldListInDb != null)
                        DbAccess.DeleteListItems(OldListInDb.Id, OldListInDb.PID);
                    ret = base.LoadListItems(siteUrl, parentWeb, parentList, parentListSelectType, doForListItems);
                    Log.LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Backup] list items of list [{0}][{1}][{2}] need backup end.", parentList.Title, parentWeb.Url, parentList.Id));
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else
            {
                // if not need do anything, but we must need get the parent id for folder list item using in DefaultListItemForBackup.
                Log.LogFactory.LogInstance.WriteInfo(string.Format("[Inc][Skip] list [{0}][{1}][{2}] items skip, no add changes.", parentList.Title, parentWeb.Url, parentList.Id));
                ret = ListServiceForClientData.LoadListItems(siteUrl, parentWeb, parentList, parentListSelectType, DoForListItems);
            }

            //folder listitem save for parameter of DefaultListItemForBackup.

            var cos = ret.Select(m => m as ArcListItemWithClientObject);
            // Every returned item must be an ArcListItemWithClientObject. Folders are keyed by
            // their own RelativeUrl, which matches the RelativeDirUrl of their children.
            var folderType = (int)FileSystemType.Folder;
            var folders = cos.Where(m => m.FileSystemType == folderType);
            ArcListItemServiceForIncrement.FolderUrl2ListItem = folders.Dic_ConvertToDictionary(m => m.RelativeUrl);

            return ret;
        }


        /// <summary>
        /// Callback for the skip path: it does no per-item work and returns an empty list.
        /// </summary>
        private IEnumerable<IArcListItem> DoForListItems(IEnumerable<IArcListItem> listItems, IArcWeb parentWeb, IArcList parentList, SelectType parentListSelectType, int startIndex, int count)
        {
            return new List<IArcListItem>(0);
        }
    }
}
