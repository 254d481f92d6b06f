/*
 * Pointer to an array of criteria and the number of entries.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mSqlSearchCriterions
    {
        public IntPtr criterions;
        public Int32 count;
    }
}
