// Stand-in for the EWS Managed API: the ids of items and folders (UniqueId and ChangeKey, as the server gives
// them). Only the members the project reads; the stand-in service creates them.
namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class ServiceId
    {
        internal ServiceId(string uniqueId, string changeKey)
        {
            UniqueId = uniqueId;
            ChangeKey = changeKey;
        }

        public string UniqueId { get; private set; }

        public string ChangeKey { get; private set; }

        public override string ToString()
        {
            return UniqueId ?? string.Empty;
        }
    }

    public sealed class ItemId : ServiceId
    {
        public ItemId(string uniqueId) : this(uniqueId, null)
        {
        }

        internal ItemId(string uniqueId, string changeKey) : base(uniqueId, changeKey)
        {
        }
    }

    public sealed class FolderId : ServiceId
    {
        public FolderId(string uniqueId) : this(uniqueId, null)
        {
        }

        internal FolderId(string uniqueId, string changeKey) : base(uniqueId, changeKey)
        {
        }
    }
}
