using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;
using System.Collections.Generic;
using System.Linq;

namespace Pellara.Office365.SharePoint.Network.Model
{
    internal class ArcContentTypeWithClientObject : ClientObjectBase<ContentType>, IArcContentType
    {
        private readonly ContentType _contentType = null;
        private IEnumerable<IArcFieldLink> _fieldLinks = null;

        public ArcContentTypeWithClientObject(ContentType clientObject) : base(clientObject)
        {
            _contentType = clientObject;
        }

        public long PID
        {
            get; set;
        }

        public string ContentTypeId
        {
            get { return _contentType.Id.StringValue; }
        }

        public string Name
        {
            get { return _contentType.Name; }
        }

        /// <summary>
        /// The field links of the content type (read from it the first time, unless set before).
        /// </summary>
        public IEnumerable<IArcFieldLink> FieldLinks
        {
            get
            {
                if (_fieldLinks == null)
                {
                    _fieldLinks = _contentType.FieldLinks.Select(m => new ArcFieldLinkWithClientObject(m)).ToList();
                }
                return _fieldLinks;
            }
            set { _fieldLinks = value; }
        }
    }
}
