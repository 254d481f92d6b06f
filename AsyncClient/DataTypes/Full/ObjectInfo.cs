using System;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Description of an engine object: its id, parent, view and data state
    /// </summary>
    public class ObjectInfo : IDataMarshal<mObjectInfo>
    {
        public UInt64 Id;
        public UInt64 RootId;
        public UInt64 SubId;
        public UInt32 Type;
        public mBaseID Parent;
        public int TypeView;
        public DataState DataState;
        public string Alias = "";

        /// <summary>
        /// Id of the described object, as the engine's commands take it
        /// </summary>
        public ObjId obj_id
        {
            get { return new ObjId { Id = Id, RootId = RootId, SubId = SubId, Type = Type, Parent = Parent }; }
        }

        public bool MarshalObject(ref mObjectInfo marshal)
        {
            marshal.id = Id;
            marshal.root_id = RootId;
            marshal.sub_id = SubId;
            marshal.type = Type;
            marshal.parent = Parent;
            marshal.type_view = TypeView;
            marshal.data_state = (int)DataState;
            marshal.alias = Alias;
            return true;
        }

        public bool UnmarshalObject(mObjectInfo marshal)
        {
            Id = marshal.id;
            RootId = marshal.root_id;
            SubId = marshal.sub_id;
            Type = marshal.type;
            Parent = marshal.parent;
            TypeView = marshal.type_view;
            DataState = (DataState)marshal.data_state;
            Alias = marshal.alias ?? "";
            return true;
        }

        public bool ReleaseObject(ref mObjectInfo marshal)
        {
            return true;
        }

        public override bool Equals(object obj)
        {
            ObjectInfo cmp = obj as ObjectInfo;
            return cmp != null && obj_id.Equals(cmp.obj_id) && TypeView == cmp.TypeView
                && DataState == cmp.DataState && Alias == cmp.Alias;
        }

        public override int GetHashCode()
        {
            return obj_id.GetHashCode();
        }
    }
}
