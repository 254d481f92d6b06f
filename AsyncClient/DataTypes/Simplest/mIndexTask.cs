/*
 * Index request: a pointer to an id array with its count, plus a search id and a level.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mIndexTask
    {
        public IntPtr id;
        public Int32 idCount;
        public Int32 searchId;
        public Int32 indexLevel;
    }
}
