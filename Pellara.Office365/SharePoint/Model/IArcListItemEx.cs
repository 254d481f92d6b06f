/*
 * Adds a settable FieldValues string and a file Guid to the list item, and redeclares both URL
 * properties with setters that hide the base getters.
 */
namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcListItemEx : IArcListItem
    {
        string FieldValues
        {
            get;
            set;
        }

        string RelativeUrl
        {
            get;
            set;
        }

        string RelativeDirUrl
        {
            get;
            set;
        }

        System.Guid FileId
        {
            get;
        }
    }
}
