using System;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Full;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.SearchSystem
{
    /// <summary>
    /// An item found by a search, with its index in the search results
    /// </summary>
    public class SearchResultInfo : ObjectInfo, IDataMarshal<mSearchResult>
    {
        public UInt64 Color;
        public UInt64 MessageIndex;

        public bool MarshalObject(ref mSearchResult marshal)
        {
            marshal.id = Id;
            marshal.root_id = RootId;
            marshal.sub_id = SubId;
            marshal.type = Type;
            marshal.color = Color;
            marshal.parent = Parent;
            marshal.type_view = TypeView;
            marshal.data_state = (int)DataState;
            marshal.alias = Alias;
            marshal.message_index = MessageIndex;
            return true;
        }

        public bool UnmarshalObject(mSearchResult marshal)
        {
            Id = marshal.id;
            RootId = marshal.root_id;
            SubId = marshal.sub_id;
            Type = marshal.type;
            Color = marshal.color;
            Parent = marshal.parent;
            TypeView = marshal.type_view;
            DataState = (DataState)marshal.data_state;
            Alias = marshal.alias ?? "";
            MessageIndex = marshal.message_index;
            return true;
        }

        public bool ReleaseObject(ref mSearchResult marshal)
        {
            return true;
        }

        public override bool Equals(object obj)
        {
            SearchResultInfo cmp = obj as SearchResultInfo;
            return cmp != null && base.Equals(obj) && Color == cmp.Color && MessageIndex == cmp.MessageIndex;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() ^ MessageIndex.GetHashCode();
        }
    }
}
