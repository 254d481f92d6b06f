/*
 * Byte-sized kind of SharePoint object, Web through Attachment (0 to 5), with many alias names
 * mapped onto those six values.
 */
using System.Collections.Generic;

namespace Pellara.Office365.SharePoint.Model
{
    public enum SPItemType : byte
    {
        Web = 0,//web/subweb
        List = 1,
        ListItem = 2,
        Folder = 3,
        File = 4,
        Attachment = 5,
        SiteCollection = Web,
        /// <summary>
        /// None, Unknown and SiteCollection are all 0, the same as Web, so a default value cannot
        /// be told apart from a web.
        /// </summary>
        None = Web,
        WEB = Web, SPWeb = Web, WebNormal = Web,
        LIST = List,
        ITEM = ListItem, Item = ListItem, LIST_ITEM = ListItem, SPItem = ListItem,
        FOLDER = Folder, LIST_FOLDER = Folder,
        FILE = File, LIST_FILE = File,
        ATTACHMENT = Attachment,
        SITE_COLLECTION = SiteCollection, SiteRoot = SiteCollection,
        Unknown = None,
    }
}
