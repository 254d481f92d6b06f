using System;
using Newtonsoft.Json;

namespace Pellara.Office365.SharePoint.Protect
{
    /// <summary>
    /// One change of a web, a list or a list item: why it changed and when.
    /// Details sort by their time, the oldest first (ChangeWithReason.Merge reads them in that order).
    /// </summary>
    public class ChangeDetail : IComparable, IComparable<ChangeDetail>
    {
        /// <summary>
        /// Newtonsoft uses this constructor when reading JSON, because both properties have private
        /// setters. The parameter names must keep matching the property names.
        /// </summary>
        [JsonConstructor]
        public ChangeDetail(ChangeReason reason, DateTime changeTime)
        {
            this.Reason = reason;
            this.ChangeTime = changeTime;
        }

        /// <summary>
        /// A change whose reason is given in the model's terms (the file collections of the list items, the catalog upgrade).
        /// </summary>
        public ChangeDetail(Model.ChangeReason reason, DateTime changeTime)
            : this(ToChangeReason(reason), changeTime)
        {
        }

        public ChangeReason Reason { get; private set; }

        public DateTime ChangeTime { get; private set; }

        /// <summary>
        /// Orders by ChangeTime only, so two details at the same time compare equal whatever their
        /// reasons. A null detail sorts first.
        /// </summary>
        public int CompareTo(ChangeDetail other)
        {
            if (other is null)
                return 1;

            return this.ChangeTime.CompareTo(other.ChangeTime);
        }

        /// <summary>
        /// Non-generic form for untyped sorting. Null sorts first, and any other type throws
        /// ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is null)
                return 1;

            if (obj is ChangeDetail other)
                return this.CompareTo(other);

            throw new ArgumentException(string.Format("Can not compare a change detail with [{0}].", obj.GetType().FullName));
        }

        public override string ToString()
        {
            // Milliseconds are kept so that details within the same second can still be told
            // apart.
            return string.Format("{0} at {1:yyyy-MM-dd HH:mm:ss.fff}", this.Reason, this.ChangeTime);
        }

        /// <summary>
        /// Add and AddInPlan both become Insert, and Ignore becomes NoChange (0). A model reason
        /// not listed here throws NotSupportedException.
        /// </summary>
        private static ChangeReason ToChangeReason(Model.ChangeReason reason)
        {
            switch (reason)
            {
                case Model.ChangeReason.Ignore:
                    return ChangeReason.NoChange;
                case Model.ChangeReason.Delete:
                    return ChangeReason.Delete;
                case Model.ChangeReason.Add:
                case Model.ChangeReason.AddInPlan:
                    return ChangeReason.Insert;
                case Model.ChangeReason.AddInMoveIn:
                    return ChangeReason.MoveIn;
                case Model.ChangeReason.Update:
                // the backed up file of the list item is missing: take the list item again
                case Model.ChangeReason.ListItemFileNotExist:
                    return ChangeReason.Update;
                case Model.ChangeReason.Rename:
                    return ChangeReason.Rename;
                case Model.ChangeReason.Restore:
                    return ChangeReason.Restore;
                default:
                    throw new NotSupportedException(string.Format("Not support the change reason [{0}].", reason));
            }
        }
    }
}
