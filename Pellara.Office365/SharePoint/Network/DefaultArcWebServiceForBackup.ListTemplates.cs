using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Network.Model;
using Pellara.Office365.SharePoint.Network.Utils;

namespace Pellara.Office365.SharePoint.Network
{
	internal partial class DefaultArcWebServiceForBackup
	{
		public IEnumerable<IArcListTemplate> LoadWebListTemplates(IArcWeb parentWeb)
		{
			var m = parentWeb as ArcWebWithClientObject;
			IEnumerable<IArcListTemplate> result = null;

			// Templates already loaded on the client object are reused as they are. Otherwise only
			// FeatureId and Name are loaded, so other template properties cannot be read from the
			// result.
			if (ClientObjectCollectionUtils.IsCollectionValid(m.ClientObject.ListTemplates))
			{
				result = this.DataConvertToArc.Convert(m.ClientObject.ListTemplates);
			}
			else
			{
				// The pool comes from RootUrl, while the query itself runs against parentWeb.Url.
				var context = SharePointContextPool.GetInstance(this.RootUrl);
				context.ExecuteQuery(parentWeb.Url, (clientContext) =>
				{
					var listTemplates = clientContext.LoadQuery(clientContext.Web.ListTemplates.Include(t => t.FeatureId, t => t.Name));
					clientContext.ExecuteQuery();

					result = this.DataConvertToArc.Convert(listTemplates);
				}, "Load web [{0}] list templates", parentWeb.Url);
			}

			return result;
		}
	}
}
