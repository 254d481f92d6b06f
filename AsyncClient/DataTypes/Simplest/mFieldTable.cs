/*
 * Native form of FieldTable: a header string array and its count, a row-pointer array with
 * RowCount, and per-row column counts.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mFieldTable
    {
        //заголовки
        public IntPtr Headers;
        public int HeadersCount;
        //строки
        public IntPtr Rows;
        public Int32 RowCount;
        public IntPtr ColCount;
    }
}
