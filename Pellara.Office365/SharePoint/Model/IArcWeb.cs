/*
 * Web view: a read-only Guid, parent web Guid, title and URL, plus a PID that callers may set.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcWeb : IClientObject
    {
        Guid Id
        {
            get;
        }

        Guid ParentWebId
        {
            get;
        }

        String Title
        {
            get;
        }
        String Url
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
