/*
 * Selection state of a node, values 0 to 5, with several alias names for most values.
 */
namespace Pellara.Office365.SharePoint.Util
{
    public enum SelectType:int
    {
        None=0,
        UnSelect=1,
        ItsChildSelected=2,
        ItsParentSelected=3,
        DirectSelect=4,
        CURRENT_FOLDER=5,
        NONE = None,
        NotSelected = UnSelect, Skipped = UnSelect, ParentSelectedClosely = UnSelect,
        /// <summary>
        /// Unselected is an alias of ItsChildSelected (2), not of UnSelect (1), so the two
        /// spellings compare unequal.
        /// </summary>
        ChildenSelected = ItsChildSelected, Unselected = ItsChildSelected, SelectAll = ItsChildSelected, RestoreItemNoAttachmentFolder = ItsChildSelected,
        AllSelected = ItsParentSelected, EACH_ITEM = ItsParentSelected, SelectOnlyFolder = ItsParentSelected,
        Selected = DirectSelect, BackupYes = DirectSelect, ALL = DirectSelect, RestoreWhole = DirectSelect, SelectOnlyListItems = DirectSelect,
    }
}
