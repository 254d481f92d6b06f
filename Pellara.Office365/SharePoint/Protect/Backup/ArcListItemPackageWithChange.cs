namespace Pellara.Office365.SharePoint.Protect.Backup
{
    using ChangeWithReason = Pellara.Office365.SharePoint.Protect.Backup.Util.ChangeWithReason;

    /// <summary>
    /// Pairs a list item package with its change reason and source change.
    /// </summary>
    public class ArcListItemPackageWithChange : ClientObjectWithChange<ListItemPackage>
    {
        public ArcListItemPackageWithChange(ListItemPackage listItem, ChangeReason changeReason, ChangeWithReason change)
            : base(listItem, changeReason, change)
        {
        }
    }
}
