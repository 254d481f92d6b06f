/*
 * Native search query: pointer-and-count arrays for the fields and for where to search, plus
 * one-byte flags for date order and whole-word matching.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mFindQuery
    {
        public IntPtr findFields;
        public Int32 findFieldsCount;
        public IntPtr findIn;
        public Int32 findInCount;
        [MarshalAs(UnmanagedType.U1)]
        public bool dateOrder;
        [MarshalAs(UnmanagedType.U1)]
        public bool findWholeWords;
    }
}
