using System.Collections.Generic;
using System.Linq;
using Pellara.Office365.Exchange.Data.Increment;

namespace Pellara.Office365.Exchange.StorageAccess.MountSession.EF.Data
{
    /// <summary>Turns the items a backup got from EWS into catalog rows.</summary>
    internal class DataConvert
    {
        public List<ItemSyncModel> ConvertToItemModel(IEnumerable<IItemDataSync> items)
        {
            return items.Select(item =>
            {
                var model = new ItemSyncModel();
                model.Clone(item, true);
                return model;
            }).ToList();
        }
    }
}
