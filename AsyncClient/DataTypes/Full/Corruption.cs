using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Error report for Control Console
    /// </summary>
    public class Corruption : IDataMarshal<mCorrupt>
	{
        /// <summary>
        /// Kind of error caption title
        /// </summary>
        public string Caption;

        /// <summary>
        /// Text of error message in short format
        /// </summary>
        public string ShortText;

        /// <summary>
        /// Message of error
        /// </summary>
        public string Msg;

        /// <summary>
        /// Percent of progress
        /// </summary>
        public int Percent;

        /// <summary>
        /// Show error message
        /// </summary>
        public bool Show;

        /// <summary>
        /// Initialize a new instance of the @Corruption class.
        /// </summary>
        public Corruption()
		{
			// All three strings start empty; GetHashCode calls Msg.GetHashCode, so Msg must never
			// be null.
			Caption = "";
            ShortText = "";
			Msg = "";
		}

        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mCorrupt marshal)
        {
            marshal.caption = Caption;
            marshal.short_text = ShortText;
            marshal.msg = Msg;
            marshal.percent = Percent;
            marshal.show = Show;
            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mCorrupt marshal)
        {
            // Null strings from the native side become empty, keeping the same non-null rule the
            // constructor sets up.
            Caption = marshal.caption ?? "";
            ShortText = marshal.short_text ?? "";
            Msg = marshal.msg ?? "";
            Percent = marshal.percent;
            Show = marshal.show;
            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mCorrupt marshal)
        {
            // Nothing is freed here; this always returns true.
            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            Corruption cmp = obj as Corruption;
            if (cmp == null) return false;

            return Caption == cmp.Caption
                && ShortText == cmp.ShortText
                && Msg == cmp.Msg
                && Percent == cmp.Percent
                && Show == cmp.Show;
        }

        public override int GetHashCode()
        {
            // The hash uses only Msg and Percent, which are among the fields Equals compares, so
            // equal objects still hash equal. Reports that differ only in Caption, ShortText or
            // Show always collide.
            return Msg.GetHashCode()
                    ^ Percent.GetHashCode();
        }
    }
}
