/*
 * List category codes; apart from NormalList (0), each value is a single bit.
 */
namespace Pellara.Office365.SharePoint.Util
{
    public enum ListType :int
    {
        NormalList=0,
        DocumentList=1,
        AssertList=2,
        ApplicationList=4,
        SystemList=8
    }
}
