/*
 * Collapses a stream of change records to one record per object and maps CSOM change types to the
 * backup's ChangeReason values.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint.Network;
using Pellara.Office365.SharePoint.DbModel;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.Util;
using Pellara.Office365.Log;

namespace Pellara.Office365.SharePoint.Protect.Backup.Util
{
    public static class ChangeUtils
    {
        /// <summary>
        /// MoveAway counts as a Delete from this location and MoveInto as a Move. Any change type
        /// not listed here makes GetChangeReason throw.
        /// </summary>
        private static Dictionary<ChangeType, ChangeReason> _mapping = new Dictionary<ChangeType, ChangeReason>
        {
            { ChangeType.Add               , ChangeReason.New },
            { ChangeType.DeleteObject      , ChangeReason.Delete },
            { ChangeType.MoveInto          , ChangeReason.Move },
            { ChangeType.Rename            , ChangeReason.Rename },
            { ChangeType.Restore           , ChangeReason.Restore },
            { ChangeType.Update            , ChangeReason.Modify },
            { ChangeType.MoveAway          , ChangeReason.Delete }
        };

        /// <summary>
        /// combine the same object's operation
        /// </summary>
        public static IEnumerable<ChangeWithReason> MergeChange<T>(IEnumerable<ChangeWithReason> allChanges, Func<ChangeWithReason, T> GetId)
        {
            // The first record seen for an id is kept and the Details of later records with that
            // id are appended to it in input order, so the first record is itself changed.
            // Example: ids X, Y, X give two records, with X holding both sets of details.
            Dictionary<T, ChangeWithReason> mergedChanges = new Dictionary<T, ChangeWithReason>();
            ChangeWithReason temp;
            foreach (ChangeWithReason change in allChanges)
            {
                T id = GetId(change);
                if (!mergedChanges.TryGetValue(id, out temp))
                {
                    mergedChanges.Add(id, change);
                }
                else
                {
                    temp.AddChangeDetails(change.Details);
                }
            }

            foreach (KeyValuePair<T, ChangeWithReason> kv in mergedChanges)
            {
                // Merge runs once per distinct id, after all details have been gathered.
                kv.Value.Merge();
            }

            return mergedChanges.Values;
        }

        /// <summary>
        /// Extension lookup that logs the unsupported type and then throws, instead of returning a
        /// default reason.
        /// </summary>
        public static ChangeReason GetChangeReason(this ChangeType changeType)
        {
            ChangeReason result;
            if (!_mapping.TryGetValue(changeType, out result))
            {
                string err = string.Format("Not support the change type [{0}].", changeType);
                LogFactory.LogInstance.WriteWarning(err);
                throw new Exception(err);
            }
            return result;
        }
    }
}
