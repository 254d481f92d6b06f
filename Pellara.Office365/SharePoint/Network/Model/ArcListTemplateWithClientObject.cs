using Pellara.Office365.SharePoint.Model;
using Microsoft.SharePoint.Client;
using System;

namespace Pellara.Office365.SharePoint.Network.Model
{
    /// <summary>
    /// A list template a web offers; its Id is the id of the feature that installs it.
    /// </summary>
    internal class ArcListTemplateWithClientObject : ClientObjectBase<ListTemplate>, IArcListTemplate
    {
        private readonly ListTemplate _listTemplate = null;

        public ArcListTemplateWithClientObject(ListTemplate clientObject) : base(clientObject)
        {
            _listTemplate = clientObject;
        }

        public Guid Id
        {
            get { return _listTemplate.FeatureId; }
        }

        public string Name
        {
            get { return _listTemplate.Name; }
        }
    }
}
