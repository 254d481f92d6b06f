/*
 * Collapses all change records reported for one object into a single ChangeWithReason. Add, delete
 * and restore records fill one pair of slots, and rename and update records fill another. When the
 * add/delete/restore pair holds anything it decides the outcome, and any update is ignored.
 * Unknown change types are logged and thrown, and combinations with no rule throw
 * NotSupportedException.
 */
using Pellara.Office365.Log;
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Protect
{
    public static class ChangeUtils
    {
        public static ChangeWithReason MergeChange(IEnumerable<Change> changes)
        {
            Change addOrDelete = null, restoreAddOrRestoreDelete = null, restoreUpdate = null;

            foreach (Change change in changes)
            {
                switch (change.ChangeType)
                {
                    case ChangeType.Add:
                    case ChangeType.DeleteObject:
                    case ChangeType.Restore:
                        // The first add, delete or restore stays here and every later one
                        // overwrites the second slot. For example, Add, Restore, DeleteObject
                        // leaves the pair as Add and DeleteObject.
                        if (addOrDelete == null)
                        {
                            addOrDelete = change;
                        }
                        else
                        {
                            restoreAddOrRestoreDelete = change;
                        }
                        break;
                    // A rename always overwrites, but an update only fills an empty slot. So a
                    // rename wins over updates in either order, and otherwise the first update is
                    // kept.
                    case ChangeType.Rename:
                        restoreUpdate = change;
                        break;
                    case ChangeType.Update:
                        if (restoreUpdate == null)
                            restoreUpdate = change;
                        break;
                    default:
                        // Any other change type makes the whole merge fail rather than being
                        // skipped.
                        string msg = string.Format("Not support the change type [{0}] for the change [{1}][{2}][{3}].", change.ChangeType, change.GetType().FullName, change.Time, change.SiteId);
                        LogFactory.LogInstance.WriteWarning(msg);
                        throw new Exception(msg);
                }
            }

            // With two records the pair is read as first-then-last. For example, Add then
            // DeleteObject reports the delete record, while DeleteObject then Restore reports
            // RestoreUpdate.
            if (addOrDelete != null && restoreAddOrRestoreDelete != null)
            {
                // 1. Add -> change
                if (addOrDelete.ChangeType == ChangeType.Add && restoreAddOrRestoreDelete.ChangeType == ChangeType.DeleteObject)
                    return new ChangeWithReason(restoreAddOrRestoreDelete, ChangeReason.Delete);
                // Add followed by a restore keeps the original add record, not the restore.
                if (addOrDelete.ChangeType == ChangeType.Add && restoreAddOrRestoreDelete.ChangeType == ChangeType.Restore)
                    return new ChangeWithReason(addOrDelete, ChangeReason.Add);

                //2. DeleteObject -> change
                if (addOrDelete.ChangeType == ChangeType.DeleteObject && restoreAddOrRestoreDelete.ChangeType == ChangeType.Restore)
                    return new ChangeWithReason(restoreAddOrRestoreDelete, ChangeReason.RestoreUpdate);
                if (addOrDelete.ChangeType == ChangeType.Restore && restoreAddOrRestoreDelete.ChangeType == ChangeType.DeleteObject)
                    return new ChangeWithReason(restoreAddOrRestoreDelete, ChangeReason.Delete);
                if (addOrDelete.ChangeType == ChangeType.DeleteObject && restoreAddOrRestoreDelete.ChangeType == ChangeType.DeleteObject)
                    return new ChangeWithReason(restoreAddOrRestoreDelete, ChangeReason.Delete);
                if (addOrDelete.ChangeType == ChangeType.Restore && restoreAddOrRestoreDelete.ChangeType == ChangeType.Restore)
                    return new ChangeWithReason(restoreAddOrRestoreDelete, ChangeReason.RestoreAdd);

                // Pairs whose last record is an Add, such as DeleteObject then Add, match no rule
                // and end here.
                throw new NotSupportedException(string.Format("Not support this change merge [{0}] to [{1}]", addOrDelete.ChangeType, restoreAddOrRestoreDelete.ChangeType));
            }

            if (addOrDelete != null)
            {
                // only add -> change or only delete -> change or only restore
                if (addOrDelete.ChangeType == ChangeType.Add)
                    return new ChangeWithReason(addOrDelete, ChangeReason.Add);
                if (addOrDelete.ChangeType == ChangeType.DeleteObject)
                    return new ChangeWithReason(addOrDelete, ChangeReason.Delete);
                if (addOrDelete.ChangeType == ChangeType.Restore)
                    return new ChangeWithReason(addOrDelete, ChangeReason.RestoreAdd);

                throw new NotSupportedException(string.Format("Not support this change merge [{0}]", addOrDelete.ChangeType));
            }

            if (restoreUpdate != null)
            {
                // Only a rename or update was seen: an update maps to Update and a rename to
                // SystemUpdate.
                return new ChangeWithReason(restoreUpdate, restoreUpdate.ChangeType == ChangeType.Update ? ChangeReason.Update : ChangeReason.SystemUpdate);
            }

            // Reached only for an empty sequence, since every other input has returned or thrown
            // above, so the count shown is 0.
            throw new NotSupportedException(string.Format("Not support this change merge [{0}]", changes.Count()));
        }
    }
}
