/*
 * Native corruption record: caption, short text and message as UTF-16 string pointers, then a
 * percent value and a one-byte show flag.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mCorrupt
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string caption;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string short_text;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string msg;
        public Int32 percent;
        [MarshalAs(UnmanagedType.U1)]
        public bool show;
    }
}
