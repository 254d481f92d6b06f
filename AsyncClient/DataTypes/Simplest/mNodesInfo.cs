/*
 * Pointer to an array of nodes and the number of entries in it.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mNodesInfo
    {
        public IntPtr nodes;
        public Int32 count;
    }
}
