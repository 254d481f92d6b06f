/*
 * Item shape with parent folder, creation time, id, untyped content in Data, an item class string,
 * two sizes and a location.
 */
using System;

namespace Pellara.Office365.Exchange.Data.Mail
{
    public interface IItemData : IItemBase
    {
        string ParentFolderId { get; set; }
        DateTime? CreateTime { get; set; }

        string ItemId { get; set; }

        object Data { get; set; }

        string ItemClass { get; set; }

        int Size { get; set; }

        int ActualSize { get; set; }

        string Location { get; set; }
    }
}
