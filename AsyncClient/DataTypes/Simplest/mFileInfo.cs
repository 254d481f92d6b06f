/*
 * Native file record: icon, UTF-16 name, 64-bit size, body pointer and a one-byte type.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mFileInfo
    {
        public Int32 ficon;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string fname;
        public UInt64 fsize;
        public IntPtr fbody;
        public byte atype;
    }
}
