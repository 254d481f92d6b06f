/*
 * Paging state for one object's items: flags for previous and next pages, plus the item count and
 * page number as 16-bit values.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mItemPage
    {
        public mObjID objId;
        [MarshalAs(UnmanagedType.I1)]
        public bool have_prev;
        [MarshalAs(UnmanagedType.I1)]
        public bool have_next;
        public UInt16 items_qnt;
        public UInt16 page_num;
    }
}
