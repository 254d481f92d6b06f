namespace Pellara.Office365.SharePoint.Util
{
    public enum SelectType:int
    {
        None=0,
        UnSelect=1,
        ItsChildSelected=2,
        ItsParentSelected=3,
        DirectSelect=4
    }
}
