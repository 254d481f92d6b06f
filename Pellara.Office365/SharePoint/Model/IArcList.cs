/*
 * Client view of a list: read-only Guid, parent web Guid, title, integer BaseTemplate, hidden
 * flag, item count and attachment setting, plus a PID that callers may set.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcList : IClientObject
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
        int BaseTemplate
        {
            get;
        }

        long PID
        {
            get;
            set;
        }

        bool Hidden
        {
            get;
        }

        int ItemCount
        {
            get;
        }

        bool EnableAttachment
        {
            get;
        }
    }
}
