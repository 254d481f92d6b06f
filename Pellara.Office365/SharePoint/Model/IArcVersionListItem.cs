/*
 * Settable record of a list item version (field values, version Id, item Id, file Guid), plus a
 * read-only Version of the same type.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcVersionListItem
    {
       string FieldValues
        {
            get;
            set;
        }

        int VersionId
        {
            get;
            set;
        }

        int ListItemId
        {
            get;
            set;
        }
        Guid FileId
        { get; set; }

        IArcVersionListItem Version
        {
            get;
        }
    }
}
