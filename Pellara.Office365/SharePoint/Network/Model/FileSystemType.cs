namespace Pellara.Office365.SharePoint.Network.Model
{
    /// <summary>
    /// What a list item stands for, with the values of the client object model's FileSystemObjectType
    /// (the catalogs store them as ArcListItem.FileSystemObjectType).
    /// </summary>
    public enum FileSystemType
    {
        File = 0,
        Folder = 1,
    }
}
