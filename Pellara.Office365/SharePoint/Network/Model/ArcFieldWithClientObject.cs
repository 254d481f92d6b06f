using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;
using System;

namespace Pellara.Office365.SharePoint.Network.Model
{
    internal class ArcFieldWithClientObject : ClientObjectBase<Field>, IArcField
    {
        private readonly Field _field = null;

        public ArcFieldWithClientObject(Field clientObject) : base(clientObject)
        {
            _field = clientObject;
        }

        public long PID
        {
            get; set;
        }

        public Guid Id
        {
            get { return _field.Id; }
        }

        public string Title
        {
            get { return _field.Title; }
        }

        public string InternalName
        {
            get { return _field.InternalName; }
        }
    }
}
