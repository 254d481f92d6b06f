/*
 * Describes where an object sits: its id, the chain of nodes leading to it and its file-system
 * path. MarshalObject copies the id and path, then stores the node count and an unmanaged node
 * list built by MarshalHelper. UnmarshalObject rebuilds Nodes from that list and the count, then
 * fills Id in place. ReleaseObject frees the node list and lets Id release its own parts.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    public class ObjectPath : IDataMarshal<mObjectPath>
    {
        public ObjId Id;
        public List<NodeInfo> Nodes; // Путь до объекта, начиная с корня (так что Nodes.Count - это его глубина)
        public String Path; // FS-путь данного объекта

        public ObjectPath()
        {
            Nodes = new List<NodeInfo>();
            Id = new ObjId();
            Path = "";
        }

        #region IDataMarshal<mObjectPath> Members

        public bool MarshalObject(ref mObjectPath marshal)
        {
            Id.MarshalObject(ref marshal.id);
            marshal.path = Path;

            // The count goes with the pointer so UnmarshalObject and ReleaseObject know how many
            // nodes the block holds.
            marshal.nodesCount = Nodes.Count;
            marshal.nodes =
                MarshalHelper.SetNodeInfoList(MarshalDataConvert.ToList(Nodes));

            return true;
        }
        
        
        /// <summary>
        /// Nodes is replaced by a new list, while Id is filled in place and Path is taken as is.
        /// </summary>
        public bool UnmarshalObject(mObjectPath marshal)
        {
            List<mNodeInfo> lni = MarshalHelper.GetNodeInfoList(
                marshal.nodes, marshal.nodesCount);
            Nodes = MarshalDataConvert.ToList(lni);


            Id.UnmarshalObject(marshal.id);
            Path = marshal.path;

            return true;
        }


        

        /// <summary>
        /// Frees the node block only when the count is positive and the pointer is non-zero, then
        /// releases the id.
        /// </summary>
        public bool ReleaseObject(ref mObjectPath marshal)
        {
            if (marshal.nodesCount > 0 && marshal.nodes != new IntPtr(0))
            {
                Marshal.FreeHGlobal(marshal.nodes);
            }
            Id.ReleaseObject(ref marshal.id);
            return true;
        }

        #endregion


        #region Equals Members
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            ObjectPath data = obj as ObjectPath;
            if (data == null)
            {
                return false;
            }

            // Id, Path and node count are checked before the nodes are compared pairwise by index,
            // so order matters.
            bool isEqual = Id.Equals(data.Id)
                            && Path == data.Path
                            && Nodes.Count.Equals(data.Nodes.Count);
            if (!isEqual)
            {
                return false;
            }

            for (int i = 0; i < Nodes.Count; i++)
            {
                if (!Nodes[i].Equals(data.Nodes[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            // Uses the node count rather than the nodes, so paths that Equals accepts always hash
            // alike.
            return Id.GetHashCode()
                ^ Path.GetHashCode()
                ^ Nodes.Count.GetHashCode();
        }
        #endregion
    }
}
