/*
 * Two cancel flags, each marshalled as one byte: stop recovery and stop parsing.
 */
using System.Runtime.InteropServices;

namespace AsyncClient.DataTypes.Simplest
{
    [StructLayout(LayoutKind.Sequential)]
    public struct mCancel
    {
        [MarshalAs(UnmanagedType.U1)]
        public bool stopRecover;
        [MarshalAs(UnmanagedType.U1)]
        public bool stopParse;
    }
}
