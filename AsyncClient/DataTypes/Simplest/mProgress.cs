/*
 * Progress report: an action string, a one-byte percent and two unsigned 32-bit values.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mProgress
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string action;
        public Byte percent;
        public UInt32 type;
        public UInt32 k;
    }
}
