using Pellara.Office365.SharePoint.DbModel;

namespace Pellara.Office365.SharePoint.Protect.Backup
{
    using ChangeWithReason = Pellara.Office365.SharePoint.Protect.Backup.Util.ChangeWithReason;

    /// <summary>
    /// Pairs a stored list with its change reason and source change.
    /// </summary>
    public class ArcListWithChange : ClientObjectWithChange<ArcList>
    {
        public ArcListWithChange(ArcList list, ChangeReason changeReason, ChangeWithReason change)
            : base(list, changeReason, change)
        {
        }
    }
}
