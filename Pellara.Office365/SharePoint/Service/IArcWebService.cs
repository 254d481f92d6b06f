/*
 * Splits web work in two: IArcWebService processes a whole site by URL or a single web under a
 * SelectType, while the IArcWebServiceForClientData it exposes loads the data itself, namely the
 * site, a web, its subwebs and lists by URL and parent web, and a web's folders.
 */
using Pellara.Office365.Log;
using Pellara.Office365.SharePoint.Model;
using Pellara.Office365.SharePoint.Util;
using Pellara.Office365.Util;
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Service
{
    public interface IArcWebService
    {
        IArcWebServiceForClientData ServiceForClientData
        {
            get;
        }
        void DoForWeb(IArcWeb currentWeb, bool isRootWeb, SelectType selectType);
        void DoForSite(UriEx site);

    }

    public interface IArcWebServiceForClientData
    {
        IEnumerable<IArcWeb> LoadSubWebs(UriEx url, IArcWeb parentWeb, SelectType selectType);

        IEnumerable<IArcList> LoadLists(UriEx url, IArcWeb parentWeb, SelectType selectType);

        IArcWeb LoadWeb(UriEx webUrl, IArcWeb parentWeb, SelectType selectType);

        IEnumerable<IArcFolder> LoadWebFolders(IArcWeb parentWeb);

        IArcSite LoadSite(UriEx site);
    }
}
