namespace Pellara.Office365.SharePoint.Model
{
    /// <summary>
    /// Permission metadata: users, groups, role definitions and role assignments.
    /// </summary>
    public interface IPermission
    {
    }
}
