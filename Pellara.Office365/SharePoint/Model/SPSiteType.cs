/*
 * Byte-sized site category 0 to 2 (PUBLIC, PERSONAL, ALL), each with one alias name.
 */
namespace Pellara.Office365.SharePoint.Model
{
    public enum  SPSiteType:byte
    {
        PUBLIC = 0,
        PERSONAL=1,
        ALL=2, SharePoint = PUBLIC, PersonalSite = PERSONAL, SharePointTeamSite = ALL
    }
}
