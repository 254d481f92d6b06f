using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;
using System;

namespace Pellara.Office365.SharePoint.Network.Model
{
    internal class ArcSiteWithClientObject : ClientObjectBase<Site>, IArcSite, IClientObject
    {
        private readonly Site _site = null;

        public ArcSiteWithClientObject(Site clientObject) : base(clientObject)
        {
            _site = clientObject;
        }

        public Guid Id
        {
            get { return _site.Id; }
        }

        public string ChangeToken
        {
            get { return _site.CurrentChangeToken.StringValue; }
        }
    }
}
