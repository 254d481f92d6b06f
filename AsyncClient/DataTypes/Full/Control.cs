using AsyncClient.DataTypes.Enums;
using AsyncClient.DataTypes.Simplest;

namespace AsyncClient.DataTypes.Full
{
	/// <summary>
	/// Wrapper to manage control visual console
	/// </summary>
	public class Control : IDataMarshal<mControl>
	{
		/// <summary>
		/// Additional info about question
		/// </summary>
		public TableEx Table;

		/// <summary>
		/// text for visualize
		/// </summary>
		public string Text;

		/// <summary>
		/// checkbox information
		/// </summary>
		public bool IsCheck;

		/// <summary>
		/// type of control
		/// </summary>
		public ControlType Type;

		/// <summary>
		/// function callback identifier
		/// </summary>
		public uint Cmd;

		/// <summary>
		/// is it cmdGUI button
		/// </summary>
		public GuiCommand CmdGui;

		/// <summary>
		/// enabled(basic) button
		/// </summary>
		public bool DefaultButton;

		/// <summary>
		/// Initialize a new instance of the @Control class.
		/// </summary>
		public Control()
		{
			// Table is created here so every marshal, release, Equals and GetHashCode call can use
			// it without a null check.
			Table = new TableEx();
			// Text starts empty so GetHashCode can hash it on a new instance.
			Text = "";
        }

        /// <summary>
        /// Convert object from native into managed
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool MarshalObject(ref mControl marshal)
        {
            marshal.text = Text;
            marshal.isCheck = IsCheck;
            // Enums cross the native boundary as int; the cast back in UnmarshalObject accepts any
            // int, even one with no named member.
            marshal.type = (int)Type;
            marshal.cmd = Cmd;
            marshal.cmdGUI = (int)CmdGui;
            marshal.defaultButton = DefaultButton;

            // The nested table writes straight into marshal.table, which is passed by reference.
            Table.MarshalObject(ref marshal.table);

            return true;
        }

        /// <summary>
        /// Convert object from managed into native
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if convert success</returns>
        public bool UnmarshalObject(mControl marshal)
        {
            // A null string from the native side becomes empty, so Text is never null after
            // unmarshaling.
            Text = marshal.text ?? "";
            IsCheck = marshal.isCheck;
            Type = (ControlType)marshal.type;
            Cmd = marshal.cmd;
            CmdGui = (GuiCommand)marshal.cmdGUI;
            DefaultButton = marshal.defaultButton;

            Table.UnmarshalObject(marshal.table);

            return true;
        }

        /// <summary>
        /// Clear all allocated memory in native struct
        /// </summary>
        /// <param name="marshal">Native struct</param>
        /// <returns>True if release success</returns>
        public bool ReleaseObject(ref mControl marshal)
        {
            // Only the nested table is released; the other fields get no release step here.
            Table.ReleaseObject(ref marshal.table);

            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            Control cmp = obj as Control;
            if (cmp == null) return false;

            // Two controls are equal only when all seven fields match.
            return Table.Equals(cmp.Table)
                && Text == cmp.Text
                && IsCheck == cmp.IsCheck
                && Type == cmp.Type
                && Cmd == cmp.Cmd
                && CmdGui == cmp.CmdGui
                && DefaultButton == cmp.DefaultButton;
        }

        public override int GetHashCode()
        {
            // Every field that Equals compares feeds the hash, so equal controls hash equal as
            // long as TableEx keeps its own Equals and GetHashCode consistent.
            return Table.GetHashCode()
                    ^ Text.GetHashCode()
                    ^ IsCheck.GetHashCode()
                    ^ Type.GetHashCode()
                    ^ Cmd.GetHashCode()
                    ^ CmdGui.GetHashCode()
                    ^ DefaultButton.GetHashCode();
        }
    }
}
