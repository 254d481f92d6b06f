/*
 * Notification message: a UTF-16 description plus code and type as 32-bit integers.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mNotify
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string description;
        public Int32 code;
        public Int32 type;
    }
}
