using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// A node of the tree (database, mailbox, folder)
    /// </summary>
    public class NodeInfo : IDataMarshal<mNodeInfo>
    {
        /// <summary>
        /// Initializers let a fresh node be marshalled or compared without null checks.
        /// </summary>
        public ObjectInfo Description = new ObjectInfo();
        public string Name = "";
        public List<string> SpecificNames = new List<string>();
        public uint Type;
        public int IconId;
        public ListMode ListMode;
        public byte CountType;
        public int ObjectsCount;
        public int SearchId;

        /// <summary>
        /// How node get into our list
        /// </summary>
        public ObjectSourcesTypes ObjectSource;

        public bool MarshalObject(ref mNodeInfo marshal)
        {
            Description.MarshalObject(ref marshal.description);
            marshal.name = Name;
            // The count and pointer are written together. SetStringList returns a null pointer for
            // an empty list, which FreeStringArray accepts.
            marshal.specific_names_size = SpecificNames.Count;
            // Each name becomes a BSTR. ReleaseObject frees them through FreeStringArray.
            marshal.specific_names = MarshalHelper.SetStringList(SpecificNames);
            marshal.type = Type;
            marshal.icon_id = IconId;
            // The enum crosses as its int value. The cast back in UnmarshalObject keeps
            // out-of-range values as they are.
            marshal.list_mode = (int)ListMode;
            marshal.count_type = CountType;
            marshal.objectsCount = ObjectsCount;
            marshal.search_id = SearchId;
            return true;
        }

        public bool UnmarshalObject(mNodeInfo marshal)
        {
            Description.UnmarshalObject(marshal.description);
            // A null native name becomes "", so Name.GetHashCode below has a string to work on.
            Name = marshal.name ?? "";
            SpecificNames = MarshalHelper.GetStringList(marshal.specific_names, marshal.specific_names_size);
            Type = marshal.type;
            IconId = marshal.icon_id;
            ListMode = (ListMode)marshal.list_mode;
            CountType = marshal.count_type;
            ObjectsCount = marshal.objectsCount;
            SearchId = marshal.search_id;
            return true;
        }

        public bool ReleaseObject(ref mNodeInfo marshal)
        {
            Description.ReleaseObject(ref marshal.description);
            MarshalHelper.FreeStringArray(marshal.specific_names, marshal.specific_names_size);
            return true;
        }

        public override bool Equals(object obj)
        {
            NodeInfo cmp = obj as NodeInfo;
            // SpecificNames must match in order. ObjectSource is left out of equality.
            return cmp != null && Description.Equals(cmp.Description) && Name == cmp.Name
                && SpecificNames.SequenceEqual(cmp.SpecificNames)
                && Type == cmp.Type && IconId == cmp.IconId && ListMode == cmp.ListMode
                && CountType == cmp.CountType && ObjectsCount == cmp.ObjectsCount && SearchId == cmp.SearchId;
        }

        public override int GetHashCode()
        {
            // Only Description and Name are hashed. Both are part of Equals, so equal nodes always
            // hash equal.
            return Description.GetHashCode() ^ Name.GetHashCode();
        }
    }

    /// <summary>
    /// A list of nodes sent at once
    /// </summary>
    public class NodesInfo : IDataMarshal<mNodesInfo>
    {
        public List<NodeInfo> Nodes = new List<NodeInfo>();

        public bool MarshalObject(ref mNodesInfo marshal)
        {
            marshal.count = Nodes.Count;
            marshal.nodes = MarshalHelper.SetNodeInfoList(MarshalDataConvert.ToList(Nodes));
            return true;
        }

        public bool UnmarshalObject(mNodesInfo marshal)
        {
            Nodes = MarshalDataConvert.ToList(MarshalHelper.GetNodeInfoList(marshal.nodes, marshal.count));
            return true;
        }

        /// <summary>
        /// Each node's own strings are released before the block is freed. The per-node pointers
        /// live inside the block and are lost once it is gone.
        /// </summary>
        public bool ReleaseObject(ref mNodesInfo marshal)
        {
            if (marshal.count > 0 && marshal.nodes != System.IntPtr.Zero)
            {
                int size = Marshal.SizeOf(typeof(mNodeInfo));
                for (int i = 0; i < marshal.count; i++)
                {
                    // The offset is computed in long. Node 3 lies at nodes + 3 * size.
                    System.IntPtr ptr = new System.IntPtr(marshal.nodes.ToInt64() + (long)i * size);
                    mNodeInfo node = (mNodeInfo)Marshal.PtrToStructure(ptr, typeof(mNodeInfo));
                    new NodeInfo().ReleaseObject(ref node);
                    Marshal.DestroyStructure(ptr, typeof(mNodeInfo));
                }
                Marshal.FreeHGlobal(marshal.nodes);
            }
            return true;
        }
    }
}
