namespace Pellara.Office365.SharePoint.Model
{
    /// <summary>
    /// A field link of a content type.
    /// </summary>
    public interface IArcFieldLink
    {
    }
}
