/*
 * Same leading members as mProgress, followed by a report pointer with its length and a
 * read-average value.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mProgressEx
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string action;
        public Byte percent;
        public UInt32 type;
        public UInt32 k;
        public IntPtr report;
        public Int32 reportLen;
        public UInt32 readAverage;
    }
}
