using System;
using System.Runtime.InteropServices;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Simplest;
using System.Collections.Generic;

namespace AsyncClient.DataTypes.Full
{
	/// <summary>
	/// Content for object extract (Name/Size/Date)
	/// </summary>
	public class ItemInfo : IDataMarshal<mItemInfo>
    {
        /// <summary>
        /// Description about item extension, icon, ID, Description.
        /// </summary>
        public ObjectInfo Description;

        /// <summary>
        /// Data about item (who created, when modified, how size)
        /// there could be any value
        /// </summary>
        public List<Field> Data;

        /// <summary>
        /// Name of extract item
        /// </summary>
        public string Name;
        /// <summary>
        /// Console tooltip
        /// </summary>
        public string ToolTipText { get; set; }

        /// <summary>
        /// some is checked
        /// </summary>
        public bool Checked;

        /// <summary>
        /// Item found by search
        /// </summary>
        public int SearchId;

        /// <summary>
        /// How item get into our list
        /// </summary>
        public ObjectSourcesTypes ObjectSource;

        /// <summary>
        /// Initialize a new instance of the @ItemInfo class.
        /// </summary>
        public ItemInfo()
		{
			Description = new ObjectInfo();
			Data = new List<Field>();
			Name = "";
        }

        /// <summary>
        /// Data gets its own list, so adding or removing fields here leaves the source's list
        /// alone. ToolTipText, Checked and SearchId are not copied and keep their defaults.
        /// </summary>
        public ItemInfo(ItemInfo source)
        {
            Data = new List<Field>(source.Data);
            Description = source.Description;
            Name = source.Name;
            ObjectSource = source.ObjectSource;
        }

        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mItemInfo marshal)
        {
            Description.MarshalObject(ref marshal.description);
            marshal.name = Name;

            // The count travels with the block. SetList returns a null pointer for an empty list,
            // so a count of 0 always pairs with no block.
            marshal.dataCount = Data.Count;
            marshal.data = MarshalHelper.SetFieldList(MarshalDataConvert.ToList(Data));

            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mItemInfo marshal)
        {
            Description.UnmarshalObject(marshal.description);

            // A null native name becomes "", so Name is never null after unmarshalling.
            Name = marshal.name ?? "";

            List<mField> listData = MarshalHelper.GetFieldList(
                marshal.data, marshal.dataCount);
            Data = MarshalDataConvert.ToList(listData);

            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mItemInfo marshal)
        {
            Description.ReleaseObject(ref marshal.description);
            // The block is freed only when one was allocated. An empty Data list marshals as count
            // 0 with a null pointer.
            if (marshal.dataCount > 0
                && marshal.data != System.IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.data);
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            ItemInfo cmp = obj as ItemInfo;
            if (cmp == null) return false;

            // Description, Name and the field count are checked first, so the loop below can index
            // both lists safely. ObjectSource, Checked, SearchId and ToolTipText take no part in
            // equality.
            bool same = Description.Equals(cmp.Description)
                        && Name == cmp.Name
                        && Data.Count == cmp.Data.Count;

            if (!same) return false;

            for (int i = 0; i < Data.Count; i++)
                if (!Data[i].Equals(cmp.Data[i]))
                    return false;

            return true;
        }

        public override int GetHashCode()
        {
            return Description.GetHashCode()
                    ^ Data.GetHashCode()
                    ^ Name.GetHashCode();
        }
    }
}
