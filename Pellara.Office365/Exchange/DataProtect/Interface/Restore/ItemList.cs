using System.Collections.Generic;
using Pellara.Office365.Exchange.Data.Increment;

namespace Pellara.Office365.Exchange.DataProtect.Interface.Restore
{
    /// <summary>One page of the items of a folder to restore.</summary>
    public class ItemList
    {
        public IEnumerable<IItemDataSync> Items { get; set; }

        /// <summary>Whether more items follow this page.</summary>
        public bool MoreAvailable { get; set; }

        /// <summary>The offset of the next page.</summary>
        public int NextOffset { get; set; }

        /// <summary>The number of items of the folder to restore.</summary>
        public int TotalCount { get; set; }
    }
}
