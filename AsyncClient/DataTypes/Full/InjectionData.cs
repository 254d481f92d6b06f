/*
 * Describes a block of data given by a pointer and a byte size, tagged with two object ids.
 * MarshalObject sends the ids, size and pointer. UnmarshalObject also reads HaveNext, ItemsCount
 * and NotEnoughMemory, which MarshalObject never writes. ReleaseObject only lets the two ObjId
 * instances release their own parts and leaves DataPointer alone.
 */
using System;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    public class InjectionData : IDataMarshal<mInjectionData>
    {
        public ObjId Id;
        public ObjId InjectionId;
        public uint Size;
        public IntPtr DataPointer;
        public bool HaveNext;
        public ushort ItemsCount;
        public bool NotEnoughMemory;

        /// <summary>
        /// Both ids are created up front because UnmarshalObject fills them in place.
        /// </summary>
        public InjectionData()
        {
            Id = new ObjId();
            InjectionId = new ObjId();
        }

        /// <summary>
        /// HaveNext, ItemsCount and NotEnoughMemory keep their default values of false and 0.
        /// </summary>
        public InjectionData(ObjId id, ObjId injectionId, uint size, IntPtr pointer)
        {
            Id = id;
            InjectionId = injectionId;
            Size = size;
            this.DataPointer = pointer;
        }

        #region IDataMarshal<mInjectionData> Members

        public bool MarshalObject(ref mInjectionData marshal)
        {
            Id.MarshalObject(ref marshal.objId);
            InjectionId.MarshalObject(ref marshal.injectionId);
            marshal.size = Size;
            marshal.dataPointer = DataPointer;

            return true;
        }


        public bool UnmarshalObject(mInjectionData marshal)
        {
            // Fills the existing ObjId objects, so Id and InjectionId must not be null here.
            Id.UnmarshalObject(marshal.objId);
            InjectionId.UnmarshalObject(marshal.injectionId);
            Size = marshal.size;
            HaveNext = marshal.have_next;
            ItemsCount = marshal.items_qnt;
            NotEnoughMemory = marshal.not_enough_memory;
            DataPointer = marshal.dataPointer;

            return true;
        }


        public bool ReleaseObject(ref mInjectionData marshal)
        {
            Id.ReleaseObject(ref marshal.objId);
            InjectionId.ReleaseObject(ref marshal.injectionId);

            return true;
        }
        #endregion
    }
}
