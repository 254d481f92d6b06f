/*
 * Native injection block: two inline mObjID values, a 16-bit item count, two flags sent as signed
 * single bytes, and a data pointer with its size.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mInjectionData
    {
        public mObjID objId;
        public mObjID injectionId;
        public UInt16 items_qnt;
        [MarshalAs(UnmanagedType.I1)]
        public bool have_next;
        [MarshalAs(UnmanagedType.I1)]
        public bool not_enough_memory;
        public UInt32 size;
        public IntPtr dataPointer;
    };
}
