using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Control notify struct
    /// </summary>
    public class Notify : IDataMarshal<mNotify>
	{
        /// <summary>
        /// description in string format
        /// </summary>
        public string Description;

        /// <summary>
        /// Code value
        /// </summary>
        public NotifyCode Code;

        /// <summary>
        /// Type of notify
        /// </summary>
        public NotifyType Type;

        /// <summary>
        /// Initialize a new instance of the @Notify class.
        /// </summary>
        public Notify()
		{
			// Description starts empty, so Equals compares two strings rather than against null.
			Description = "";
        }


        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mNotify marshal)
        {
            marshal.description = Description;
            // Enums are sent as int; the casts back in UnmarshalObject accept any int, even one
            // with no named member.
            marshal.code = (int)Code;
            marshal.type = (int)Type;

            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mNotify marshal)
        {
            // A null string from the native side becomes empty.
            Description = marshal.description ?? "";
            Code = (NotifyCode)marshal.code;
            Type = (NotifyType)marshal.type;

            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mNotify marshal)
        {
            // Nothing is freed here; this always returns true.
            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            Notify cmp = obj as Notify;
            if (cmp == null) return false;

            return Description == cmp.Description
                && Code == cmp.Code
                && Type == cmp.Type;
        }

        public override int GetHashCode()
        {
            // Only Code and Type are hashed. Both are compared by Equals, so equal notifies hash
            // equal, and notifies that differ only in Description collide.
            return Code.GetHashCode()
                    ^ Type.GetHashCode();
        }
    }
}
