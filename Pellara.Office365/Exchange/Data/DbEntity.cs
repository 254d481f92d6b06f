/*
 * Shared enums and small interfaces for catalog data: the database kind, an ItemKind tag numbering
 * organization, mailbox, folder and item 0 to 3 with None apart at 100, the id, name and kind
 * every item exposes, and a start time.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Pellara.Office365.Exchange.Data.Mail;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Exchange.Util.Setting;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;
using Pellara.Office365.Log;
using System.Linq.Expressions;

namespace Pellara.Office365.Exchange.Data
{
    public enum DatabaseType
    {
        SqLite = 1,
        SqlServer = 2
    }


    public enum ItemKind : byte
    {
        None = 100,
        Organization = 0,
        Mailbox = 1,
        Folder = 2,
        Item = 3,
    }

    

    public interface IItemBase
    {
         string Id { get; set; }
         string DisplayName { get; set; }
         ItemKind ItemKind { get; set; }
    }

   public interface ICatalogInfo
   {
       DateTime StartTime { get; }
   }
    
}
