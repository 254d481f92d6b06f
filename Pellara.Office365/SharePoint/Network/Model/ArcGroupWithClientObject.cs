using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.Network.Model
{
    internal class ArcGroupWithClientObject : ClientObjectBase<Group>, IArcGroup
    {
        private readonly Group _group = null;

        public ArcGroupWithClientObject(Group clientObject) : base(clientObject)
        {
            _group = clientObject;
        }

        public int Id
        {
            get { return _group.Id; }
        }

        public string Title
        {
            get { return _group.Title; }
        }
    }
}
