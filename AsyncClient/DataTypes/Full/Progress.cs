using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Progress with percent where progress not can be
    /// </summary>
    public class Progress : IDataMarshal<mProgress>
	{
        /// <summary>
        /// Action in string format
        /// </summary>
        public string Action;

        /// <summary>
        /// Percent of progress
        /// </summary>
        public byte Percent;

        /// <summary>
        /// Type of progress
        /// </summary>
        public uint Type;

        /// <summary>
        /// extended info about progress
        /// </summary>
        public uint K;

        /// <summary>
        /// Initialize a new instance of the @Progress class.
        /// </summary>
        public Progress()
		{
			// Action starts empty so GetHashCode can hash it on a new instance.
			Action = "";
		}

        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mProgress marshal)
        {
            marshal.action = Action;
            // Percent is a byte, so it holds 0 to 255; nothing here limits it to 100.
            marshal.percent = Percent;
            marshal.type = Type;
            marshal.k = K;

            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mProgress marshal)
        {
            // A null string from the native side becomes empty.
            Action = marshal.action ?? "";
            Percent = marshal.percent;
            Type = marshal.type;
            K = marshal.k;

            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mProgress marshal)
        {
            // Nothing is freed here; this always returns true.
            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            Progress cmp = obj as Progress;
            if (cmp == null) return false;

            return Action == cmp.Action
                && Percent == cmp.Percent
                && Type == cmp.Type
                && K == cmp.K;
        }

        public override int GetHashCode()
        {
            // K is left out of the hash. The hashed fields are among those Equals compares, so
            // equal objects still hash equal.
            return Action.GetHashCode()
                ^ Percent.GetHashCode()
                ^ Type.GetHashCode();
        }
    }
}
