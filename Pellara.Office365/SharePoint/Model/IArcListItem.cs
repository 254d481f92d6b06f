/*
 * Read-only client view of a list item: integer Id, parent list Guid, title, attachment and file
 * flags, an integer FileSystemType, and relative and directory URLs.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcListItem : IClientObject
    {
        int Id
        {
            get;
        }

        Guid ParentListId
        {
            get;
        }

        string Client_Title
        {
            get;
        }

        bool HasAttachments
        {
            get;
        }

        bool HasFile
        {
            get;
        }

        int FileSystemType
        {
            get;
        }

        string RelativeUrl { get; }

        string RelativeDirUrl { get; }
    }
}
