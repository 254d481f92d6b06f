using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.Network.Model
{
    internal class ArcUserWithClientObject : ClientObjectBase<User>, IArcUser
    {
        private readonly User _user = null;

        public ArcUserWithClientObject(User clientObject) : base(clientObject)
        {
            _user = clientObject;
        }

        public int Id
        {
            get { return _user.Id; }
        }

        public string Title
        {
            get { return _user.Title; }
        }
    }
}
