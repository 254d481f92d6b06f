/*
 * Read-only identity of a file, plus the list item Id and list Guid that hold it.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcFile
    {
        Guid UniqueId
        {
            get;
        }
        string Title
        {
            get;
        }
        int ListItemId
        {
            get;
        }
        Guid ListId
        {
            get;
        }
    }
}
