/*
 * Path to an object: its inline id, an array of nodes with its count, and a text path.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mObjectPath
    {
        public mObjID id;
        public IntPtr nodes;
        public Int32 nodesCount;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string path;
    }
}
