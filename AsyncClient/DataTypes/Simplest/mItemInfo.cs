/*
 * Item record: an inline mObjectInfo description, a data pointer with its count, and a UTF-16
 * name.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mItemInfo
    {
        public mObjectInfo description;
        public IntPtr data;
        public Int32 dataCount;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string name;
    }
}
