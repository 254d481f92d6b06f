using System;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Id of an engine object (node or item); two ids of the same object are equal, so it serves as a dictionary key
    /// </summary>
    public class ObjId : IDataMarshal<mObjID>
    {
        public UInt64 Id;
        public UInt64 RootId;
        public UInt64 SubId;
        public UInt32 Type;
        public UInt64 Color;
        public mBaseID Parent;

        public bool MarshalObject(ref mObjID marshal)
        {
            marshal.id = Id;
            marshal.root_id = RootId;
            marshal.sub_id = SubId;
            marshal.type = Type;
            marshal.color = Color;
            marshal.parent = Parent;
            return true;
        }

        public bool UnmarshalObject(mObjID marshal)
        {
            Id = marshal.id;
            RootId = marshal.root_id;
            SubId = marshal.sub_id;
            Type = marshal.type;
            Color = marshal.color;
            Parent = marshal.parent;
            return true;
        }

        public bool ReleaseObject(ref mObjID marshal)
        {
            return true;
        }

        public override bool Equals(object obj)
        {
            ObjId cmp = obj as ObjId;
            return cmp != null && Id == cmp.Id && RootId == cmp.RootId
                && SubId == cmp.SubId && Type == cmp.Type;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode() ^ RootId.GetHashCode() ^ SubId.GetHashCode() ^ Type.GetHashCode();
        }
    }
}
