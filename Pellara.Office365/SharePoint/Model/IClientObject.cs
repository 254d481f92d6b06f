namespace Pellara.Office365.SharePoint.Model
{
    /// <summary>
    /// A SharePoint object that stands in the site tree (a web or a list), from the server or from the catalog.
    /// </summary>
    public interface IClientObject
    {
    }
}
