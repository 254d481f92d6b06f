/*
 * Native table: a column array with its count, a data pointer, a column-count pointer and a row
 * count.
 */
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mTable
    {
        public System.IntPtr Columns;
        public System.Int32 ColumnsCount;
        public System.IntPtr Data;
        public System.IntPtr DataColCount;
        public System.Int32 DataRowCount;
    }
}
