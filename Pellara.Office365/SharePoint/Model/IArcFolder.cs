/*
 * Read-only folder identity (name, Guid, list item Id) with a PID that callers may assign.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcFolder
    {
        string Name
        {
            get;
        }
        Guid UniqueId
        {
            get;
        }
        int ListItemId
        {
            get;
        }
        long PID
        {
            get;
            set;
        }
    }
}
