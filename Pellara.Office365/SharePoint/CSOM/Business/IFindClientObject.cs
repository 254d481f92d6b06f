using Microsoft.SharePoint.Client;

namespace Pellara.Office365.SharePoint.CSOM.Business
{
    /// <summary>Finds a client object under the web at the url by the given values (a list by its title, ...); null when it is not there.</summary>
    public interface IFindClientObject<T> where T : ClientObject
    {
        T FindClientObject(string url, params string[] findParams);
    }
}
