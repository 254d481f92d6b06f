/*
 * Sync status, change key and unique id shared by synced records, plus a create-action enum.
 */
using System;

namespace Pellara.Office365.Exchange.Data.Increment
{
    public interface IDataSync 
    {
        string SyncStatus { get; set; }
        string ChangeKey { get; set; }
        Int64 UniqueId { get; set; }
    }

    public enum CreateActionType : byte { CreateNew, Update, UpdateOrCreate, None }
}
