/*
 * Native form of TableEx: the same first five members as mFieldTable, followed by the selected
 * column and row.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mTableEx
    {
        //заголовки
        public IntPtr Headers;
        public Int32 HeadersCount;
        //строки
        public IntPtr Rows;
        public Int32 RowCount;
        public IntPtr ColCount;
        //выделение
        public Int32 m_selectedColumn;
        public Int32 m_selectedRow;
    }
}
