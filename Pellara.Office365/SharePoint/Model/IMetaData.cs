namespace Pellara.Office365.SharePoint.Model
{
    /// <summary>
    /// Metadata of a web or a list: fields, views, content types, users, groups, role definitions and assignments.
    /// </summary>
    public interface IMetaData
    {
    }
}
