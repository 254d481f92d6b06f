/*
 * Content type metadata with a read-only id and name, a settable PID and a replaceable sequence of
 * field links.
 */
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Model
{
    public interface IArcContentType : IMetaData
    {
        string ContentTypeId
        {
            get;
        }

        string Name
        {
            get;
        }

        long PID
        {
            get;
            set;
        }
        IEnumerable<IArcFieldLink> FieldLinks
        {
            get;
            set;
        }
    }
}
