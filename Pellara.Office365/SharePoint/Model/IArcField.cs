/*
 * Read-only identity of a field (Guid, title, internal name) plus a settable PID, exposed as
 * IMetaData.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
   public interface IArcField:IMetaData
    {
        Guid Id
        {
            get;
        }

        string Title
        {
            get;
        }

        string InternalName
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
