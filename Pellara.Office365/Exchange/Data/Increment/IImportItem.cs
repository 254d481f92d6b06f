/*
 * Describes an item to import: its size, id, display name, whether its content is Base64, and a
 * location resolved against a given working folder; ItemStorageType names the two storage forms.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Pellara.Office365.Exchange.Util;

namespace Pellara.Office365.Exchange.Data.Increment
{
    public enum ItemStorageType
    {
        OldDecodeFromBase64 = 0,
        NewWithBase64 = 1
    }

    public interface IImportItem
    {
        int Size { get; }
        string ItemId { get; }
        bool IsBase64 { get; }
        string GetLocation(string workingFolder);
        string DisplayName { get; }
    }
}
