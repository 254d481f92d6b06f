/*
 * Declares looking up a web's list template by feature id and fetching a web by URL and id.
 */
using System;
using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.Protect
{
    public interface IWebServiceNetworkForRestore
    {
        ListTemplate GetListTemplate(Web web, Guid listTemplateFeatureId);
        Web QueryWeb(string webUrl, Guid webId);
    }
}
