using System.Collections.Generic;
using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Simplest;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Full
{
	/// <summary>
	/// Tool for collect full info about item (icons, context menu, object fields)
    /// Do not clear memory for Description and Views, please use a native method
	/// </summary>
	public class DataInfo : IDataMarshal<mDataInfo>
	{
		/// <summary>
		/// Description about default object
		/// </summary>
		public ObjectInfo Description;

		/// <summary>
		/// Additional Info for Item
		/// </summary>
		public List<Data> Views;

		/// <summary>
		/// How item get into our list
		/// </summary>
		public ObjectSourcesTypes ObjectSource;

		/// <summary>
		/// Initialize a new instance of the @DataInfo class.
		/// </summary>
		public DataInfo()
		{
			// Both members are created here so the marshal methods can use them without null
			// checks.
			Description = new ObjectInfo();
			Views = new List<Data>();
		}

        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mDataInfo marshal)
        {
            Description.MarshalObject(ref marshal.description);
            // The count is written next to the pointer so the reader knows how many elements
            // m_views holds; an empty list writes 0.
            marshal.m_viewsCount = Views.Count;
            // marshal.m_views owns the block returned by SetDataList until ReleaseObject frees it.
            marshal.m_views = MarshalHelper.SetDataList(MarshalDataConvert.ToList(Views));

            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mDataInfo marshal)
        {
            Description.UnmarshalObject(marshal.description);

            // Reads m_viewsCount elements back from native memory. Views is replaced by a new
            // list, not appended to.
            List<mData> listData = MarshalHelper.GetDataList(
                marshal.m_views, marshal.m_viewsCount);
            Views = MarshalDataConvert.ToList(listData);

            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mDataInfo marshal)
        {
            Description.ReleaseObject(ref marshal.description);

            // The block is freed only when the count is positive and the pointer is non-zero, so
            // an empty or never-filled struct frees nothing. Only the array block itself is freed.
            if (marshal.m_viewsCount > 0
                && marshal.m_views != System.IntPtr.Zero)
            {
                Marshal.FreeHGlobal(marshal.m_views);
            }

            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            DataInfo cmp = obj as DataInfo;
            if (cmp == null) return false;

            bool same = Description.Equals(cmp.Description)
                        && Views.Count == cmp.Views.Count;

            if (!same) return false;

            // Views are compared by position, so the same items in a different order are not
            // equal.
            for (int i = 0; i < Views.Count; i++)
                if (!Views[i].Equals(cmp.Views[i]))
                    return false;

            return true;
        }

        public override int GetHashCode()
        {
            return Description.GetHashCode()
                    ^ Views.GetHashCode();
        }
	}
}
