/*
 * Accumulates EWS folder and item change notifications into one net change per id.
 * ChangeInfoCollection keys ChangeInfo entries by a caller-supplied id string. The first change
 * for an id is stored as is, and each later one is folded into the stored entry by AddNewChange,
 * which rewrites its ChangeType by a fixed merge table. When the ChangeInfo overload's merge
 * reports that a created entry was then deleted, that entry is dropped. IsLastBackupContains then
 * adjusts the merged type to match whether the object already exists in the previous backup.
 */
using Pellara.Office365.Log;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.Exchange.EwsApi.Interface
{
    /// <summary>
    /// Holds the net change type for one folder or item, plus the folder or item data copied from
    /// the EWS change; only the constructors, the merge methods and IsLastBackupContains change
    /// ChangeType.
    /// </summary>
    public class ChangeInfo
    {
        public ChangeType ChangeType { get; private set; }

        /// <summary>
        /// Kept from the constructor argument; null when built by the folder-only constructor.
        /// </summary>
        Change DataChange { get; set; }

        public Folder Folder { get; set; }
        public FolderId FolderId { get; set; }

        public Item Item { get; set; }
        public ItemId ItemId { get; set; }

        /// <summary>
        /// Set only for item changes; stays false for folder changes.
        /// </summary>
        public bool IsRead { get; set; }

        public ChangeInfo(Change dataChange)
        {
            this.DataChange = dataChange;
            this.ChangeType = dataChange.ChangeType;

            // Only one branch applies: folder changes fill Folder and FolderId, item changes fill
            // Item, ItemId and IsRead, and any other Change subtype leaves all of them unset.
            if (dataChange is Microsoft.Exchange.WebServices.Data.FolderChange)
            {
                var folderChange = (Microsoft.Exchange.WebServices.Data.FolderChange)dataChange;
                this.Folder = folderChange.Folder;
                this.FolderId = folderChange.FolderId;
            }
            else if (dataChange is Microsoft.Exchange.WebServices.Data.ItemChange)
            {
                var itemChange = (Microsoft.Exchange.WebServices.Data.ItemChange)dataChange;
                this.Item = itemChange.Item;
                this.ItemId = itemChange.ItemId;
                this.IsRead = itemChange.IsRead;
            }

        }

        /// <summary>
        /// Same as the first constructor, except the given changeType replaces the one carried by
        /// dataChange.
        /// </summary>
        public ChangeInfo(Change dataChange, ChangeType changeType)
        {
            this.DataChange = dataChange;
            this.ChangeType = changeType;

            if (dataChange is Microsoft.Exchange.WebServices.Data.FolderChange)
            {
                var folderChange = (Microsoft.Exchange.WebServices.Data.FolderChange)dataChange;
                this.Folder = folderChange.Folder;
                this.FolderId = folderChange.FolderId;
            }
            else if (dataChange is Microsoft.Exchange.WebServices.Data.ItemChange)
            {
                var itemChange = (Microsoft.Exchange.WebServices.Data.ItemChange)dataChange;
                this.Item = itemChange.Item;
                this.ItemId = itemChange.ItemId;
                this.IsRead = itemChange.IsRead;
            }

        }

        /// <summary>
        /// Builds a folder entry without an EWS change object, so DataChange is null and the item
        /// fields stay unset.
        /// </summary>
        public ChangeInfo(Folder folder, FolderId folderId, ChangeType changeType)
        {
            this.Folder = folder;
            this.FolderId = folderId;

            this.ChangeType = changeType;
        }

        /// <summary>
        /// Merges only the ChangeType of the other entry; its folder or item data is not copied.
        /// </summary>
        public bool AddNewChangeInfo(ChangeInfo dataChange)
        {
            return AddNewChange(() => { return dataChange.ChangeType; });
        }

        /// <summary>
        /// Reconciles the merged type with whether the object is in the last backup, and returns
        /// true when the entry should be handled as a change. Example: an Update for an object the
        /// backup lacks becomes Create and returns true, and a Create for an object the backup has
        /// becomes Update and returns true. Create with exist false returns false unchanged, as do
        /// Update, Delete and ReadFlagChange with exist true.
        /// </summary>
        public bool IsLastBackupContains(bool exist)
        {
            var ret = false;
            if (exist)
            {
                switch (ChangeType)
                {
                    case ChangeType.Create:
                        ChangeType = ChangeType.Update;
                        ret = true;
                        break;
                    case ChangeType.Update:
                    case ChangeType.Delete:
                    case ChangeType.ReadFlagChange:
                        break;
                }
            }
            else
            {
                switch (ChangeType)
                {
                    case ChangeType.Update:
                    case ChangeType.ReadFlagChange:
                        ChangeType = ChangeType.Create;
                        ret = true;
                        break;
                    // With exist false, a Delete still returns true but keeps its type.
                    case ChangeType.Delete:
                        ret = true;
                        break;
                    case ChangeType.Create:
                        break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Folds a later change into this entry, using the type the delegate yields. Returns false
        /// only when a Create is followed by a Delete. Example sequence Create, Update, Delete: the
        /// Update leaves Create in place, then the Delete turns it into Delete and returns false.
        /// </summary>
        private bool AddNewChange(Func<ChangeType> GetChangeType)
        {
            var newChangeType = GetChangeType.Invoke();

            switch (this.ChangeType)
            {
                case ChangeType.Create:
                    if (newChangeType == ChangeType.Delete)
                    {
                        this.ChangeType = ChangeType.Delete;
                        return false;
                    }
                    break;
                case ChangeType.Update:
                    if (newChangeType == ChangeType.Delete)
                    {
                        this.ChangeType = ChangeType.Delete;
                    }
                    break;
                // A later Create or Update turns a read-flag change into Update, and a Delete
                // turns it into Delete; another ReadFlagChange leaves it as it is.
                case ChangeType.ReadFlagChange:
                    if (newChangeType == ChangeType.Delete)
                    {
                        this.ChangeType = ChangeType.Delete;
                    }
                    else if (newChangeType == ChangeType.Update)
                    {
                        this.ChangeType = ChangeType.Update;
                    }
                    else if (newChangeType == ChangeType.Create)
                    {
                        this.ChangeType = ChangeType.Update;
                    }

                    break;
                // A Delete followed by any non-Delete change becomes Update.
                case ChangeType.Delete:
                    if (newChangeType != ChangeType.Delete)
                    {
                        this.ChangeType = ChangeType.Update;
                    }

                    break;
                // Any ChangeType outside the four handled values throws NotSupportedException.
                default:
                    throw new NotSupportedException(string.Format("not support the changetype:{0}.", this.ChangeType));
            }

            return true;
        }

        public bool AddNewChange(Change dataChange)
        {
            return AddNewChange(() => { return dataChange.ChangeType; });
        }
    }

    public class ChangeInfoCollection
    {
        /// <summary>
        /// Keyed by the id string passed to AddChange, with one entry per id.
        /// </summary>
        Dictionary<string, ChangeInfo> _dic = new Dictionary<string, ChangeInfo>();

        public ChangeInfoCollection() { }

        public int Count
        {
            get
            {
                return _dic.Count;
            }
        }

        /// <summary>
        /// Wraps a new change, or merges it into the existing entry. The merge result is not
        /// checked here, so a Create followed by a Delete stays in the collection as Delete.
        /// </summary>
        public ChangeInfo AddChange(Change change, string id)
        {
            ChangeInfo changeInfo = null;
            if (!this._dic.TryGetValue(id, out changeInfo))
            {
                changeInfo = new ChangeInfo(change);
                this._dic.Add(id, changeInfo);
            }
            else
            { 
                changeInfo.AddNewChange(change);           
            }

            return changeInfo;
        }

        /// <summary>
        /// For a new id, stores the passed instance itself. For an existing id, merges into the
        /// stored entry and removes it when the merge returns false; the stored entry is returned
        /// even after that removal.
        /// </summary>
        public ChangeInfo AddChange(ChangeInfo change, string id)
        {
            ChangeInfo changeInfo = null;

            if (!this._dic.TryGetValue(id, out changeInfo))
            {
                changeInfo = change;
                this._dic.Add(id, change);
            }
            else
            {
                var ret = changeInfo.AddNewChangeInfo(change);
                if (!ret)
                {
                    _dic.Remove(id);
                    LogFactory.LogInstance.WriteLog(LogLevel.Debug, string.Format("Item {0} is created, but then deleted, we will not backup it, because we didn't find any data about it.", id));
                }
            }

            return changeInfo;

        }

        /// <summary>
        /// Deferred query over the live dictionary: it reflects the entries present at enumeration
        /// time, and the collection must not be changed while it is being enumerated.
        /// </summary>
        public IEnumerable<ChangeInfo> GetAllChanges()
        {
            return from m in _dic.Values select m;
        }

        public void ClearChanges()
        {
            _dic.Clear();
        }
    }


}
