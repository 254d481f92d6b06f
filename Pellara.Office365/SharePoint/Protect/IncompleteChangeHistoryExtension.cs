using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Pellara.Office365.SharePoint.DbModel;

namespace Pellara.Office365.SharePoint.Protect
{
    /// <summary>
    /// The changes of a web, list or list item whose backup did not complete, kept in the ChangeHistory column of
    /// its incomplete row (JSON) so that the next backup takes them again.
    /// </summary>
    public static class IncompleteChangeHistoryExtension
    {
        /// <summary>
        /// Each of the three row types stores its changes as a JSON array in its own ChangeHistory
        /// column. Only the row type differs between these pairs.
        /// </summary>
        public static void SetChangeHistory(this ArcWebIncomplete incomplete, IEnumerable<ChangeDetail> details)
        {
            incomplete.ChangeHistory = Serialize(details);
        }

        public static IEnumerable<ChangeDetail> GetChangeDetails(this ArcWebIncomplete incomplete)
        {
            return Deserialize(incomplete.ChangeHistory);
        }

        public static void SetChangeHistory(this ArcListIncomplete incomplete, IEnumerable<ChangeDetail> details)
        {
            incomplete.ChangeHistory = Serialize(details);
        }

        public static IEnumerable<ChangeDetail> GetChangeDetails(this ArcListIncomplete incomplete)
        {
            return Deserialize(incomplete.ChangeHistory);
        }

        public static void SetChangeHistory(this ArcListItemIncomplete incomplete, IEnumerable<ChangeDetail> details)
        {
            incomplete.ChangeHistory = Serialize(details);
        }

        public static IEnumerable<ChangeDetail> GetChangeDetails(this ArcListItemIncomplete incomplete)
        {
            return Deserialize(incomplete.ChangeHistory);
        }

        private static string Serialize(IEnumerable<ChangeDetail> details)
        {
            // A null sequence stores null. Reading that back gives a single Update entry, not an
            // empty list.
            if (details == null)
                return null;

            // ToList makes a lazy sequence serialize as a JSON array, the shape Deserialize
            // expects.
            return JsonConvert.SerializeObject(details.ToList());
        }

        private static IEnumerable<ChangeDetail> Deserialize(string changeHistory)
        {
            List<ChangeDetail> details = null;
            if (!string.IsNullOrWhiteSpace(changeHistory))
                details = JsonConvert.DeserializeObject<List<ChangeDetail>>(changeHistory);

            // an incomplete object without history is taken again as updated
            if (details == null || details.Count == 0)
                details = new List<ChangeDetail>(1) { new ChangeDetail(ChangeReason.Update, DateTime.MinValue) };

            // Never null or empty: at least one entry is always returned.
            return details;
        }
    }
}
