/*
 * Native form request: dialog id, role, a pointer to controls with their count, and one string and
 * one numeric parameter.
 */
using System;
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mUserForm
    {
        public UInt32 idDialog;
        public UInt32 formRole;
        public IntPtr controls;
        public Int32 controlsCount;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string stringParam;
        public UInt64 numParam;
    };
}
