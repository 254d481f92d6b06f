/*
 * List template identity: a Guid and a name, both read-only.
 */
using System;

namespace Pellara.Office365.SharePoint.Model
{
   public interface IArcListTemplate
    {
        Guid Id
        {
            get;
        }
        String Name
        {
            get;
        }
    }
}
