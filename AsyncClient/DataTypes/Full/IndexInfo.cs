using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
	/// <summary>
	/// Struct for index/content info in async param
	/// </summary>
	public class IndexInfo : IDataMarshal<mIndexInfo>
	{
        /// <summary>
        /// Indexation left
        /// </summary>
        public int Left;

        /// <summary>
        /// Total bytes
        /// </summary>
        public ulong Total;

        /// <summary>
        /// Indexed bytes
        /// </summary>
        public ulong Indexed;

        /// <summary>
        /// Full index info
        /// </summary>
        public string Text;

        /// <summary>
        /// Is index full
        /// </summary>
        public bool IsFull;

        /// <summary>
        /// Initialize a new instance of the @IndexInfo class.
        /// </summary>
        public IndexInfo()
		{
			// Text starts empty, and UnmarshalObject keeps it non-null.
			Text = "";
		}

        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mIndexInfo marshal)
        {
            marshal.left = Left;
            // Total and Indexed are copied as they are; nothing here checks that Indexed is at
            // most Total.
            marshal.total = Total;
            marshal.indexed = Indexed;
            marshal.text = Text;
            marshal.isFull = IsFull;

            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mIndexInfo marshal)
        {
            Left = marshal.left;
            Total = marshal.total;
            Indexed = marshal.indexed;
            // A null string from the native side becomes empty.
            Text = marshal.text ?? "";
            IsFull = marshal.isFull;

            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mIndexInfo marshal)
        {
            // Nothing is freed here; this always returns true.
            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            IndexInfo cmp = obj as IndexInfo;
            if (cmp == null) return false;

            // Equal only when all five fields match.
            return Left == cmp.Left
                && Total == cmp.Total
                && Indexed == cmp.Indexed
                && Text == cmp.Text
                && IsFull == cmp.IsFull;
        }

        public override int GetHashCode()
        {
            // The hash uses Total, Indexed and IsFull, which are among the fields Equals compares,
            // so equal objects hash equal. Left and Text never change the hash.
            return Total.GetHashCode()
                    ^ Indexed.GetHashCode()
                    ^ IsFull.GetHashCode();
        }
    }
}
