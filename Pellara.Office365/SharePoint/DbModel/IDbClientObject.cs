using Pellara.Office365.SharePoint.Model;

namespace Pellara.Office365.SharePoint.DbModel
{
    /// <summary>
    /// A SharePoint object of the site tree as the catalog holds it (a web or a list read from the catalog),
    /// as opposed to the object in server.
    /// </summary>
    public interface IDbClientObject : IClientObject
    {
    }
}
