/*
 * Reduces the change records reported for one SharePoint web, list or item to a single resulting
 * change. A ChangeWithReason pairs a ChangeInfo, which identifies the object, with a list of
 * ChangeDetail reasons and times. Adding details marks the instance dirty. Merge then sorts the
 * details, picks or builds one final detail from them and caches it. GetFinallyChangeDetail and
 * CompareTo call Merge first, so instances always sort by the time of their merged change, however
 * many details they were given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.Protect.Backup.Util
{
    public class ChangeWithReason : IComparable
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="change">The change.</param>
        /// <param name="detail">The detail.</param>
        public ChangeWithReason(ChangeInfo change, ChangeDetail detail)
        {
            this.Change = change;
            this.AddChangeDetail(detail);
        }

        /// <summary>
        /// 构造函数2
        /// </summary>
        /// <param name="change">The change.</param>
        /// <param name="details">The details.</param>
        public ChangeWithReason(ChangeInfo change, IEnumerable<ChangeDetail> details)
        {
            this.Change = change;
            this.AddChangeDetails(details);
        }

        /// <summary>
        /// Builds the wrapper from a client-object-model change: the change's runtime type picks
        /// which ChangeInfo subclass identifies the object, and the change contributes the first
        /// detail.
        /// </summary>
        public ChangeWithReason(Change change)
        {
            switch (change)
            {
                case ChangeWeb _:
                    this.Change = new ChangeWebInfo(change as ChangeWeb);
                    break;
                case ChangeList _:
                    this.Change = new ChangeListInfo(change as ChangeList);
                    break;
                // A view change is recorded against its parent list, keyed only by web id and list
                // id.
                case ChangeView _:
                    this.Change = new ChangeListInfo(((ChangeView)change).WebId, ((ChangeView)change).ListId);
                    break;
                case ChangeItem _:
                    this.Change = new ChangeItemInfo(change as ChangeItem);
                    break;
                default:
                    // Any other change type, such as a change to a field or content type, is
                    // rejected here.
                    throw new NotSupportedException();
            }

            // Every view change gets the RenameByChangeToken reason whatever its ChangeType. Other
            // types map their ChangeType through ChangeUtils.
            if( change is ChangeView)
                this.AddChangeDetail(new ChangeDetail(ChangeReason.RenameByChangeToken, change.Time));
            else
                this.AddChangeDetail(new ChangeDetail(ChangeUtils.GetChangeReason(change.ChangeType), change.Time));
        }

        /// <summary>
        /// The change
        /// </summary>
        public readonly ChangeInfo Change;
        /// <summary>
        /// Result cached by Merge. It stays null until Merge first completes and is reused while
        /// needMerge is false.
        /// </summary>
        private ChangeDetail _finallyChangeDetail;

        /// <summary>
        /// 原因描述
        /// </summary>
        public readonly List<ChangeDetail> Details = new List<ChangeDetail>(4);

        /// <summary>
        /// Dirty flag: it is set whenever details are added and cleared by Merge, so repeated reads
        /// and comparisons do not re-sort the list.
        /// </summary>
        private bool needMerge = false;

        /// <summary>
        /// 添加新变化原因
        /// </summary>
        /// <param name="detail">The detail.</param>
        public void AddChangeDetail(ChangeDetail detail)
        {
            this.Details.Add(detail);
            this.needMerge = true;
        }

        /// <summary>
        /// 添加新变化原因
        /// </summary>
        /// <param name="details">The details.</param>
        public void AddChangeDetails(IEnumerable<ChangeDetail> details)
        {
            this.Details.AddRange(details);
            this.needMerge = true;
        }

        /// <summary>
        /// 比较实现
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException"></exception>
        /// <exception cref="System.NotSupportedException"></exception>
        public int CompareTo(object obj)
        {
            if (obj == null)
                throw new ArgumentNullException();

            // Both sides are merged before comparing, so pending details on either instance are
            // taken into account.
            if (obj is ChangeWithReason other)
            {
                this.Merge();
                other.Merge();

                return this._finallyChangeDetail.ChangeTime.CompareTo(other._finallyChangeDetail.ChangeTime);
            }

            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the finally change detail.
        /// </summary>
        /// <returns></returns>
        public ChangeDetail GetFinallyChangeDetail()
        {
            this.Merge();

            return this._finallyChangeDetail;
        }

        /// <summary>
        /// 合并变化原因对象
        /// </summary>
        public void Merge()
        {
            if (!this.needMerge)
                return;

            // The flag is cleared before the loop. If the loop or the branches below throw, later
            // calls return at once and keep whatever result was cached before.
            this.needMerge = false;

            // 反方向排序（从老到新）
            this.Details.Sort();

            // 新添加总最老的变化开始判断操作
            ChangeDetail srcChange = null;
            ChangeDetail dstChange = null;
            ChangeDetail renameChange = null;
            // Create, Move, DeleteObject and Rotation form one sequence. The oldest becomes
            // srcChange and each later one overwrites dstChange, so dstChange ends as the newest
            // and the ones in between are ignored.
            foreach (ChangeDetail change in this.Details)
            {
                switch (change.Reason)
                {
                    case ChangeReason.Create:
                    case ChangeReason.Move:
                    case ChangeReason.DeleteObject:
                    case ChangeReason.Rotation:
                        if (srcChange is null)
                        {
                            srcChange = change;
                        }
                        else
                        {
                            dstChange = change;
                        }
                        break;
                    // A Rename always replaces any earlier rename entry, so the newest Rename
                    // wins.
                    case ChangeReason.Rename:
                        renameChange = change;
                        break;
                    // RenameByChangeToken is kept only if no rename entry has been seen yet. A
                    // later Rename still overrides it.
                    case ChangeReason.RenameByChangeToken:
                        if (renameChange is null)
                            renameChange = change;
                        break;
                    // Any other reason is logged as a warning and then thrown.
                    default:
                        var errorStr = $"Not support the change type [{change.Reason}].";
                        LogFactory.LogInstance.WriteWarning(errorStr);
                        throw new Exception(errorStr);
                }
            }

            // The rename entries decide the result only when none of the four structural reasons
            // is present.
            if (srcChange != null && dstChange != null)
            {
                // These pairs resolve to the newest change. For example, Create at 10 then Move at
                // 20 gives Move at 20.
                if ((srcChange.Reason == ChangeReason.Create && dstChange.Reason == ChangeReason.Move) ||
                    (srcChange.Reason == ChangeReason.Create && dstChange.Reason == ChangeReason.Create) ||
                    (srcChange.Reason == ChangeReason.Move && dstChange.Reason == ChangeReason.Create))
                {
                    this._finallyChangeDetail = dstChange;
                }
                else if (srcChange.Reason == ChangeReason.Create && dstChange.Reason == ChangeReason.DeleteObject)
                {
                    // An object created and later deleted keeps its Create detail and the Create
                    // time.
                    this._finallyChangeDetail = srcChange;
                }
                else if (srcChange.Reason == ChangeReason.Move && dstChange.Reason == ChangeReason.DeleteObject)
                {
                    // A Move followed by a delete becomes a RenameByChangeToken carrying the
                    // delete time. For example, Move at 10, Rename at 12 and DeleteObject at 15
                    // give RenameByChangeToken at 15, and the Rename at 12 is ignored.
                    this._finallyChangeDetail = new ChangeDetail(ChangeReason.RenameByChangeToken, dstChange.ChangeTime);
                }
                else if (srcChange.Reason == ChangeReason.DeleteObject && dstChange.Reason == ChangeReason.Move)
                {
                    this._finallyChangeDetail = dstChange;
                }
                else if (srcChange.Reason == ChangeReason.Move && dstChange.Reason == ChangeReason.Move)
                {
                    this._finallyChangeDetail = dstChange;
                }
                else if (srcChange.Reason == ChangeReason.DeleteObject && dstChange.Reason == ChangeReason.DeleteObject)
                {
                    this._finallyChangeDetail = dstChange;
                }
                else if (srcChange.Reason == ChangeReason.Create && dstChange.Reason == ChangeReason.Rotation)
                {
                    // A Create followed by a Rotation keeps the Create.
                    this._finallyChangeDetail = srcChange;
                }
                else if (srcChange.Reason == ChangeReason.Move && dstChange.Reason == ChangeReason.Rotation)
                {
                    this._finallyChangeDetail = dstChange;
                }
                else if (srcChange.Reason == ChangeReason.Rotation && dstChange.Reason == ChangeReason.Create)
                {
                    this._finallyChangeDetail = dstChange;
                }
                else if (srcChange.Reason == ChangeReason.Rotation && dstChange.Reason == ChangeReason.Rotation)
                {
                    this._finallyChangeDetail = dstChange;
                }
                else if (srcChange.Reason == ChangeReason.Rotation && dstChange.Reason == ChangeReason.Move)
                {
                    this._finallyChangeDetail = dstChange;
                }
                else if (srcChange.Reason == ChangeReason.Rotation && dstChange.Reason == ChangeReason.DeleteObject)
                {
                    // A Rotation followed by a delete keeps the Rotation.
                    this._finallyChangeDetail = srcChange;
                }
                else
                {
                    // Pairs that start with DeleteObject and end with Create or Rotation reach
                    // this throw.
                    throw new NotSupportedException(
                        $"Not support this change merge [{srcChange.Reason}] to [{dstChange.Reason}]");
                }
            }
            else if (srcChange != null)
            {
                // With one structural change, that change is the result whichever of the four
                // reasons it has.
                if (srcChange.Reason == ChangeReason.Create)
                {
                    this._finallyChangeDetail = srcChange;
                }
                else if (srcChange.Reason == ChangeReason.Move)
                {
                    this._finallyChangeDetail = srcChange;
                }
                else if (srcChange.Reason == ChangeReason.DeleteObject)
                {
                    this._finallyChangeDetail = srcChange;
                }
                else if (srcChange.Reason == ChangeReason.Rotation)
                {
                    this._finallyChangeDetail = srcChange;
                }
                else
                {
                    throw new NotSupportedException(
                        $"Not support this change merge [{srcChange.Reason}]");
                }
            }
            else if (renameChange != null)
            {
                // This is either the newest Rename or the RenameByChangeToken seen first.
                this._finallyChangeDetail = renameChange;
            }
            else
            {
                // An empty Details list ends here, so at least one detail must be present before
                // the result is read or compared.
                throw new NotSupportedException(
                    $"Not support this change merge [{this.Details.Count()}]");
            }
        }
    }

    /// <summary>
    /// 变化基类
    /// </summary>
    public class ChangeInfo
    {
        /// <summary>
        /// The base class holds no state and takes nothing from the change. Subclasses store the
        /// identifiers.
        /// </summary>
        protected ChangeInfo(Change change)
        {
        }

        protected ChangeInfo()
        {
        }
    }


    /// <summary>
    /// Identifies a changed web by its id, taken either from a ChangeWeb or given directly.
    /// </summary>
    public class ChangeWebInfo : ChangeInfo
    {

        public Guid WebId { get; private set; }

        public ChangeWebInfo(ChangeWeb change) : base(change)
        {
            this.WebId = change.WebId;
        }

        public ChangeWebInfo(Guid webId)
        {
            this.WebId = webId;
        }
    }

    /// <summary>
    /// Identifies a list by web id and list id. The Guid constructor is also the one used for view
    /// changes.
    /// </summary>
    public class ChangeListInfo : ChangeInfo
    {

        public Guid WebId { get; private set; }
        public Guid ListId { get; private set; }

        public ChangeListInfo(ChangeList change) : base(change)
        {
            this.WebId = change.WebId;
            this.ListId = change.ListId;
        }

        public ChangeListInfo(Guid webId, Guid listId)
        {
            this.WebId = webId;
            this.ListId = listId;
        }
    }

    /// <summary>
    /// Identifies an item by list id and item id. There is no web id.
    /// </summary>
    public class ChangeItemInfo : ChangeInfo
    {

        /// <summary>
        /// Set only by the package constructor and null for the other two constructors.
        /// </summary>
        public ListItemPackage Item { get; private set; }

        public Guid ListId { get; private set; }
        public int ItemId { get; private set; }

        public ChangeItemInfo(ChangeItem change) : base(change)
        {
            this.ListId = change.ListId;
            this.ItemId = change.ItemId;
        }

        public ChangeItemInfo(Guid listId, int listItemId)
        {
            this.ListId = listId;
            this.ItemId = listItemId;
        }

        public ChangeItemInfo(Guid listId, ListItemPackage item)
        {
            this.ListId = listId;
            // The item id is read from the package's ListItem, so item and its ListItem must not
            // be null.
            this.ItemId = item.ListItem.Id;
            this.Item = item;
        }
    }
}
