using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// File for processing
    /// </summary>
    public class Recover : IDataMarshal<mRecover>
    {
        /// <summary>
        /// A file need to process.
        /// </summary>
        public string Fname;

        /// <summary>
        /// Selected items for recover (by index)
        /// </summary>
        public List<ObjId> Items;

        /// <summary>
        /// Selected items for recover (by parent.ID)
        /// </summary>
        public List<ObjId> ExcludeItems;

        /// <summary>
        /// Additional Info
        /// </summary>
        public uint AdSize
        {
            get
            {
                // A null Additional reports 0, so null and an empty array both marshal as no
                // buffer.
                if (Additional != null)
                {
                    return (uint)Additional.Length;
                }

                return 0;
            }
        }

		/// <summary>
		/// Additional Info
		/// </summary>
		public byte[] Additional {get; set;}

        /// <summary>
        /// Initialize a new instance of the @Recover class.
        /// </summary>
        public Recover()
        {
            Items = new List<ObjId>();
            ExcludeItems = new List<ObjId>();
            Fname = "";
        }
		
        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mRecover marshal)
        {
            marshal.fname = Fname;
            marshal.ad_size = (int)AdSize;

            // The buffer is allocated only when there are bytes. This matches ReleaseObject, which
            // frees it only when ad_size is above 0.
            if (marshal.ad_size > 0)
            {
                marshal.additional = Marshal.AllocHGlobal(marshal.ad_size);
                Marshal.Copy(Additional, 0, marshal.additional, marshal.ad_size);
            }

            // Items and ExcludeItems each go out as a block of mObjID with its count. An empty
            // list gives a null pointer.
            marshal.itemsCount = Items.Count;
            marshal.items =  MarshalHelper.SetObjIdList(MarshalDataConvert.ToList(Items));

            marshal.excludeItemsCount = ExcludeItems.Count;
            marshal.excludeItems = MarshalHelper.SetObjIdList(MarshalDataConvert.ToList(ExcludeItems));

            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mRecover marshal)
        {
            Fname = marshal.fname ?? "";

            // When a count is 0, the existing Additional or list is kept, not cleared.
            if (marshal.ad_size > 0)
            {
                Additional = new byte[marshal.ad_size];
                Marshal.Copy(marshal.additional,
                             Additional, 0, marshal.ad_size);
            }

            if (marshal.itemsCount > 0)
            {
                List<mObjID> lObjId = MarshalHelper.GetObjIdList(marshal.items,
                    marshal.itemsCount);
                Items = MarshalDataConvert.ToList(lObjId);
            }

            if (marshal.excludeItemsCount > 0)
            {
                List<mObjID> lExcludeObjId = MarshalHelper.GetObjIdList(marshal.excludeItems,
                    marshal.excludeItemsCount);
                ExcludeItems = MarshalDataConvert.ToList(lExcludeObjId);
            }

            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mRecover marshal)
        {
            // Only the Additional buffer is freed here.
            if (marshal.ad_size > 0
                && marshal.additional != System.IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.additional);
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            Recover cmp = obj as Recover;
            if (cmp == null) return false;

            // Equal AdSize is checked first, so the byte loop can index both arrays. ExcludeItems
            // takes no part in equality, and a null and an empty Additional count as equal.
            bool same = Fname == cmp.Fname
                        && AdSize == cmp.AdSize
                        && Items.Count == cmp.Items.Count;
            if (!same) return false;

            if (AdSize > 0)
            {
                for (int i = 0; i < AdSize; i++)
                    if (Additional[i] != cmp.Additional[i])
                        return false;
            }

            for (int i = 0; i < Items.Count; i++)
                if (!Items[i].Equals(cmp.Items[i]))
                    return false;

            return true;
        }

        public override int GetHashCode()
        {
            // Only counts are hashed. Objects that Equals calls equal always share these counts.
            return Items.Count.GetHashCode()
                    ^ AdSize.GetHashCode();
        }
    }
}
