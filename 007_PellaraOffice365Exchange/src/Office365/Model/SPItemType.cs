using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Model
{
    public enum SPItemType : byte
    {
        Web = 0,//web/subweb
        List = 1,
        ListItem = 2,
        Folder = 3,
        File = 4
    }
}
