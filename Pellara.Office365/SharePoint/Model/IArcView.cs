/*
 * List view identity: a read-only Guid and title, plus a PID that callers may set.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcView : IMetaData
    {
        Guid Id
        {
            get;
        }

        string Title
        {
            get;
        }

        long PID
        {
            get; set;
        }
    }
}
