using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Pellara.Office365.Exchange.Com.Impl
{
    /// <summary>What an ExchangeObjectIds names: a mailbox, a folder or an item.</summary>
    public enum ComponentType
    {
        Mailbox = 0,
        Folder = 1,
        Item = 2,
    }

    /// <summary>The kind of object a restore item is, as the restore XML names it.</summary>
    public enum ItemType
    {
        Mailbox,
        NormalFolder,
        Item,
    }

    public static class ConvertUtil
    {
        /// <summary>
        /// The ExchangeObjectIds of a restore item: base64 of the mailbox guid (16 bytes), the folder's UniqueId and the
        /// item's UniqueId (8 bytes each, little endian, -1 when there is none) and the component type (4 bytes).
        /// </summary>
        public static string GetBase64(Guid mailboxId, long folderUniqueId, long itemUniqueId, int componentType)
        {
            byte[] bytes = mailboxId.ToByteArray()
                .Concat(BitConverter.GetBytes(folderUniqueId))
                .Concat(BitConverter.GetBytes(itemUniqueId))
                .Concat(BitConverter.GetBytes(componentType)).ToArray();
            return Convert.ToBase64String(bytes);
        }
    }

    /// <summary>
    /// One &lt;Item&gt; of the restore XML: a whole mailbox, a folder with all below it, or one item, named by its
    /// ExchangeObjectIds (ConvertUtil.GetBase64).
    /// </summary>
    public class RestoreItem
    {
        private const int IdsLength = 36;

        [XmlElement(ElementName = "ExchangeObjectIds")]
        public string ExchangeObjectIds { get; set; }

        [XmlElement(ElementName = "ItemName")]
        public string ItemName { get; set; }

        [XmlElement(ElementName = "ItemType")]
        public ItemType ItemType { get; set; }

        public Guid GetMailboxId()
        {
            return new Guid(GetIds().Take(16).ToArray());
        }

        public bool TryGetFolderUniqueId(out long uniqueId)
        {
            uniqueId = BitConverter.ToInt64(GetIds(), 16);
            return uniqueId >= 0;
        }

        public long GetFolderUniqueId()
        {
            long uniqueId;
            if (!TryGetFolderUniqueId(out uniqueId))
            {
                throw new ArgumentException(string.Format("The restore item [{0}] names no folder.", ItemName));
            }
            return uniqueId;
        }

        public bool TryGetItemUniqueId(out long uniqueId)
        {
            uniqueId = BitConverter.ToInt64(GetIds(), 24);
            return uniqueId >= 0;
        }

        public long GetItemUniqueId()
        {
            long uniqueId;
            if (!TryGetItemUniqueId(out uniqueId))
            {
                throw new ArgumentException(string.Format("The restore item [{0}] names no item.", ItemName));
            }
            return uniqueId;
        }

        private byte[] GetIds()
        {
            byte[] ids = Convert.FromBase64String(ExchangeObjectIds ?? string.Empty);
            if (ids.Length != IdsLength)
            {
                throw new FormatException(string.Format("The ExchangeObjectIds [{0}] of restore item [{1}] is not valid.", ExchangeObjectIds, ItemName));
            }
            return ids;
        }
    }

    /// <summary>
    /// &lt;RestoredItems&gt; of the restore XML: PathType ("original_server", or another value for the alternate location),
    /// NameCollision ("0": keep an existing item, otherwise overwrite it) and the items.
    /// </summary>
    public class RestoreItemCollection
    {
        [XmlElement(ElementName = "PathType")]
        public string PathType { get; set; }

        [XmlElement(ElementName = "NameCollision")]
        public string NameCollision { get; set; }

        [XmlArray(ElementName = "Items")]
        [XmlArrayItem(ElementName = "Item")]
        public List<RestoreItem> Items { get; set; }

        public static string GetItemString(RestoreItemCollection items)
        {
            return string.Format("PathType:[{0}], NameCollision:[{1}], Items:[{2}]", items.PathType, items.NameCollision,
                string.Join("; ", (items.Items ?? new List<RestoreItem>()).Select(m => string.Format("{0} ({1}, {2})", m.ItemName, m.ItemType, m.ExchangeObjectIds))));
        }
    }
}
