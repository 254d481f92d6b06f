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
        internal ItemId(string uniqueId, string changeKey = null) : base(uniqueId, changeKey)
        {
        }
    }

    public sealed class FolderId : ServiceId
    {
        internal FolderId(string uniqueId, string changeKey = null) : base(uniqueId, changeKey)
        {
        }
    }
}
