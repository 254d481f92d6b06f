using Pellara.Office365.Exchange.Data.Increment;

namespace Pellara.Office365.Exchange.EwsApi.Interface
{
    /// <summary>
    /// Where exported items are written (ItemToStorageHandler calls it from its writer thread): WriteStart, then the
    /// item's content in one or more buffers, then WriteComplete, which is called even when a write failed.
    /// </summary>
    public interface IExportItemsOper
    {
        void WriteStart(IItemDataSync item);

        void WriteBufferToStorage(IItemDataSync item, byte[] buffer, int length);

        void WriteComplete(IItemDataSync item);
    }
}
