using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace Pellara.Office365.SharePoint.DbModel.Hidden
{
    /// <summary>
    /// One DLP policy tip per list item, keyed by ListId with ListItemId; the ArcDlpPolicyTip
    /// fields become its columns.
    /// </summary>
    [Table("ArcListItemDlpPolicyTip")]
    /// <summary>
    /// The DlpPolicyTip of an item records the actions taken by a DLP policy
    /// </summary>
    public class ArcListItemDlpPolicyTip : ArcDlpPolicyTip
    {
        /// <summary>
        /// The identity of the list which holds the list item.
        /// </summary>
        [Key]
        public Guid ListId { get; set; }

        /// <summary>
        /// The identity of the list item.
        /// </summary>
        [Key]
        public int ListItemId { get; set; }
    }

    /// <summary>
    /// LastProcessedTime is a non-nullable DateTime, so a tip that was never processed saves as
    /// DateTime.MinValue. OverrideOptions is kept as a raw int.
    /// </summary>
    public class ArcDlpPolicyTip
    {
        /// <summary>
        /// The text that describes the applied actions.
        /// </summary>
        public string AppliedActionsText { get; set; }

        /// <summary>
        /// The generated DLP policy URL
        /// </summary>
        public string ComplianceUrl { get; set; }

        /// <summary>
        /// The description of the DLP policy
        /// </summary>
        public string GeneralText { get; set; }

        /// <summary>
        /// The last time that the list was generated for DLP policy tip.
        /// </summary>
        public DateTime LastProcessedTime { get; set; }

        /// <summary>
        /// The matched condition which could model to check the policy tip is correspond with this policy tip info.
        /// </summary>
        public string MatchedConditionDescriptions { get; set; }

        /// <summary>
        /// Override the option which could determine doestn items in list is override able.
        /// </summary>
        public int OverrideOptions { get; set; }

        /// <summary>
        /// Log the client browser country name back from header language field value to determine the language.
        /// </summary>
        public string TwoLetterISOLanguageName { get; set; }
    }
}
