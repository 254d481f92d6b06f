using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;
using System;

namespace Pellara.Office365.SharePoint.Network.Model
{
    internal class ArcViewWithClientObject : ClientObjectBase<View>, IArcView
    {
        private readonly View _view = null;

        public ArcViewWithClientObject(View clientObject) : base(clientObject)
        {
            _view = clientObject;
        }

        public long PID
        {
            get; set;
        }

        public Guid Id
        {
            get { return _view.Id; }
        }

        public string Title
        {
            get { return _view.Title; }
        }
    }
}
