/*
 * Native description of one form control: an inline mTableEx, a UTF-16 text pointer, a check
 * state, type and command values, and a default-button flag. Booleans are sent as single bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mControl
    {
        public mTableEx table;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string text;
        [MarshalAs(UnmanagedType.U1)]
        public bool isCheck;
        public Int32 type;
        public UInt32 cmd;
        public Int32 cmdGUI;
        [MarshalAs(UnmanagedType.U1)]
        public bool defaultButton;
    }
}
