using Pellara.Office365.SharePoint.DbModel;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    using ChangeWithReason = Pellara.Office365.SharePoint.Protect.Backup.Util.ChangeWithReason;

    /// <summary>
    /// Pairs a stored web with its change reason and source change.
    /// </summary>
    public class ArcWebWithChange : ClientObjectWithChange<ArcWeb>
    {
        public ArcWebWithChange(ArcWeb web, ChangeReason changeReason, ChangeWithReason change)
            : base(web, changeReason, change)
        {
        }
    }
}
