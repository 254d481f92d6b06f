using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.Network.Model
{
    internal class ArcFieldLinkWithClientObject : ClientObjectBase<FieldLink>, IArcFieldLink
    {
        public ArcFieldLinkWithClientObject(FieldLink clientObject) : base(clientObject)
        {
        }
    }
}
