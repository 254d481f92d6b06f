using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    /// <summary>
    /// total and indexed are UInt64 byte counters, so they can exceed 4 GB; left counts seconds as
    /// an Int32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct mIndexInfo
    {
        // number of seconds until the end of indexation
        public Int32 left;
        // total size to be indexed
        public UInt64 total;
        // number of bytes that were indexed
        public UInt64 indexed;
        // indexation message
        [MarshalAs(UnmanagedType.LPWStr)]
        public string text;
        // make full reindex
        [MarshalAs(UnmanagedType.U1)]
        public bool isFull;
    }
}
